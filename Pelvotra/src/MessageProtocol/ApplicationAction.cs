namespace Pelvotra.MessageProtocol
{
    /// <summary>
    /// This enum defines the list of commands used by the client core applications.
    /// </summary>
    public enum ApplicationAction
    {
        /// <summary>
        /// No command to be executed.
        /// </summary>
        None,
        /// <summary>
        /// Send UID command is used for identification of client core applications by each other.
        /// The UID is sent to the application listener.
        /// </summary>
        SendUID,
        /// <summary>
        /// Sends the last used port to the client core application.
        /// </summary>
        SendPort,
        /// <summary>
        /// Show the user interface of the client core application.
        /// </summary>
        Show,
        /// <summary>
        /// Hide the user interface of the client core application.
        /// </summary>
        Hide,
        /// <summary>
        /// Connect the client core application's port.
        /// </summary>
        ConnectPort,
        /// <summary>
        /// Disconnect the client core application's port.
        /// </summary>
        DisconnectPort,
        /// <summary>
        /// Connect the client's listener pipe.
        /// </summary>
        ConnectPipe,
        /// <summary>
        /// Disconnect the client's listener pipe.
        /// </summary>
        DisconnectPipe,
        /// <summary>
        /// Process the command to kill the application.
        /// </summary>
        KillProcess, //Added This to delete this specific client from array list if application crashes or exits.
        /// <summary>
        /// The command to start the client observer method.
        /// </summary>
        StartClientObserver, //Passes message to the client application to start its in built observer.
        /// <summary>
        /// The command to reset the client observer.
        /// </summary>
        ResetClientObserver, //Passes message to the client application to reset its in built observer.
        /// <summary>
        /// The command to check if the client core application is live.
        /// </summary>
        KeepAlive, //Passes message to the client application to check if alive.
        /// <summary>
        /// The command to lock the client core application controls.
        /// </summary>
        LockControls,
        /// <summary>
        /// The command to unlock the client core application controls.
        /// </summary>
        UnlockControls,
        /// <summary>
        /// The command to set the device connection encoding.
        /// </summary>
        SetDeviceConnectionEncoding


    };
}
