/*
 * Supplies the shared plumbing for controllers driven by an older native temperature library
 * loaded at run time. Subclasses give the library and set file paths and call LoadDll, which binds
 * the exported functions to delegates. The TC_ wrappers then call those delegates under lockDll,
 * pass the shared info block, and turn any error text the library returns into exceptions. A
 * subclass's Connect initialises the library from a temporary copy of the set file, with its
 * $keyword$ markers filled from the Settings object's attributed properties, then starts a 500 ms
 * timer that calls TimerTick without overlapping runs. Disconnect stops the timer and deletes that
 * temporary file.
 */
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.ObjectModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Microsoft.Win32;

namespace JalviRel.DeviceInterface.LegacyController
{
    public abstract class LegacyControllerBase : IDeviceController, IDisposable
    {
        #region Constants
        protected const Int16	VB_TRUE 				        = -1;				// VB6 Boolean TRUE value
        protected const Int16	VB_FALSE				        =  0;				// VB6 Boolean FALSE value
        #endregion Constants

        #region Type Definations
        /// <summary>
        /// Passed by reference to the first-generation entry points, so the field order and 16-bit
        /// sizes must stay as they are.
        /// </summary>
        protected struct vbInfo
        {
            public Int16 Address;				// GPIB address	
            public Int16 GpibHandle;			// Gpib handle	
            public Int16 Rs232;					// RS232 handle	
            public Int16 CommsError;			// Error flag	
            public Int16 IBERR;					// GPIB error	
            public Int16 InstError;				// Instrument error  
            public Int16 MaxMsgSiz;				// Max error message size
        }

        /// <summary>
        /// The library is called with StdCall and ANSI strings. The _V2 forms take the error buffer
        /// length in place of the info block.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate Int16 defTC_Identify(string Identity, StringBuilder Iam, Int16 IAmSize, out Int16 RangeMin, out Int16 RangeMax);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void defTC_Initialise(ref vbInfo MyInfo, StringBuilder InstError, string InitFile);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void defTC_Initialise_V2(string InitFile, StringBuilder InstError, Int16 MaxErrorLength);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void defTC_SetPointTemperature(ref vbInfo MyInfo, StringBuilder InstError, float NewSetPoint);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate Int16 defTC_TemperatureIs(ref vbInfo MyInfo, StringBuilder InstError, out float CtlTemp, out float SmplTemp);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void defTC_Terminate(ref vbInfo MyInfo, Int16 HeaterOff, StringBuilder InstError);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void defTC_Terminate_V2(Int16 HeaterOff, StringBuilder InstError, Int16 MaxErrorLength);
        #endregion Type Definations

        #region Private Member Vars
            /// <summary>
            /// Holds the parameters subclasses register. Outside callers see them only through the
            /// read-only Parameters view.
            /// </summary>
            ParameterCollection.EditableParameterCollection m_Parameters;

            /// <summary>
            /// Path of the generated set file, kept so Disconnect can delete it.
            /// </summary>
            string m_sTemporarySetFile;
            
            bool    m_bIsConnected;
            System.Threading.Timer   m_commsTimer;

            /// <summary>
            /// After LoadDll, only one delegate of each initialise/terminate pair is non-null, and
            /// the wrappers call whichever is set.
            /// </summary>
            defTC_Identify              delTC_Identify;
            defTC_Initialise            delTC_Initialise;
            defTC_Initialise_V2         delTC_Initialise_V2;
            defTC_SetPointTemperature   delTC_SetPointTemperature;
            defTC_TemperatureIs         delTC_TemperatureIs;
            defTC_Terminate             delTC_Terminate;
            defTC_Terminate_V2          delTC_Terminate_V2;
        #endregion Private Member Vars

        #region Protected Member Vars
            /// <summary>
            /// Shared by every first-generation call and rewritten by TC_Initialise. Subclasses
            /// adjust fields such as Rs232 after initialising.
            /// </summary>
            protected vbInfo      m_InfoBlock;
        #endregion Protected Member Vars

