using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Reflection;

namespace JalviRel.DeviceInterface.LegacyController
{
    /// <summary>
    /// The class to interface with the Lakeshore 331 Legacy temperature controller, it overrides 
    /// the LegacyControllerBase to add specific member data
    /// </summary>
    public class Lakeshore331 : LegacyControllerBase
    {
        /// <summary>
        /// Counts consecutive qualifying ticks, and any set point validation or change resets it.
        /// </summary>
        private int m_nSetPointReachedCount;
        private Dictionary<string, double> m_TemperatureValues;
        private Lakeshore331Settings m_Settings;
        
        /// <summary>
        /// Class constructor
        /// </summary>
        public Lakeshore331()
        {
            m_Settings = new Lakeshore331Settings();
            m_Settings.Board = 0;
            m_Settings.Address = 12;
            string sPath = LegacyControllerBase.GetDefaultConfigPath();
            m_Settings.SetFile = Path.Combine(sPath, "Lakeshore335.set");

            try
            {
                // This is called before the dll is loaded and its result is discarded, so only an
                // exception from it matters. That exception is wrapped by the general handler
                // below, not turned into a user message as in Connect.
                GPIB.IbSta();

                //Load DLL
                LoadDll(false);

                //Find out controller details
                string sName = "Lakeshore 331";
                int nLowerLimit = -1;
                int nUpperLimit = -1;
                // Both limits stay -1 unless TC_Identify writes them.
                TC_Identify(ref sName, out nLowerLimit, out nUpperLimit);

                //Add in the temeprature dictionary
                TemperatureValues = new Dictionary<string, double>();
                // The same dictionary instance is given to the Parameter, so the writes TimerTick
                // makes are what the parameter reports.
                TemperatureValues.Add("Sample", 300);
                TemperatureValues.Add("Control", 300);

                //Add the parameters to the base class
                Parameter temperature = new Parameter("Temperature", "K", nLowerLimit, nUpperLimit, TemperatureValues);
                // The set point is assigned before the handlers are attached, so 300 is not sent
                // to the device here.
                temperature.SetPoint = 300.0;
                this.EditableParameters.Add(temperature);

                temperature.ValidatingSetPoint += new EventHandler<Parameter.ValidatingSetPointEventArgs>(temperature_ValidatingSetPoint);
                temperature.SetPointChanged += new EventHandler(temperature_SetPointChanged);
            }
            catch (DeviceUserMsgException ex)
            {
                // The dll is unloaded before leaving, since a failed constructor gives the caller
                // nothing to free it with.
                this.FreeDll();
                throw ex;
            }
            catch (Exception ex)
            {
                this.FreeDll();
                throw new DeviceErrorException("Error initialising controller dll : " + ex.Message, ex);
            }

        }

        /// <summary>
        /// Clear the SetPointReachedCount if the set point is being changed
        /// </summary>
        private void temperature_ValidatingSetPoint(object sender, Parameter.ValidatingSetPointEventArgs e)
        {
            // Restarts the count so ticks toward the old target do not carry over.
            Interlocked.Exchange(ref m_nSetPointReachedCount, 0);
        }

