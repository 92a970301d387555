using System;

namespace Pelvotra.Core
{
    /// <summary>
    /// Event arguments carrying the text that arrived from a device.
    /// </summary>
    public class PortDataArrivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance with the text that arrived.
        /// </summary>
        /// <param name="data">The text that arrived.</param>
        public PortDataArrivedEventArgs(string data)
        {
            Data = data;
        }

        /// <summary>
        /// Gets the text that arrived.
        /// </summary>
        public string Data { get; private set; }
    }
}
