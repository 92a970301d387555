using System;
using Pelvotra.Auxiliary;

namespace Pelvotra.Core
{
    /// <summary>
    /// Event arguments carrying the device type detected from a bootloader reply.
    /// </summary>
    public class DeviceTypeDetectedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance with the detected device type.
        /// </summary>
        /// <param name="deviceType">The detected device type.</param>
        public DeviceTypeDetectedEventArgs(Global.DeviceType deviceType)
        {
            DeviceType = deviceType;
        }

        /// <summary>
        /// Gets the detected device type.
        /// </summary>
        public Global.DeviceType DeviceType { get; private set; }
    }
}
