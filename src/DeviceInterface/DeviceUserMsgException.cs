using System;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// An error whose message is shown to the user as it is
    /// </summary>
    public class DeviceUserMsgException : ApplicationException
    {
        public DeviceUserMsgException(string message) : base(message) { }
        public DeviceUserMsgException(string message, Exception innerException) : base(message, innerException) { }
    }
}
