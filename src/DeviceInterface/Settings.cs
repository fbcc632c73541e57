using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// Base of a controller's settings: shown in a property grid and stored as XML
    /// </summary>
    public abstract class Settings
    {
        #region Events
        /// <summary>
        /// Raised before a setting changes; a handler that sets Cancel refuses the value
        /// </summary>
        public event EventHandler<ValidatingSettingEventArgs> ValidatingSetting;
        protected void OnValidatingSetting(ValidatingSettingEventArgs e)
        {
            if (ValidatingSetting != null)
            {
                ValidatingSetting(this, e);
            }
        }

        /// <summary>
        /// Raised after a setting has changed
        /// </summary>
        public event PropertyChangedEventHandler SettingChanged;
        protected void OnSettingChanged(PropertyChangedEventArgs e)
        {
            if (SettingChanged != null)
            {
                SettingChanged(this, e);
            }
        }

        public class ValidatingSettingEventArgs : CancelEventArgs
        {
            string m_sPropertyName;
            object m_Value;

            public ValidatingSettingEventArgs(string propertyName, object value)
            {
                m_sPropertyName = propertyName;
                m_Value = value;
            }

            public string PropertyName
            {
                get
                {
                    return m_sPropertyName;
                }
            }

            public object Value
            {
                get
                {
                    return m_Value;
                }
            }
        }
        #endregion Events

        #region Static Methods
        /// <summary>
        /// Writes the settings as XML
        /// </summary>
        public static string Serialize(Settings settings)
        {
            XmlSerializer serializer = new XmlSerializer(settings.GetType());
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, settings);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads settings of the given type from XML
        /// </summary>
        public static Settings Deserialize(Type type, string text)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (StringReader reader = new StringReader(text))
            {
                return (Settings)serializer.Deserialize(reader);
            }
        }
        #endregion Static Methods
    }
}
