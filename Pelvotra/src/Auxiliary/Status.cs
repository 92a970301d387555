namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// This enum defines the status enum constants for the firmware updater and data monitor applications.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// Values are numbered in order from 0; code that stores or sends them as numbers depends
        /// on this order, so add new members only at the end.
        /// </summary>
        Blank,
        OperationNotSupported,
        Connected,
        Available,
        Busy,
        Disconnected,
        Failed,
        DeviceLogsSaved,
        SaveDeviceLogs,
        SessionLogSaved,
        SaveSessionLog,
        LoadFirmware,
        FirmwareLoaded,
        LoadLocations,
        LocationsLoaded,
        LoadLanguage,
        LanguageLoaded,
        LoadConfiguration,
        ConfigurationLoaded,
        ConfigurationFailed,
        SendLogsToSupport,
        LogsSentToSupport,
        FileUploaded,
        DownloadTimedout,
        UploadTimedout,
        NewlyConnected,
        LoadChargingStations,
        ChargingStationsLoaded,
        PreviousSessionNotFound,
        PreviousSessionLoaded,
        PreviousSessionCleared,
        CannotProcessApplicationCommand
    };


    /// <summary>
    /// This enum defines the message enum constants for the firmware updater and data monitor applications.
    /// </summary>
    public enum MessagesText 
    {
        DetectDevice,
        RefreshDeviceList
    };
}
