/*
 * Holds the GPIB connection values and temperature-stability parameters for the Lakeshore
 * controller, shown in a property grid grouped by Category and ordered by the numeric prefixes in
 * DisplayName. Every setter runs the same three steps: BeforePropertySet raises the validating
 * event and throws if the value is cancelled, then the backing field is written, then
 * AfterPropertySet raises a change notification carrying the property name. Because the throw
 * comes before the write, a rejected value leaves the old one in place and no change event fires.
 * The stability properties also carry SetfileKeyword attributes that pair each one with a keyword
 * name.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing.Design;
using JalviRel.DeviceInterface;
using JalviRel.DeviceInterface.LegacyController.TypeEditors;

namespace JalviRel.DeviceInterface.LegacyController
{
    /// <summary>
    /// The Lakeshore 331 Settings - Overrides the base settings to add specific member data
    /// </summary>
    public class Lakeshore331Settings : Settings
    {
        /// <summary>
        /// Gets and sets the Board value.
        /// </summary>
        [Category("Communications")]
        [DisplayName("1. GPIB Interface")]
        [Description("The GPIB Interface for the device.\r\n0 to 3.")]
        [Browsable(true)]
        [DefaultValue(0)]
        public int Board
        {
            get
            {
                return m_nBoard;
            }

            set
            {
                // The string must equal the property's real name, since it becomes both the
                // ArgumentException parameter name and the PropertyChangedEventArgs name that
                // listeners match on.
                string sPropertyName = "Board";
                this.BeforePropertySet(value, sPropertyName);
                // No range check is made here; the 0 to 3 limit in the description only holds if a
                // validating handler cancels out-of-range values.
                m_nBoard = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the Address value.
        /// </summary>
        [Category("Communications")]
        [DisplayName("2. GPIB Address")]
        [Description("The GPIB address for the device.\r\n1 to 30.")]
        [Browsable(true)]
        [DefaultValue(5)]
        public int Address
        {
            get
            {
                // The Lakeshore331 constructor overwrites this with 12, replacing the field
                // default of 5.
                return m_nAddress;
            }

            set
            {
                string sPropertyName = "Address";
                this.BeforePropertySet(value, sPropertyName);
                m_nAddress = value;
                this.AfterPropertySet(sPropertyName);
            }
        }
       
        /// <summary>
        /// Gets and sets the SetFile value.
        /// </summary>
        [Category("Other")]
        [DisplayName("Setting file")]
        [Description("Select the setting file (*.set) to use with this temperature controller")]
        [Editor(typeof(FileNameEditorSet), typeof(UITypeEditor))]
        [Browsable(true)]
        public string SetFile
        {
            get
            {
                // Starts as an empty string; the Lakeshore331 constructor fills it with
                // Lakeshore335.set under the default config path, and Lakeshore331.SetPath returns
                // this value unchanged.
                return m_sSetFile;
            }

            set
            {
                // The Editor attribute makes the grid open FileNameEditorSet, whose dialog
                // requires an existing .set file, but a value assigned in code goes only through
                // the validating event.
                string sPropertyName = "SetFile";
                this.BeforePropertySet(value, sPropertyName);
                m_sSetFile = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the StabSampleTarget value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("1. Check Sample Stability")]
        [Description("Wait for Sample temperature to reach stability at target?")]
        [SetfileKeyword("TStabSampleTarget")]
        [Browsable(true)]
        [DefaultValue(true)]
        public bool StabSampleTarget
        {
            get
            {
                return m_bStabSampleTarget;
            }

            set
            {
                // The value is boxed to object when passed to BeforePropertySet, so a validating
                // handler receives a bool here, an int for the period and timeout, and a double
                // for the tolerances and deviation, and must cast to match.
                string sPropertyName = "StabSampleTarget";
                this.BeforePropertySet(value, sPropertyName);
                m_bStabSampleTarget = value;
                this.AfterPropertySet(sPropertyName);
            }
        }
       
        /// <summary>
        /// Gets and sets the StabControlTarget value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("2. Check Control Stability")]
        [Description("Wait for Control temperature to reach stability at target?")]
        [SetfileKeyword("TStabControlTarget")]
        [Browsable(true)]
        [DefaultValue(true)]
        public bool StabControlTarget
        {
            get
            {
                return m_bStabControlTarget;
            }

            set
            {
                // Kept separate from StabSampleTarget, so the sample and control checks can be
                // switched on or off independently.
                string sPropertyName = "StabControlTarget";
                this.BeforePropertySet(value, sPropertyName);
                m_bStabControlTarget = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the StabPeriod value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("3. Stabilisation Period")]
        [Description("Stabilisation period in seconds.\r\nMax 300 seconds. Typically 20 seconds")]
        [SetfileKeyword("TStabPeriod")]
        [Browsable(true)]
        [DefaultValue(20)]
        public int StabPeriod
        {
            get
            {
                return m_nStabPeriod;
            }

            set
            {
                // Units differ between the stability settings: StabPeriod is in seconds, so the
                // default 20 means 20 seconds, while StabTimeout is in minutes, so its default 30
                // means half an hour.
                string sPropertyName = "StabPeriod";
                this.BeforePropertySet(value, sPropertyName);
                m_nStabPeriod = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the StabSampleTolerance value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("4. Sample Tolerance")]
        [Description("Sample is stable when within this many degrees of target.\r\nTypically 2K")]
        [SetfileKeyword("TStabSampleTolerance")]
        [Browsable(true)]
        [DefaultValue(3.0)]
        public double StabSampleTolerance
        {
            get
            {
                return m_dStabSampleTolerance;
            }

            set
            {
                // Tolerances are in degrees from the target; with the default 3.0 a sample reading
                // of 297.5 K against a 300 K target lies within tolerance, while the control
                // default of 1.0 only allows 299 K to 301 K.
                string sPropertyName = "StabSampleTolerance";
                this.BeforePropertySet(value, sPropertyName);
                m_dStabSampleTolerance = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the StabControlTolerance value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("5. Control Tolerance")]
        [Description("Heater/Control is stable when within this many degrees of target.\r\nTypically 2K")]
        [SetfileKeyword("TStabControlTolerance")]
        [Browsable(true)]
        [DefaultValue(1.0)]
        public double StabControlTolerance
        {
            get
            {
                return m_dStabControlTolerance;
            }

            set
            {
                string sPropertyName = "StabControlTolerance";
                this.BeforePropertySet(value, sPropertyName);
                m_dStabControlTolerance = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the StabSD value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("6. Standard Deviation")]
        [Description("Temperature Standard Deviation.\r\n0.5 or less.")]
        [SetfileKeyword("TStabSD")]
        [Browsable(true)]
        [DefaultValue(0.5)]
        public double StabSD
        {
            get
            {
                return m_dStabSD;
            }

            set
            {
                string sPropertyName = "StabSD";
                this.BeforePropertySet(value, sPropertyName);
                m_dStabSD = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// Gets and sets the StabTimeout value.
        /// </summary>
        [Category("Temperature Stability")]
        [DisplayName("7. Stabilisation Timeout")]
        [Description("Stop waiting for SAMPLE stability if HEATER has been stable this time in minutes.")]
        [SetfileKeyword("TStabTimeout")]
        [Browsable(true)]
        [DefaultValue(30)]
        public int StabTimeout
        {
            get
            {
                return m_nStabTimeout;
            }

            set
            {
                // Like StabPeriod, the upper bound mentioned in descriptions is not checked in
                // this setter; only a cancelling validating handler can reject a value.
                string sPropertyName = "StabTimeout";
                this.BeforePropertySet(value, sPropertyName);
                m_nStabTimeout = value;
                this.AfterPropertySet(sPropertyName);
            }
        }

        /// <summary>
        /// If required, raises the SettingValidating event - else throws an exception stating the property is not valid.
        /// </summary>
        /// <param name="value">the proposed value</param>
        /// <param name="propertyName">the name of the property wishing to be set.</param>
        private void BeforePropertySet(object value, string sPropertyName)
        {
            // The event args carry both the property name and the proposed value, so a single
            // handler on the validating event can check every property; a handler rejects by
            // setting Cancel.
            Settings.ValidatingSettingEventArgs e = new Settings.ValidatingSettingEventArgs(sPropertyName, value);
            this.OnValidatingSetting(e);

            if (e.Cancel )
            {
                // The message is fixed for every property; the second argument names the rejected
                // setting so the caller can tell which one failed.
                throw new ArgumentException("This value is not valid for this setting", sPropertyName);
            }
        }
        /// <summary>
        /// Raises the SettingChanged event.
        /// </summary>
        /// <param name="propertyName">The property Name</param>
        private void AfterPropertySet(string sPropertyName)
        {
            // Raised only after the field holds the new value, so handlers reading the property
            // back see the updated value.
            this.OnSettingChanged(new System.ComponentModel.PropertyChangedEventArgs(sPropertyName));
        }
        #region private members
        /// <summary>
        /// Field initialisers must match the DefaultValue attributes, because the property grid
        /// compares against DefaultValue to decide whether a value shows as changed and what Reset
        /// restores; m_nBoard relies on the int default of 0.
        /// </summary>
        private int m_nBoard;
        private int m_nAddress = 5;
        private string m_sSetFile = "";

        private bool m_bStabSampleTarget = true;
        private bool m_bStabControlTarget = true;  
        private int m_nStabPeriod = 20; 
        private double m_dStabSampleTolerance = 3;
        private double m_dStabControlTolerance = 1;
        private double m_dStabSD = 0.5;
        private int m_nStabTimeout = 30;
        #endregion
    }
}
