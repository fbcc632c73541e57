using System;

namespace JalviRel.DeviceInterface.LegacyController
{
    static class GPIB
    {

        #region Enumerations


        /// <summary>
        /// Used to assign function call GPIB status values to return BIT values.
        /// For example, in order to see if a time out has occurred,
        /// you don't need to know whether it is bit 14 or what the hex value of that bit is.
        /// Just AND the status variable with TIMO.
        /// 
        /// Defined in GPIB-32.h from NI
        /// </summary>
        [FlagsAttribute]
		public enum EStatus
		{
			/// <summary>
			/// Bit masks, not sequential values. Several can be set at once, so test a bit with AND
			/// rather than comparing for equality.
			/// </summary>
			NONE =		0x0000,		// No Bits
			ERR	=		0x8000,		// Error Detected
			TIMO =		0x4000,		// Command requires GPIBtime
			END =		0x2000,		// EOS or EOI
			SRQI =		0x1000,		// SRQ' Interrupt Received
			RQS	=		0x800,		// Device Required Service
			CMPL =		0x100,		// I/O Completed
			LOK	=		0x80,		// Local Lockout State
			REM	=		0x40,		// Remote State
			CIC	=		0x20,		// Controller-in-Charge
			ATN	=		0x10,		// Attention Asserted
			TACS =		0x08,		// Talker
			LACS =		0x04,		// Listener
			DTAS =		0x02,		// Device Trigger State
			DCAS =		0x01		// Device Clear State
		} ;


        /// <summary>
        /// TimeOut values
        /// </summary>
        public enum ETimeout
		{
			/// <summary>
			/// These are index codes that the driver maps to durations, not times in any unit.
			/// TNONE means no timeout at all.
			/// </summary>
			TNONE = 	0,		/*   INFINITE (0) sec */
			T10us =		1,		/*   10 usec */
			T30us =		2,		/*   30 usec */
			T100us =	3,		/*   100 usec */
			T300us =	4,		/*   300 usec */
			T1ms =		5,		/*   1 msec */
			T3ms =		6,		/*   3 msec */
			T10ms =		7,		/*   10 msec */
			T30ms =		8,		/*   30 msec */
			T100ms =	9,		/*   100 msec */
			T300ms =	10,		/*   300 msec */
			T1s =		11,		/*   1 sec */
			T3s =		12,		/*   3 sec */
			T10s =		13,		/*   10 sec */
			T30s =		14,		/*   30 sec */
			T100s =		15,		/*   100 sec */
			T300s =		16,		/*   300 sec */
			T1000s =	17,		/*   1000 sec */
		} ;

        #endregion


        #region Routines
   
        /// <summary>
        /// Internal GPIB-32 library function calls
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GPIB-32.dll", EntryPoint="ibdev")]
        static extern int  ibdev( int BoardIndex, int PrimaryAddress, int SecondaryAddress, int TimeOut, int eot, int eos );
 
        /// <summary>
        /// Status is kept per calling thread, so IbSta must run on the thread that made the GPIB
        /// call it reports on.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("GPIB-32.dll", EntryPoint="ThreadIbsta")]
        static extern int  ThreadIbsta();

        /// <summary>
        /// Exceptions specific to the GPIB class
        /// </summary>
        public class GpibException : System.ApplicationException
        {
            public GpibException() {	}
            public GpibException( string message ) : base(message) {	}
            public GpibException( string message, System.Exception innerException ) : base(message, innerException) {	}
        }


        /// <summary>
        /// Initialises a Device handle and returns an ID.
        /// Uses the National Instruments ibdev function
        /// </summary>
        /// <param name="BoardIndex">GPIB board index (normally 0)</param>
        /// <param name="PrimaryAddress">Device primary address between 1 and 30 inclusive.</param>
        /// <param name="SecondaryAddress">Device secondary address between 96 and 126 inclusive. Use NO_SECONDARY_ADDR of none used</param>
        /// <param name="TimeOut">The timeout value used for I/O operations with this device.</param>
        /// <param name="eot">The End of Text. Zero to disable. A non-zero value to append to the end of each string sent (e.g. 10)</param>
        /// <param name="eos">Zero to disable. A non-zero value to append to the end of each string received (e.g. 0).</param>
        /// <returns>The device ID</returns>
        public static int IbDev( int BoardIndex, int PrimaryAddress, int SecondaryAddress, ETimeout TimeOut, int eot, int eos)
        {
            // This only satisfies definite assignment. The catch rethrows, so -1 is never returned
            // from here.
            int nResult = -1;
            try
            {
                // The DLL is loaded on first call, so a missing GPIB-32.dll or entry point
                // surfaces here as an exception.
                nResult = ibdev(BoardIndex, PrimaryAddress, SecondaryAddress, (int)TimeOut , eot,  eos);
            }
            catch (System.Exception e)
            {
                // The message is written to the console, then wrapped so callers see a single
                // exception type.
                System.Console.WriteLine(e.Message);
                throw new GpibException ("Error initialising device.", e);
            }
            // The result is returned without checking. Any failure reported by the driver must be
            // read from IbSta.
            return nResult;
        }


        /// <summary>
        /// Get the last status variable
        /// </summary>
        /// <returns>An array of bit flags. Use AND (&amp;) to compare the returned vaue against bit values</returns>
        public static EStatus  IbSta()
        {
            // As above, this default is never returned.
            EStatus eResult = EStatus.ERR;
            try
            {
                // Any bit pattern casts to the flags enum, including bits with no named member.
                eResult = (EStatus)ThreadIbsta();
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(e.Message);
                throw new GpibException("Error getting GPIB status.", e);
            }
            return eResult;
        }

        #endregion

}
}
