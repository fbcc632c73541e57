using System;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// An internal error of a device controller
    /// </summary>
    public class DeviceErrorException : ApplicationException
    {
        public DeviceErrorException(string message) : base(message) { }
        public DeviceErrorException(string message, Exception innerException) : base(message, innerException) { }
    }
}
