/*
 * Drives a temperature controller through a native library, building on LegacyControllerBase. The
 * constructor loads the library with its second-generation entry points, asks it for the heater
 * range, and registers one Temperature parameter that holds Sample and Control readings. Connect
 * initialises the library from a generated set file, probes one reading and starts the base
 * polling timer. Each tick reads both temperatures, updates the parameter's value table, and
 * counts consecutive qualifying reads to decide when the set point is reached. Changing the set
 * point writes it to the device and restarts that count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Reflection;
using System.ComponentModel;

using Microsoft.Win32;
using System.Threading;

namespace JalviRel.DeviceInterface.LegacyController
{
    public class Eurotherm2xxx : LegacyControllerBase
    {
        #region Private Member Vars
        /// <summary>
        /// Static, so every instance of this class hands the same lock to the base class and calls
        /// into the one loaded library are serialised across instances.
        /// </summary>
        protected static object lockEurothermDll = new object();
        /// <summary>
        /// Counts consecutive ticks that qualified towards the set point being reached. It is
        /// changed with Interlocked because both the timer thread and the set point events touch
        /// it.
        /// </summary>
        Int32 m_nSetPointReachedCount;
        /// <summary>
        /// The Temperature parameter is given this same dictionary, so the values written on each
        /// tick become the parameter's Sample and Control readings.
        /// </summary>
        Dictionary<String, Double>	m_TemperatureValues;
	    #endregion Private Member Vars

        #region Protected Member Vars
        Eurotherm2xxxSettings m_Settings;
        #endregion Protected Member Vars

        #region Constructor
        public Eurotherm2xxx()
        {
            // Swaps in the shared static lock before any library call is made.
            lockDll = Eurotherm2xxx.lockEurothermDll;
            m_Settings = new Eurotherm2xxxSettings();

            // Set default settings
            m_Settings.CommsType = Eurotherm2xxxSettings.ECommsType.RS485;
            m_Settings.CommPort = 1;
            m_Settings.Address = 1;

            // find the location of the setfile and create default paths for other settings
            string rootPath = GetDefaultConfigPath();
            // If the config folder does not exist, rootPath is empty and Path.Combine gives the
            // bare name, e.g. "Eurothrm.set", which then resolves as a relative path.
            m_Settings.SetFile = Path.Combine(rootPath, "Eurothrm.set");
            m_Settings.AutoTuneOutputFile = Path.Combine(rootPath, "AutoTunePID.txt");

            try
            {
                // Passing true binds the initialise and terminate entry points that take no info
                // block.
                LoadDll(true);

                string controllerIdentity = "Eurotherm 2000 Series";

                int HeaterMin = -1;
                int HeaterMax = -1;
                // The out arguments overwrite the -1 defaults, so the library's heater range
                // becomes the parameter's limits. The identity string may be replaced by the
                // library's reply but is not read afterwards.
                TC_Identify(ref controllerIdentity, out HeaterMin, out HeaterMax);

                TemperatureValues = new Dictionary<String, Double>();
                TemperatureValues.Add("Sample", 300);
                TemperatureValues.Add("Control", 300);

                // This parameter is added first, so TimerTick finds it as EditableParameters[0].
                Parameter temperature = new Parameter("Temperature", "K", HeaterMin, HeaterMax, TemperatureValues);
                temperature.SetPoint = 300;
                EditableParameters.Add(temperature);

                // Validation clears the reached count before a new set point is accepted, and the
                // change handler writes that set point to the device.
                temperature.ValidatingSetPoint += new EventHandler<Parameter.ValidatingSetPointEventArgs>(temperature_ValidatingSetPoint);
                temperature.SetPointChanged += new EventHandler(temperature_SetPointChanged);
            }
            catch (DeviceUserMsgException ex)
            {
                // Unloads the library so a failed construction does not leave it loaded. User
                // messages are rethrown as they are; anything else is wrapped.
                FreeDll();
                throw ex;
            }
            catch (Exception ex)
            {
                FreeDll();
                throw new DeviceErrorException("Error initialising controller dll : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Clearing the count here means reads taken against the old target cannot complete the new
        /// one.
        /// </summary>
        void temperature_ValidatingSetPoint(object sender, Parameter.ValidatingSetPointEventArgs e)
        {
            // reset the setpoint reached counter
            Interlocked.Exchange(ref m_nSetPointReachedCount, 0);
        }

        void temperature_SetPointChanged(object sender, EventArgs e)
        {
            try
            {
                // tell device that setpoint has changed
                Parameter param = sender as Parameter;
                // Only a Parameter sender triggers the device write and the count reset.
                if (param != null)
                {
                    //sets the temperature of the device
                    TC_SetPointTemperature((float)param.SetPoint);

                    //reset the setpoint reached counter
                    Interlocked.Exchange(ref m_nSetPointReachedCount, 0);
                }
            }
            catch (DeviceUserMsgException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new DeviceErrorException("Error changing Set Point : " + ex.Message, ex);
            }
        }

        protected Dictionary<String, Double> TemperatureValues
        {
            get
            {
                return m_TemperatureValues;
            }
            set
            {
                m_TemperatureValues = value;
            }
        }
        #endregion Constructor

        #region Public Methods
        public override void Connect()
        {
            try
            {
                // Negated, so port 1 becomes -1. The base stores it as the info block address, and
                // the device address goes in as the second argument, stored as the GPIB handle.
                Int32 nCommPort = -m_Settings.CommPort;
                //sets Port number as a negative number.
                //This is for LC backward compatibility with ports over 16
                TC_Initialise(nCommPort, m_Settings.Address);
                //Initialises the controller

                switch (m_Settings.CommsType)
                {
                    // Set after TC_Initialise because that call rewrites Rs232 to false. Every
                    // later read and write passes the block with this value.
                    case Eurotherm2xxxSettings.ECommsType.RS232:
                        m_InfoBlock.Rs232 = VB_TRUE;
                        break;
                    case Eurotherm2xxxSettings.ECommsType.RS485:
                        m_InfoBlock.Rs232 = VB_FALSE;
                        break;
                }

                //	this is to see if the controller is switched on properly
                try
                {
                    // A throwaway read. If it fails, the library is terminated with the heater off
                    // and the error is rethrown, so the timer never starts.
                    float Control, Sample;
                    TC_TemperatureIs(out Control, out Sample);
                }
                catch (Exception ex)
                {
                    TC_Terminate(true);
                    throw ex;
                }

                // Starts the polling timer and marks the controller connected.
                base.Connect();
                //start timer (which ticks every 500 ms in the base class)
            }
            catch (DeviceUserMsgException other)
            {
                throw other;
            }
            catch (Exception ex)
            {
                throw new DeviceErrorException("Error Connecting to device: " + ex.Message, ex);
            }
        }

        public override void Disconnect()
        {
            try
            {
                base.Disconnect();
                TC_Terminate(true);
            }
            catch (DeviceUserMsgException other)
            {
                throw other;
            }
            catch (Exception ex)
            {
                throw new DeviceErrorException("Error Disconnecting from device: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Runs on the timer thread, never overlapping another tick. A read counts only when the
        /// library returns true, the parameter is not already at its set point, and the set point
        /// did not change during the read. The fourth such read in a row (count 4 &gt; 3) marks the
        /// set point reached, about 1.5 s after the first at the 500 ms period. Any other read
        /// resets the count.
        /// </summary>
        protected override void TimerTick(object stateInfo)
        {
            bool atSetPoint = false;

            float Control, Sample;

            Parameter temperature = this.EditableParameters[0];

            // record original set point 
            double oldSetPoint = temperature.SetPoint;

            // Read outside the parameter lock. Comparing against oldSetPoint afterwards catches a
            // set point changed meanwhile.
            bool bSuccess = TC_TemperatureIs(out Control, out Sample);

            // Both readings and the reached decision are updated together under the parameter's
            // lock.
            lock (temperature)
            {
                m_TemperatureValues["Sample"] = Sample;
                m_TemperatureValues["Control"] = Control;

                // check if the set point has changed since the temerature getter was invoked
                bool bSetPointHasChanged = oldSetPoint != temperature.SetPoint;

                if (bSuccess && !temperature.IsAtSetPoint && !bSetPointHasChanged)
                {
                    Interlocked.Increment(ref m_nSetPointReachedCount);
                    if (m_nSetPointReachedCount > 3)
                    {
                        temperature.SetPointHasNowBeenReached();
                        atSetPoint = true;
                    }
                }
                else
                {
                    Interlocked.Exchange(ref m_nSetPointReachedCount, 0);
                }
            }

            // Raised after the lock is released. NewValues fires on every tick, SetPointReached
            // only on the tick that crossed the count.
            OnNewValues(EventArgs.Empty);
            if (atSetPoint)
            {
                OnSetPointReached(EventArgs.Empty);
            }

            base.TimerTick(stateInfo);
        }
        #endregion Public Methods

        /// <summary>
        /// The library is expected beside the executing assembly, not in the config folder.
        /// </summary>
        protected override string DllPath
        {
            get
            {
                string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
                location = Path.GetDirectoryName(location);
                location = Path.Combine(location, "Eurothrm.dll");
                return location;
            }
        }

        protected override string SetPath
        {
            get
            {
                // The template path comes from the settings, which SerialisedSettings may have
                // replaced.
                return m_Settings.SetFile;
            }
        }

        public override string Name
        {
            get
            {
                return "Eurotherm 2000 Series";
            }
        }

        public override string Description
        {
            get
            {
                return "Supports the Eurotherm 2000 series temperature controllers using the Modbus protocol:" + Environment.NewLine + "22xx, 24xx, 2604, 2704";
            }
        }

        public override object Settings
        {
            get
            {
                // Returns the live object. The base reads its keyword properties by reflection
                // when building the set file, so edits take effect at the next Connect.
                return m_Settings;
            }
        }

        public override string SerialisedSettings
        {
            get
            {
                // Gives an empty string rather than serialising a missing object.
                if (m_Settings == null) return "";
                return JalviRel.DeviceInterface.Settings.Serialize(m_Settings);
            }
            set
            {
                // Replaces the whole settings object, defaults included, so the next Connect uses
                // its port, address and set file.
                m_Settings = (Eurotherm2xxxSettings)JalviRel.DeviceInterface.Settings.Deserialize(typeof(Eurotherm2xxxSettings), value);
            }
        }
    }
}