        /// <summary>
        /// When the set point is been changed internally
        /// </summary>
        void temperature_SetPointChanged(object sender, EventArgs e)
        {
            try
            {
                Parameter param = sender as Parameter;
                if (param != null)
                {
                    TC_SetPointTemperature((float)(param.SetPoint));
                    //Clear Current readings to prevent event being called 
                    Interlocked.Exchange(ref m_nSetPointReachedCount, 0);
                }
            }
            catch (DeviceUserMsgException ex)
            { 
                //rethrow
                throw ex;
            }
            catch (Exception ex)
            {
                throw new DeviceErrorException("Error changing Set Point : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Gets the Temperature Values
        /// </summary>
        protected Dictionary<string, double> TemperatureValues
        {
            get { return this.m_TemperatureValues; }
            set { this.m_TemperatureValues = value; }
        }

        #region IDevice methods

        /// <summary>
        /// Called to prepare the interface (generally opening communications)
        /// </summary>
        public override void Connect()
        {
            try
            {
                int nHandle = GPIB.IbDev(this.m_Settings.Board, this.m_Settings.Address, 0, GPIB.ETimeout.T1s, 1, 0);
                GPIB.EStatus ibsta = GPIB.IbSta();
                // EStatus is tested as flags. The ERR bit is checked before the handle, so a
                // failed call reports the status error first.
                if ((ibsta & GPIB.EStatus.ERR) == GPIB.EStatus.ERR)
                {
                    throw new ApplicationException("GPIB error getting device handle");
                }
                // A negative handle without the ERR bit is reported as the device being in use.
                if (nHandle < 0)
                {
                    throw new ApplicationException("GPIB device is already in use");
                }

                int nAddress = this.m_Settings.Address;
                // The argument order differs from Eurotherm2xxx: here it is the address, then the
                // GPIB handle.
                TC_Initialise(nAddress, nHandle);

                // The timer starts only after the device has been initialised.
                base.Connect();
            }
            catch (DeviceUserMsgException ex)
            {
                throw ex;
            }
            catch (GPIB.GpibException ex)
            {
                // GPIB errors become user-message exceptions carrying the GPIB text. The
                // ApplicationExceptions thrown above are not GpibException, so they end up wrapped
                // as DeviceErrorException.
                throw new DeviceUserMsgException(ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new DeviceErrorException("Error Connecting to device: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Called to when the interface needs tidying up
        /// </summary>
        public override void Disconnect()
        {
            try
            {
                // The base runs first, and the dll link is terminated after it.
                base.Disconnect();
                //switch off heater and close comms
                TC_Terminate(true);
            }
            catch (DeviceUserMsgException ex)
            {
                throw ex;
            }
            catch (Exception ex)
            {
                throw new DeviceErrorException("Error Disconnecting from device: " + ex.Message, ex);
            }
        }

        #endregion

        #region LegacyControllerBase Methods

        /// <summary>
        /// Called every time TimerTick is called
        /// </summary>
        /// <param name="stateInfo"></param>
        protected override void TimerTick(object stateInfo)
        {
            //Before we call the base function we need to update the temperaturevalues
            float fSample;
            float fControl;
            // The dll's return value alone gates counting here, and unlike Eurotherm2xxx there is
            // no check for a set point change during the read. Starting from 0, SetPointReached
            // fires on the fourth consecutive true tick.
            bool bAtSetPoint = this.TC_TemperatureIs(out fControl, out fSample);
            bool bSetPointReached = false;

            Parameter temperature = this.EditableParameters[0];

            // Readings and the counter are updated under the parameter's lock, and events are
            // raised only after it is released.
            lock (temperature)
            {
                this.m_TemperatureValues["Sample"] = fSample;
                this.m_TemperatureValues["Control"] = fControl;

                if (bAtSetPoint && !(temperature.IsAtSetPoint))
                {
                    Interlocked.Increment(ref m_nSetPointReachedCount);
                    if (this.m_nSetPointReachedCount > 3)
                    {
                        temperature.SetPointHasNowBeenReached();
                        bSetPointReached = true;
                    }
                }
                else
                {
                    Interlocked.Exchange(ref m_nSetPointReachedCount, 0);
                }
            }      

            //Add the ability to view two temperatures
            this.OnNewValues(EventArgs.Empty);

            if (bSetPointReached)
            {
                this.OnSetPointReached(EventArgs.Empty);
            }

            // The base tick runs after this controller's readings and events.
            base.TimerTick(stateInfo);
        }

        /// <summary>
        /// Gets the current Dll Path
        /// </summary>
        protected override string DllPath
        {
            get
            {
                string sDllFilePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                sDllFilePath = Path.GetDirectoryName(sDllFilePath);
                // The dll is expected next to this assembly.
                sDllFilePath = Path.Combine(sDllFilePath, "Lakeshore331s.dll");
                return sDllFilePath;
            }

        }

        /// <summary>
        /// Returns the current Settins path
        /// </summary>
        protected override string SetPath
        {
            get {  return this.m_Settings.SetFile; }
        }

        /// <summary>
        /// Gets the Legacy Controller Wrapper's Name
        /// </summary>
        public override string Name
        {
            get { return "Lakeshore"; }
        }

        /// <summary>
        /// Gets the Legacy Controller Wrapper's Description
        /// </summary>
        public override string Description
        {
            get { return "Supports the Lakeshore temperature controllers using GPIB:" + Environment.NewLine + "331s, 332, 335"; }
        }

        /// <summary>
        /// Gets the Lakeshore 331's Settings
        /// </summary>
        /// <remarks>
        /// Returns a Lakeshore331Settings object
        /// </remarks>
        public override object Settings
        {
            get { return this.m_Settings; }
        }

        /// <summary>
        /// Gets the serialized version of the settings
        /// </summary>
        public override string SerialisedSettings
        {
            get
            {
                if (m_Settings == null)
                {
                    return "";
                }
                else
                {
                    return JalviRel.DeviceInterface.Settings.Serialize(m_Settings);
                }
            }
            set
            {
                // This replaces the settings object, so earlier references from Settings go stale.
                // The cast throws if Deserialize returns another type.
                m_Settings = (Lakeshore331Settings)JalviRel.DeviceInterface.Settings.Deserialize(typeof(Lakeshore331Settings), value);
            }
        }
        #endregion

    }

}
