using System;
using Pelvotra.Auxiliary;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Event arguments when the language file has been uploaded to the device
    /// </summary>
    public class LanguageFileUploadedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        public string Path { get; set; }
    }
}
