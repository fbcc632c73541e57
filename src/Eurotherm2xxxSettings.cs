using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Drawing.Design;
using JalviRel.DeviceInterface.LegacyController.TypeEditors;

namespace JalviRel.DeviceInterface.LegacyController
{
    /// <summary>
    /// Eurotherm2xxx specific device configuration parameters
    /// </summary>
    public class Eurotherm2xxxSettings : Settings
    {
        /// <summary>
        /// Connect maps each member to the info block's Rs232 flag. A member without a case there
        /// would leave that flag untouched.
        /// </summary>
        public enum ECommsType
        {
            RS232,
            RS485,
        }


        #region Properties


        /// <summary>
        /// This field backs CommPort, not the CommsType property below it. The initialiser must
        /// stay equal to DefaultValue(1), or the property grid shows an untouched value as changed
        /// and Reset restores a different value.
        /// </summary>
        int m_nCommPort = 1;
        /// <summary>
        /// The communications type used to talk to the controller
        /// </summary>
        [DefaultValue(ECommsType.RS232)] 
        [Category("Communications")]
        [DisplayName("1. Comms Type")]
        [Description("The communications type.\r\nRS232 or RS485.")]
        [Browsable(true)]
        public ECommsType CommsType
        {
            get
            {
                return m_eCommsType;
            }
            set
            {
                // This must match the property name exactly, because it becomes both the
                // PropertyChangedEventArgs name and the ArgumentException parameter name. The same
                // rule holds in every setter below.
                const string sPropertyName = "CommsType";
                // Validation runs before the field is assigned, so a rejected value throws and the
                // old value stays.
                BeforePropertySet(value, sPropertyName);
                m_eCommsType = value;
                AfterPropertySet(sPropertyName);
            }
        }
        /// <summary>
        /// This matches DefaultValue(RS232). The Eurotherm2xxx constructor sets RS485, so a fresh
        /// controller shows Comms Type as changed from its default.
        /// </summary>
        ECommsType m_eCommsType=ECommsType.RS232;


        /// <summary>
        /// The COM port that the controller is connected to on this PC
        /// </summary>
        [DefaultValue(1)] 
        [Category("Communications")]
        [DisplayName("2. Comm Port")]
        [Description("The COM port number the device is connected to.\r\n1 to 256.")]
        [Browsable(true)]
        public int CommPort
        {
            get
            { 
                return m_nCommPort;
            }
            set
            {
                const string sPropertyName = "CommPort";
                BeforePropertySet(value, sPropertyName);
                // The 1 to 256 range in the description is not checked in this class, so only a
                // ValidatingSetting handler can reject a value. Connect sends the port negated, so
                // port 3 reaches TC_Initialise as -3.
                m_nCommPort = value; 
                AfterPropertySet(sPropertyName);
            }
        }


        /// <summary>
        /// Connect passes this to TC_Initialise whichever comms type is chosen, and nothing here
        /// ties it to RS485.
        /// </summary>
        int m_nAddress = 1;
        /// <summary>
        /// The address of the controller on the serial link
        /// </summary>
        [Browsable (true), ReadOnly (false), 
        DefaultValue(1), Category("Communications"),
        Description("The address for the device when using RS485."),
        DisplayName("3. Address")]
        public int Address
        {
            get
            {
                return m_nAddress;
            }
            set
            {
                const string sPropertyName = "Address";
                BeforePropertySet(value, sPropertyName);
                m_nAddress = value; 
                AfterPropertySet(sPropertyName);
            }
        }


        /// <summary>
        /// This stays empty until the controller constructor sets it to Eurothrm.set under the
        /// default config path.
        /// </summary>
        string m_sSetFile ="";
        [Category("Other"), DisplayName("Setting file"),
            Description("Select the setting file (*.set) to use with this temperature controller"), 
            Browsable(true),
            Editor (typeof(FileNameEditorSet), typeof(UITypeEditor)), ]
        public string SetFile
        {
            get
            {
                return m_sSetFile;
            }
            set
            {
                const string sPropertyName = "SetFile";
                BeforePropertySet(value, sPropertyName);
                m_sSetFile = value; 
                AfterPropertySet(sPropertyName);
            }
        }