        #region Constructor
        public LegacyControllerBase()
        {
            m_Parameters = new ParameterCollection.EditableParameterCollection();
        }
        #endregion Constructor

        #region Public Interface Methods
        #region IDeviceController Properties
        public abstract string Name
        {get;}

        public abstract string Description
        {get;}

        public ParameterCollection Parameters
        {
            get
            {
                if (m_Parameters == null) return null;
                return m_Parameters.ReadOnlyCollection;
            }
        }

        public abstract object Settings
        {
            get;
        }

        public abstract string SerialisedSettings
        {
            get;
            set;
        }
		#endregion IDeviceController Properties

        // full path of the legacy controller dll
        protected abstract string DllPath
        {
            get;
        }

        // full path of the setfile template
        protected abstract string SetPath
        {
            get;
        }
        
        protected ParameterCollection.EditableParameterCollection EditableParameters
        {
            get
            {
                return m_Parameters;
            }
        }
        
        #region IDeviceController Methods
        public virtual void Connect()
        {
			// Only starts polling. Subclasses initialise the library before calling this.
			StartTimer();

			m_bIsConnected = true;
        }

        public virtual void Disconnect()
        {
            // The timer is stopped before teardown so no new tick is scheduled.
            StopTimer();

			m_bIsConnected = false;

            // delete the temporary setfile
            if (File.Exists(m_sTemporarySetFile))
            {
			    // A failed delete is ignored, and the path is forgotten either way.
			    try
			    {	
				    File.Delete(m_sTemporarySetFile);
			    }
			    catch (Exception)
			    {}
            }
            m_sTemporarySetFile = null;
        }
        #endregion IDeviceController Methods

        #region IDeviceController Events
        public bool IsConnected
        {
            get
            {
                return m_bIsConnected;
            }
        }

        public event EventHandler NewValues;
        protected void OnNewValues(EventArgs e)
        {
            // The null check leaves nothing to do when there are no subscribers.
            if (NewValues != null)
            {
                NewValues(this, e);
            }
        }

        public event EventHandler SetPointReached;
        protected void OnSetPointReached(EventArgs e)
        {
            if (SetPointReached != null)
            {
                SetPointReached(this, e);
            }
        }
        #endregion IDeviceController Events

        #endregion Public Methods

        #region Private Methods
        /// <summary>
        /// Fires 1 ms after starting and then every 500 ms. One TimerState is shared by all ticks
        /// of this timer, which lets TimerTickPrivate see that a tick is still running.
        /// </summary>
        protected void StartTimer()
        {
			TimerCallback timerDelegate = new TimerCallback(TimerTickPrivate);

			TimerState		state = new TimerState();

			// Create a timer that executes every 500 ms, starting now.
			m_commsTimer = new System.Threading.Timer(timerDelegate, state, 1, 500);
        }

        protected void StopTimer()
        {
			if (m_commsTimer != null)
			{
				m_commsTimer.Dispose();
				m_commsTimer = null;
			}
		}

	    class TimerState
	    {
		    public Boolean	Busy;
	    }

        /// <summary>
        /// Skips a tick outright if the previous one has not finished, instead of queueing it. For
        /// example, with a 700 ms library read the tick at 500 ms is dropped and the one at 1000 ms
        /// runs. Exceptions from TimerTick go to the console and are swallowed so polling
        /// continues, and finally clears Busy either way.
        /// </summary>
        private void TimerTickPrivate(Object stateInfo)
        {
            TimerState state			= (TimerState)stateInfo;

			lock(state)
			{
				if (state.Busy) return;
		
                state.Busy				= true;
			}
				
            try
            {
                TimerTick(stateInfo);
            }
            catch (Exception e)
            {
                Console.WriteLine("LegacyControllerBase Error: " + e.Message);
            }
            finally	// Release the Busy flag
            {
				state.Busy				= false;
            }
        }
		#endregion Private Methods
        
