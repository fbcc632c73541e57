using System;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// The interface through which the application drives a device controller
    /// </summary>
    public interface IDeviceController
    {
        #region Properties
        /// <summary>
        /// The name of the controller
        /// </summary>
        string Name
        { get; }

        /// <summary>
        /// A description of the controllers supported
        /// </summary>
        string Description
        { get; }

        /// <summary>
        /// The parameters that the controller sets and reads
        /// </summary>
        ParameterCollection Parameters
        { get; }

        /// <summary>
        /// The settings object shown to the user in a property grid
        /// </summary>
        object Settings
        { get; }

        /// <summary>
        /// The settings as text, for the application to store
        /// </summary>
        string SerialisedSettings
        { get; set; }

        /// <summary>
        /// True between Connect and Disconnect
        /// </summary>
        bool IsConnected
        { get; }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Opens communications with the device
        /// </summary>
        void Connect();

        /// <summary>
        /// Closes communications with the device
        /// </summary>
        void Disconnect();
        #endregion Methods

        #region Events
        /// <summary>
        /// Raised when the parameters' values have been read
        /// </summary>
        event EventHandler NewValues;

        /// <summary>
        /// Raised when a parameter has reached its set point
        /// </summary>
        event EventHandler SetPointReached;
        #endregion Events
    }
}