        /// <summary>
        /// The SetfileKeyword string is separate from the property name, so renaming the property
        /// leaves that keyword unchanged.
        /// </summary>
        bool m_bStabSampleTarget=true;
        /// <summary>
        /// Determines whether to wait for the sample temperature to reach stability at target
        /// </summary>
        [DefaultValue(true)]
        [Category("Temperature Stability")]
        [SetfileKeyword("TStabSampleTarget")]
        [DisplayName("1. Check Sample Stability")]
        [Description("Wait for Sample temperature to reach stability at target?")]
        [Browsable(true)]
        public bool StabSampleTarget
        {
            get
            {
                return m_bStabSampleTarget;
            }
            set
            {
                const string sPropertyName = "StabSampleTarget";
                BeforePropertySet(value, sPropertyName);
                m_bStabSampleTarget = value; 
                AfterPropertySet(sPropertyName);
            }
        }



        bool m_bStabControlTarget=true;
        /// <summary>
        /// Determines whether to wait for the control temperature to reach stability at target
        /// </summary>
        [Category("Temperature Stability"), SetfileKeyword("TStabControlTarget"),
        DisplayName("2. Check Control Stability"),
        Description("Wait for Control temperature to reach stability at target?"),
        Browsable(true), DefaultValue(true)]
        public bool StabControlTarget
        {
            get
            {
                return m_bStabControlTarget;
            }
            set
            {
                const string sPropertyName = "StabControlTarget";
                BeforePropertySet(value, sPropertyName);
                m_bStabControlTarget = value; 
                AfterPropertySet(sPropertyName);
            }
        }


        /// <summary>
        /// The 300 second maximum in the description is not enforced in this class.
        /// </summary>
        int m_nStabPeriod = 20;
        /// <summary>
        /// How long to check for stability in seconds.
        /// Typically 20 seconds.
        /// </summary>
        [DisplayName("3. Stabilisation Period"),
        Description("Stabilisation period in seconds.\r\nMax 300 seconds. Typically 20 seconds"),
        Browsable (true),
        DefaultValue(20), Category("Temperature Stability"), SetfileKeyword("TStabPeriod")]
        public int StabPeriod
        {
            get
            {
                return m_nStabPeriod;
            }
            set
            {
                const string sPropertyName = "StabPeriod";
                BeforePropertySet(value, sPropertyName);
                m_nStabPeriod = value; 
                AfterPropertySet(sPropertyName);
            }
        }


        /// <summary>
        /// The 3.0 initialiser matches DefaultValue, and "Typically 2K" is descriptive text only.
        /// Going by the description, a 300 K target with the default gives a stable band of 297 to
        /// 303 K.
        /// </summary>
        double m_dStabSampleTolerance = 3.0;
        /// <summary>
        /// The number of degrees the sample temperature can be away from target and still be considered stable
        /// Typically 2K.
        /// </summary>
        [Browsable(true), Category("Temperature Stability"), DisplayName("4. Sample Tolerance"),
        Description("Sample is stable when within this many degrees of target.\r\nTypically 2K"),
        SetfileKeyword("TStabSampleTolerance"), DefaultValue(3.0)]
        public double StabSampleTolerance
        { 
            get 
            {
                return m_dStabSampleTolerance;
            } 
            set 
            {
                const string sPropertyName = "StabSampleTolerance";
                BeforePropertySet(value, sPropertyName);
                m_dStabSampleTolerance = value; 
                AfterPropertySet(sPropertyName);
            } 
        }


        /// <summary>
        /// This default is tighter than the sample tolerance. Going by the description, a 300 K
        /// target gives 299 to 301 K.
        /// </summary>
        double m_dStabControlTolerance = 1.0;
        /// <summary>
        /// The number of degrees the control temperature can be away from target and still be considered stable
        /// Typically 2K.
        /// </summary>
        [Browsable(true), Category("Temperature Stability"), DisplayName("5. Control Tolerance"),
        Description("Heater/Control is stable when within this many degrees of target.\r\nTypically 2K"),
        SetfileKeyword("TStabControlTolerance"),
        DefaultValue(1.0)]
        public double StabControlTolerance
        { 
            get 
            {
                return m_dStabControlTolerance;
            } 
            set 
            {
                const string sPropertyName = "StabControlTolerance";
                BeforePropertySet(value, sPropertyName);
                m_dStabControlTolerance = value; 
                AfterPropertySet(sPropertyName);
            } 
        }