        /// <summary>
        /// Empty here; subclasses poll the device in it.
        /// </summary>
        protected virtual void TimerTick(Object stateInfo)
		{
        }

        // return the filename of the temporary setfile
        protected virtual string GenerateSetFile()
        {
            string sFilename = SetPath;

            string sTemporarySetFile = Path.GetTempFileName();
            m_sTemporarySetFile = sTemporarySetFile;

            int lineTracker = 0;

            StreamReader reader = null;
            StreamWriter writer = null;

            try
            {
                reader = new StreamReader(sFilename);
                writer = new StreamWriter(sTemporarySetFile);

                while (!reader.EndOfStream)
                {
                    string line = reader.ReadLine();
                    lineTracker++;
                    writer.WriteLine(ReplaceKeywords(line));
                }
            }
            catch (FileNotFoundException ex)
            {
                // A missing template gets a message naming the file rather than a line.
                throw new DeviceUserMsgException(string.Format("The setting file could not be found:\r\n{0}", ex.FileName), ex);
            }
            catch (DeviceUserMsgException ex)
            {
                throw new DeviceUserMsgException(string.Format("{0} at line {1}", ex.Message, lineTracker), ex);
            }
            catch (Exception ex)
            {
                throw new DeviceUserMsgException(string.Format("Error in the setting file at line {0}", lineTracker), ex);
            }
            finally
            {
                // Both streams are closed in finally, so neither file stays open when an error is
                // thrown.
                if (reader != null)
                    reader.Close();
                if (writer != null)
                    writer.Close();
            }

            return sTemporarySetFile;
        }

        // replace all the $setting$ keywords in the the supplied string 
        protected virtual string ReplaceKeywords(string text)
        {
            // Matches a $, then any run of non-$ characters, then a $. So "$$" yields an empty
            // keyword and an unpaired final $ stays as literal text. Example: "A=$K$;" with K's
            // value 5 becomes "A=5;".
            Regex regex = new Regex(@"\$[^$]*\$");

            MatchCollection matches = regex.Matches(text);

            if (matches.Count > 0)
            {
                StringBuilder buff = new StringBuilder();

                int readerPosition = 0;

                for (int m = 0; m < matches.Count; m++)
                {
                    Match match = matches[m];
                    // Copies the literal text between the previous match and this one.
                    buff.Append(text.Substring(readerPosition, match.Index - readerPosition));
                    // Strips the two $ delimiters.
                    string keyword = match.Value.Substring(1, match.Length - 2);

                    string keywordValue = GetKeywordValue(keyword);
                    // An unknown keyword aborts the whole file, and GenerateSetFile adds the line
                    // number.
                    if (keywordValue == null)
                    {
                        throw new DeviceUserMsgException(string.Format("The keyword '{0}' in the setting file is not recognised", keyword));
                    }

                    buff.Append(keywordValue);
                    
                    readerPosition = match.Index + match.Length;
                }

                // Appends whatever follows the last match.
                buff.Append(text.Substring(readerPosition));
                text = buff.ToString();
            }
            return text;
        }

        // return the value of a 'set file keyword' from the current Settings object
        protected virtual string GetKeywordValue(string keyword)
        {
            // Scans every public property of the settings object's runtime type for a
            // SetfileKeywordAttribute whose keyword matches exactly, case included. Booleans
            // become "1" or "0"; other values use the invariant culture, so 2.5 stays "2.5" in any
            // locale. If several properties carry the keyword, the last one scanned wins, because
            // break leaves only the inner loop. Null means no match.
            string value = null;

            PropertyInfo[] properties = Settings.GetType().GetProperties();
            foreach (PropertyInfo prop in properties)
            {
                // fetch all the SetfileKeywordAttributes on the property
                object[] attrs = prop.GetCustomAttributes(typeof(SetfileKeywordAttribute), true);
                foreach (SetfileKeywordAttribute attr in attrs)
                {
                    if (attr.Keyword.Equals(keyword))
                    {
                        object val = prop.GetValue(Settings, null);
                        if (val is Boolean)
                        {
                            value = ((bool)val) ? "1" : "0";
                        }
                        else
                        {
                            value = Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture);
                        }
                        break;
                    }
                }
            }
            return value;
        }
		#region Wrapper methods
		/// <summary>
		/// Subclasses may replace this before loading. LoadDll, FreeDll and every wrapper lock on
		/// it.
		/// </summary>
		protected object lockDll = new object();
        /// <summary>
        /// Module handle from LoadLibrary; IntPtr.Zero means nothing is loaded.
        /// </summary>
        IntPtr m_pDll = IntPtr.Zero;

