using System.Collections.ObjectModel;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// A read only collection of a controller's parameters
    /// </summary>
    public class ParameterCollection : ReadOnlyCollection<Parameter>
    {
        #region Constructor
        /// <summary>
        /// Wraps the editable collection
        /// </summary>
        /// <param name="parameters">the controller's own collection</param>
        public ParameterCollection(EditableParameterCollection parameters)
            : base(parameters)
        {
        }
        #endregion Constructor

        /// <summary>
        /// The collection that the controller fills
        /// </summary>
        public class EditableParameterCollection : Collection<Parameter>
        {
            /// <summary>
            /// A read only view of this collection
            /// </summary>
            public ParameterCollection ReadOnlyCollection
            {
                get
                {
                    return new ParameterCollection(this);
                }
            }
        }
    }
}