        double m_dStabSD = 0.5;
        /// <summary>
        /// The standard deviation value for the temperature variation.
        /// Typically only 0.5 or less.
        /// </summary>
        [DisplayName("6. Standard Deviation"),
        Description("Temperature Standard Deviation.\r\n0.5 or less."), Browsable(true), Category("Temperature Stability"),
        DefaultValue(0.5), SetfileKeyword("TStabSD")]
        public double StabSD
        {
            get 
            {
                return m_dStabSD;
            }
            set 
            {
                const string sPropertyName = "StabSD";
                BeforePropertySet(value, sPropertyName);
                m_dStabSD = value; 
                AfterPropertySet(sPropertyName);
            }
        }


        /// <summary>
        /// Browsable(false) hides this from the grid, and XmlIgnore keeps it out of XmlSerializer
        /// output. A value restored that way is therefore the initialiser's 30.
        /// </summary>
        int m_nStabTimeout = 30;
        /// <summary>
        /// The number of minutes that the heater has to be stable before stopping waiting for sample stability
        /// Typically set to 30 minutes.
        /// </summary>
        [Category("Temperature Stability"), 
            Browsable(false),
            SetfileKeyword("TStabTimeout"),
            Description("Stop waiting for SAMPLE stability if HEATER has been stable this time in minutes."),
            DisplayName("7. Stabilisation Timeout"),
            XmlIgnore]
        [DefaultValue(30)]
        public int StabTimeout
        {
            get
            {
                return m_nStabTimeout;
            }
            set
            {
                const string sPropertyName = "StabTimeout";
                BeforePropertySet(value, sPropertyName);
                m_nStabTimeout = value; 
                AfterPropertySet(sPropertyName);
            }
        }




        /// <summary>
        /// The description requires a file different from SetFile, but nothing in this class
        /// compares the two.
        /// </summary>
        string m_sAutoTuneOutputFile="";
        /// <summary>
        /// File to write updated PID table to after a Eurotherm auto tune
        /// </summary>
        [Editor(typeof(FileNameEditorPid), typeof(UITypeEditor)), 
        Browsable(true), DisplayName("Autotune PID output"),
        Description("When the controller autotunes, the update PID table is written to this file.\r\nThis must be different to the 'Setting File'."),
        Category("Other"),
        SetfileKeyword ("AutoTuneOutputFile")]
        public string AutoTuneOutputFile 
        {
            get 
            {
                return m_sAutoTuneOutputFile;
            }
            set 
            {
                const string sPropertyName = "AutoTuneOutputFile";
                BeforePropertySet(value, sPropertyName);
                m_sAutoTuneOutputFile = value; 
                AfterPropertySet(sPropertyName);
            }
        }



        /// <summary>
        /// Called before any public property value is set
        /// </summary>
        /// <param name="value">New Value that property is to be set to</param>
        /// <param name="sPropertyName">Name of the property being set</param>
        private void BeforePropertySet(object value, string sPropertyName)
        {
            //Invoke settings change events
            JalviRel.DeviceInterface.Settings.ValidatingSettingEventArgs e;
            // Handlers get the name and the proposed value while the field still holds the old
            // one, and they reject the value by setting Cancel.
            e = new JalviRel.DeviceInterface.Settings.ValidatingSettingEventArgs(sPropertyName, value);
            OnValidatingSetting(e);

            // The exception leaves the setter, so the caller, such as a property grid edit, sees
            // an error and the field keeps its old value.
            if (e.Cancel)
            {
                //The CancelEventArgs shows the new value isn't valid
                //so the new value is rejected
                throw (new ArgumentException ("This value is not valid for this setting", sPropertyName));
            }
        }



        /// <summary>
        /// Called after any public property value is set
        /// </summary>
        private void AfterPropertySet(string sPropertyName)
        {
            // Notify the Settings base class that a property change occurred
            OnSettingChanged(new System.ComponentModel.PropertyChangedEventArgs(sPropertyName));
        }
        #endregion
    }
}