        protected virtual void LoadDll(bool version2)
        {
            lock (lockDll)
            {
                // The stdcall export names end in the byte count of their arguments. Both
                // initialise forms take three 4-byte arguments (@12), so the same export is bound
                // to whichever signature version2 selects. If an export is missing, CreateDelegate
                // throws while the module stays loaded until FreeDll.
                m_pDll = NativeMethods.LoadLibrary(DllPath);
                if (m_pDll == IntPtr.Zero)
                {
                    throw new DeviceUserMsgException(string.Format("Failed to Open Dll '{0}.'", DllPath));
                }
                this.delTC_Identify = (defTC_Identify)this.CreateDelegate("_TC_Identify@20", typeof(defTC_Identify));
                this.delTC_SetPointTemperature = (defTC_SetPointTemperature)this.CreateDelegate("_TC_SetPointTemperature@12", typeof(defTC_SetPointTemperature));
                this.delTC_TemperatureIs = (defTC_TemperatureIs)this.CreateDelegate("_TC_TemperatureIs@16", typeof(defTC_TemperatureIs));
                if (version2)
                {
                    this.delTC_Initialise = null;
                    this.delTC_Terminate = null;
                    this.delTC_Initialise_V2 = (defTC_Initialise_V2)this.CreateDelegate("_TC_Initialise@12", typeof(defTC_Initialise_V2));
                    this.delTC_Terminate_V2 = (defTC_Terminate_V2)this.CreateDelegate("_TC_Terminate@12", typeof(defTC_Terminate_V2));
                }
                else
                {
                    this.delTC_Initialise_V2 = null;
                    this.delTC_Terminate_V2 = null;
                    this.delTC_Initialise = (defTC_Initialise)this.CreateDelegate("_TC_Initialise@12", typeof(defTC_Initialise));
                    this.delTC_Terminate = (defTC_Terminate)this.CreateDelegate("_TC_Terminate@12", typeof(defTC_Terminate));
                }
            }
        }
        protected Delegate CreateDelegate(string functionName, Type type)
        {
            // A missing export becomes a user message naming the library and the function.
            IntPtr functionPtr = NativeMethods.GetProcAddress(m_pDll, functionName);
            if (functionPtr == IntPtr.Zero)
            {
                throw new DeviceUserMsgException(string.Format("The legacy controller dll ({0}) does not implement the '{1}' function.", DllPath, functionName));
            }
            return Marshal.GetDelegateForFunctionPointer(functionPtr, type);
        }
        protected virtual void FreeDll()
        {
            lock (lockDll)
            {
                // Delegates are cleared before unloading, so wrappers report "not mapped" instead
                // of calling into a freed module.
                this.delTC_Identify = null;
                this.delTC_Initialise = null;
                this.delTC_Initialise_V2 = null;
                this.delTC_SetPointTemperature = null;
                this.delTC_TemperatureIs = null;
                this.delTC_Terminate = null;
                this.delTC_Terminate_V2 = null;


                if (m_pDll != IntPtr.Zero)
                {
                    bool bResult = NativeMethods.FreeLibrary(m_pDll);
                    // The handle is cleared even when FreeLibrary fails, so calling FreeDll again
                    // does nothing more.
                    m_pDll = IntPtr.Zero;
                    if (!bResult)
                    {
                        throw new DeviceErrorException("Failed to Free Dll");
                    }
                }
            }
        }

