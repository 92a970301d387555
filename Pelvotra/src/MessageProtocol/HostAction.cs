namespace Pelvotra.MessageProtocol
{
    /// <summary>
    /// This enum defines the list of actions that are published from the Host client to the device client.
    /// </summary>
    public enum HostAction
    {
        /// <summary>
        /// No action.
        /// </summary>
        None,

        /// <summary>
        /// Response received.
        /// </summary>
        ResponseReceived,

        /// <summary>
        /// Device is ready for download.
        /// </summary>
        DeviceReadyForDownload,

        /// <summary>
        /// Device is busy.
        /// </summary>
        DeviceBusy,

        /// <summary>
        /// Device is not busy.
        /// </summary>
        DeviceNotBusy,

        /// <summary>
        /// Device is ready upload.
        /// </summary>
        DeviceReadyForUpload,

        /// <summary>
        /// Upload has succeeded.
        /// </summary>
        DeviceUploadSuccess,

        /// <summary>
        /// Device upload is complete.
        /// </summary>
        DeviceUploadComplete,

        /// <summary>
        /// A progress report for the device upload.
        /// </summary>
        DeviceUploadProgress,

        /// <summary>
        /// Device upload has failed.
        /// </summary>
        DeviceUploadFailed,

        /// <summary>
        /// Device download has succeeded.
        /// </summary>
        DeviceDownloadSucess,

        /// <summary>
        /// Device download is complete.
        /// </summary>
        DeviceDownloadComplete,

        /// <summary>
        /// A progress report during the device download.
        /// </summary>
        DeviceDownloadProgress,

        /// <summary>
        /// Device download failed.
        /// </summary>
        DeviceDownloadFailed,

        /// <summary>
        /// Command is being sent to the device.
        /// </summary>
        SendingCommand,

        /// <summary>
        /// Command send failed to the device.
        /// </summary>
        SendCommandFailed,

        /// <summary>
        /// Command send was success.
        /// </summary>
        SendCommandSuccess,

        /// <summary>
        /// Firmware has been Uploaded.
        /// </summary>
        FirmwareUploaded,

        /// <summary>
        /// Checks if host is still alive.
        /// </summary>
        IsHostAlive, //used by device client to send message to the host to let it know that the device client is still listenning for communication with host.
        
        /// <summary>
        /// A new device client is connected.
        /// </summary>
        NewDeviceClientConnected, //sent by the host after it knows that device client is still alive.

        /// <summary>
        /// The device client has already been disconnected.
        /// </summary>
        DeviceClientDisconnected, // Device port already closed no need to send action message.

        /// <summary>
        /// The device client has been activated.
        /// </summary>
        ClientActivated, // When activate device client is selected, host will send this message to the device client so that device client has teh right dport.


        /// <summary>
        /// Values go out as numbers from CreateMessage, so inserting or reordering members shifts
        /// every later code and the host and device client must agree on the same order. Add new
        /// members at the end only.
        /// </summary>
        BootLoaderActivated,
        
        /// <summary>
        /// Sets the device type.
        /// </summary>
        SetHostDeviceType,

        /// <summary>
        /// Ignore device disconnection.
        /// </summary>
        IgnoreDeviceDisconnect,

        /// <summary>
        /// Ignore device ZSR4 disconnection.
        /// </summary>
        IgnoreDeviceZSR4Disconnect
    
    }
}
