namespace Pelvotra.MessageProtocol
{
    /// <summary>
    /// This enum defines the device actions that are passed from the device client to the Host client.
    /// </summary>
    public enum DeviceAction
    {
        /// <summary>
        /// No action
        /// </summary>
        None,
        /// <summary>
        /// Sends a command to be executed on the device by the host clietn.
        /// </summary>
        SendCommand,
        /// <summary>
        /// Upload a file from the host to the device.
        /// </summary>
        UploadFile,
        /// <summary>
        /// Downloads a file from the device to the host.
        /// </summary>
        DownloadFile,
        /// <summary>
        /// Download multiple files from a single folder on the device to the host.
        /// </summary>
        DownloadMultipleFiles,
        /// <summary>
        /// Uploads multiple files from the host to the device.
        /// </summary>
        UploadMultipleFiles
    };
}