        protected virtual bool TC_Identify(ref string identity, out int rangeMin, out int rangeMax)
        {
            bool retVal = true;
            lock (lockDll)
            {
                try
                {
                    // A 256-character reply buffer; its size is passed as IAmSize.
                    StringBuilder iam = new StringBuilder(256);
                    Int16 retSize = 256;
                    Int16 RangeMin = 0;
                    Int16 RangeMax = 0;
                    if (this.delTC_Identify == null)
                    {
                        throw new DeviceErrorException("TC_Identify function not mapped");
                    }
                    Int16 result = this.delTC_Identify(identity, iam, retSize, out RangeMin, out RangeMax);
                    // A zero result replaces the caller's identity with the library's reply and
                    // makes the method return false. Any other result leaves identity unchanged
                    // and returns true. The 16-bit range values widen to int.
                    if (result == 0)
                    {
                        retVal = false;
                        identity = iam.ToString();
                    }
                    rangeMin = RangeMin;
                    rangeMax = RangeMax;
                }
                catch (Exception ex)
                {
                    // Any failure here, including the unmapped check, is rewrapped with this
                    // message.
                    throw new DeviceErrorException("The Dll could not be loaded", ex);
                }
            }
            return retVal;
        }
        protected virtual void TC_Initialise(int address, int gpibHandle)
        {
            lock (lockDll)
            {
                // The set file is regenerated on every initialise, under the library lock, so it
                // reflects the settings at that moment.
                string setFilename = GenerateSetFile();

                // Every field is rewritten, so values set before initialising, such as Rs232, are
                // lost; callers set them afterwards.
                m_InfoBlock.Address = (Int16)address;
                m_InfoBlock.GpibHandle = (Int16)gpibHandle;
                m_InfoBlock.Rs232 = VB_FALSE;
                m_InfoBlock.CommsError = VB_FALSE;
                m_InfoBlock.IBERR = VB_TRUE;
                m_InfoBlock.InstError = VB_FALSE;
                m_InfoBlock.MaxMsgSiz = 256;

                StringBuilder response = new StringBuilder(256);
                // The first-generation form is checked first, though LoadDll maps only one of the
                // two.
                if (this.delTC_Initialise != null)
                {
                    this.delTC_Initialise(ref m_InfoBlock, response, setFilename);
                }
                else if (this.delTC_Initialise_V2 != null)
                {
                    this.delTC_Initialise_V2(setFilename, response, (Int16)response.Capacity);
                }
                else
                {
                    throw new DeviceErrorException("TC_Initialise function not mapped");
                }
                CheckError("TC_Initialise", response.ToString());
            }
        }
        private void CheckError(string functionName, string errorMessage)
        {
            // Any non-empty error text counts as failure, whatever the library returned.
            if (errorMessage.Length > 0)
            {
                Console.WriteLine(string.Format("{0} failed :{1}", functionName, errorMessage));
                throw new DeviceUserMsgException(errorMessage);
            }
        }

