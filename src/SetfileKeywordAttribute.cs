/*
 * Tags a settings property with a set file keyword. GetKeywordValue finds properties by this
 * attribute and substitutes the property's value for $keyword$, and one property may carry several
 * keywords.
 */
using System;

namespace JalviRel.DeviceInterface.LegacyController
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    sealed class SetfileKeywordAttribute : Attribute
    {
        // See the attribute guidelines at 
        //  http://go.microsoft.com/fwlink/?LinkId=85236

        readonly string keyword;

        // This is a positional argument
        public SetfileKeywordAttribute(string keyword)
        {
            this.keyword = keyword;
        }

        public string Keyword
        {
            get
            {
                return keyword;
            }
        }
    }
}
