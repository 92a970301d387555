using System;

namespace Pelvotra.Manager.Pocket
{
    /// <summary>
    /// Event arguments carrying the path of a USB device that arrived or was removed.
    /// </summary>
    public class ConnectionManagerEventArgs : EventArgs
    {
        public ConnectionManagerEventArgs(string devicePath)
        {
            DevicePath = devicePath;
        }

        public string DevicePath { get; private set; }
    }
}