        protected virtual void TC_SetPointTemperature(float newSetPoint)
        {
            lock (lockDll)
            {
                StringBuilder response = new StringBuilder(256);
                if (this.delTC_SetPointTemperature == null)
                {
                    throw new DeviceErrorException("TC_SetPointTemperature function not mapped");
                }
                this.delTC_SetPointTemperature(ref m_InfoBlock, response, newSetPoint);
                // Here too, non-empty error text is the only failure signal.
                if (response.Length > 0)
                {
                    Console.WriteLine(string.Format("TC_SetPointTemperature failed :{0}", response));
                    throw new DeviceUserMsgException(response.ToString());
                }
            }
        }
        protected virtual bool TC_TemperatureIs(out float control, out float sample)
        {
            bool retVal = false;
            lock (lockDll)
            {
                StringBuilder response = new StringBuilder(256);
                if (this.delTC_TemperatureIs == null)
                {
                    throw new DeviceErrorException("TC_TemperatureIs function not mapped");
                }
                // Any error text throws. Otherwise the method returns true only for a result of
                // -1, so 0 or any other value gives false.
                Int16 result = this.delTC_TemperatureIs(ref m_InfoBlock, response, out control, out sample);
                if (response.Length > 0)
                {
                    throw new DeviceUserMsgException(response.ToString());
                }
                retVal = (result == VB_TRUE);
            }
            return retVal;
        }
        protected virtual void TC_Terminate(bool heaterOff)
        {
            lock (lockDll)
            {
                StringBuilder response = new StringBuilder(256);
                // heaterOff maps to -1 or 0 for the library.
                Int16 HeatOff = (heaterOff) ? VB_TRUE : VB_FALSE;
                if (delTC_Terminate != null)
                {
                    delTC_Terminate(ref m_InfoBlock, HeatOff, response);
                }
                else if (delTC_Terminate_V2 != null)
                {
                    this.delTC_Terminate_V2(HeatOff, response, (Int16)response.Capacity);
                }
                else
                {
                    throw new DeviceErrorException("TC_Terminate function not mapped");
                }
                if (response.Length > 0)
                {
                    // Unlike the other wrappers, error text here becomes DeviceErrorException, not
                    // a user message.
                    throw new DeviceErrorException(response.ToString());
                }
            }
        }
		#endregion Wrapper methods

        #region IDisposable Members
        public virtual void Dispose()
        {
            // Unloads the library and clears the delegates. The timer and the temporary set file
            // are handled by Disconnect.
            this.FreeDll();
        }
        #endregion
        #region Static Methods
        // Gets the path to the default config directory that devices should use
        // This is the Controllers folder below the root folder indicated in the Registry - or C:\My Data\ModuLab\Controllers
        // Returns an empty string if the directory does not exist
        public static string GetDefaultConfigPath()
        {
            string path = @"C:\My Data\ModuLab\";
            // hkcu is null when the application key or its subkeys are missing, and then the
            // built-in default folder is kept.
            RegistryKey hkcu = GetApplicationRegistryKey(Registry.CurrentUser);
            if (hkcu != null)
            {
                path = (string)hkcu.GetValue("RootFolder", path);
            }
            string controllersPath = Path.Combine(path, "Controllers");
            if (!Directory.Exists(controllersPath))
                controllersPath = "";
            return controllersPath;
        }
        private static RegistryKey GetApplicationRegistryKey(RegistryKey rootKey)
        {
            RegistryKey appKey = null;
            try
            {
                string appCompanyName = Application.CompanyName;
                string appProductName = Application.ProductName;
                // A product named TestHarness reads the main application's key instead of its own.
                if (appProductName.Equals("TestHarness"))
                {
                    appCompanyName = "JalviRel";
                    appProductName = "ModuLab Application";
                }

                string appKeyName = String.Format(@"Software\{0}\{1}", appCompanyName, appProductName);

                RegistryKey thisappKey = rootKey.OpenSubKey(appKeyName);
                if (thisappKey != null)
                {
                    // Opens the last name in GetSubKeyNames order. With no subkeys, or on any
                    // registry error, the method returns null.
                    if (thisappKey.SubKeyCount > 0)
                    {
                        // get the last SubKey name
                        string[] names = thisappKey.GetSubKeyNames();
                        // open key
                        appKey = thisappKey.OpenSubKey(names[names.Length - 1]);
                    }
                }
            }
            catch (Exception)
            {
            }
            return appKey;
        }

        /// <summary>
        /// Win32 loader calls used by LoadDll, CreateDelegate and FreeDll. Their string arguments
        /// marshal as ANSI by default.
        /// </summary>
        protected static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern IntPtr LoadLibrary(string dllToLoad);

            [DllImport("kernel32.dll")]
            public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

            [DllImport("kernel32.dll")]
            public static extern bool FreeLibrary(IntPtr hModule);
        }
        #endregion Static Methods
    }
}
