/*
 * Maps application Status values to display text and to display durations in milliseconds, and
 * holds the current status as an object whose changes can be observed. Setting State stores the
 * value, looks up its text through GetMessage and assigns it to Message, so Message raises
 * PropertyChanged first and State second. The two lookup tables are static and shared by every
 * instance, so each instance holds only its current message and state. GetDisplayDuration does not
 * read State; callers pass the status whose display time they need.
 */
namespace Pelvotra.Auxiliary
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    public class StatusMessages : INotifyPropertyChanged
    {
        #region Init
        /// <summary>
        /// Default constructor
        /// </summary>
        public StatusMessages()
        {
            // Starting from an empty string rather than null means readers of Message get text
            // before State is ever set, while _state keeps the enum's default value.
            _message = "";
        }
        #endregion Init


        #region Public properties
        /// <summary>
        /// Message
        /// </summary>
        public string Message
        {
            get { return _message; }
            set
            {
                // The comparison only guards the assignment; the notification below is raised on
                // every set, even when the value is unchanged, so re-setting the same status still
                // signals listeners.
                if (_message != value)
                    _message = value;

                // Notify anyway if property is fetched from State
                NotifyPropertyChanged("Message");
            }
        }

        /// <summary>
        /// State
        /// </summary>
        public Status State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                    _state = value;

                // A status with no entry in _messages turns Message into null, while Status.Blank
                // turns it into an empty string, so the two cases stay distinguishable to
                // listeners.
                Message = GetMessage(value);
                NotifyPropertyChanged("State");
            }
        }
        #endregion Public properties


        #region Static members
        /// <summary>
        /// Get message
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public string GetMessage(Status stat)
        {
            string status;
            // TryGetValue avoids a KeyNotFoundException for statuses missing from the table, and
            // the method returns null for them instead.
            if (_messages.TryGetValue(stat, out status))
                return status;

            return null;
        }
        #endregion Static members

        // INotifyPropertyChanged members =============
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion Events

        #region Others
        /// <summary>
        /// Notify that property value has been changed
        /// </summary>
        /// <param name="propertyName"></param>
        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscribers the event field is null, so the check skips raising the event
            // rather than throwing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion Others
        // End of INotifyPropertyChanged members =============

        #region Private non-static members
        /// <summary>
        /// Message
        /// </summary>
        private string _message;

        /// <summary>
        /// Application status
        /// </summary>
        private Status _state;

        /// <summary>
        /// Get display duration
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public int GetDisplayDuration(Status stat)
        {
            // A status missing from the table and one mapped to 0 both return 0, so callers cannot
            // tell them apart; for example OperationNotSupported and
            // CannotProcessApplicationCommand have text but no duration entry and yield 0.
            int dur = 0;

            if (_displayDuration.TryGetValue(stat, out dur))
                return dur;
            else
                return 0;
        }
        #endregion Private non-static members

        #region Private static members

        /// <summary>
        /// Keys must be unique: a repeated key in this initializer would make Add throw while the
        /// type initializes, and every later use of the class would then fail with a
        /// TypeInitializationException.
        /// </summary>
        private static Dictionary<Status, string> _messages = new Dictionary<Status, string>
        {   
            { Status.Blank, "" },
            { Status.OperationNotSupported, "Operation not supported" },
            { Status.Available, "Device is available" },
            { Status.Busy, "Device is busy" },
            { Status.Connected, "Device connected" },
            { Status.Disconnected, "Disconnected" },
            { Status.Failed, "A problem occurred" },
            { Status.DeviceLogsSaved, "Device logs saved" },
            { Status.SaveDeviceLogs, "Saving device log(s)" },
            { Status.SessionLogSaved, "Session logs saved" },
            { Status.SaveSessionLog, "Save session logs" },
            { Status.LoadFirmware, "Loading firmware. The device will automatically reconnect when done."},
            { Status.FirmwareLoaded, "Firmware loaded" },
            { Status.LoadLocations, "Loading landmarks" },
            { Status.LocationsLoaded, "Landmarks loaded" },
            { Status.LoadLanguage, "Loading language file" },
            { Status.LanguageLoaded, "Language file loaded" },
            { Status.LoadConfiguration, "Loading configuation file" },
            { Status.ConfigurationLoaded, "Configuration file loaded" },
            { Status.ConfigurationFailed, "Configuration file failed" },
            { Status.SendLogsToSupport, "Sending logs to support" },
            { Status.LogsSentToSupport, "Logs sent to support" },
            { Status.FileUploaded, "File uploaded to device" },
            { Status.DownloadTimedout, "A problem occured while downloading logs" },
            { Status.UploadTimedout, "A problem occured while sending file" },
            { Status.NewlyConnected, "Press disconnect button on the device list before unplugging the device" },
            { Status.LoadChargingStations, "Loading charging stations" },
            { Status.ChargingStationsLoaded, "Charging stations loaded" },
            { Status.PreviousSessionNotFound, "No previous session for this device" },
            { Status.PreviousSessionLoaded, "Previous session loaded" },
            { Status.PreviousSessionCleared, "Previous session cleared" },
            { Status.CannotProcessApplicationCommand, "Cannot process application command. Verify correct syntax." }
        };

        /// <summary>
        /// Durations are in milliseconds, with 0 for the statuses whose text describes an action in
        /// progress, such as LoadFirmware or SaveDeviceLogs, 3000 for Busy, Failed and the
        /// previous-session results, 5000 for most completed actions, and 15000 for NewlyConnected,
        /// which carries the longest message.
        /// </summary>
        private static Dictionary<Status, int> _displayDuration = new Dictionary<Status, int>
        {   
            // [ms]
            { Status.Blank, 0},
            { Status.Available, 5000 },
            { Status.Busy, 3000 },
            { Status.Connected, 5000},
            { Status.Disconnected, 5000},
            { Status.Failed, 3000},
            { Status.DeviceLogsSaved, 5000},
            { Status.SaveDeviceLogs, 0},
            { Status.SessionLogSaved, 5000},
            { Status.SaveSessionLog, 0 },
            { Status.LoadFirmware, 0},
            { Status.FirmwareLoaded, 5000},
            { Status.LoadLocations, 0 },
            { Status.LocationsLoaded, 5000 },
            { Status.LoadLanguage, 0 },
            { Status.LanguageLoaded, 5000 },
            { Status.LoadConfiguration, 0 },
            { Status.ConfigurationLoaded, 5000},
            { Status.ConfigurationFailed, 5000 },
            { Status.SendLogsToSupport, 0 },
            { Status.LogsSentToSupport, 5000},
            { Status.FileUploaded, 5000},
            { Status.DownloadTimedout, 5000},
            { Status.UploadTimedout, 5000},
            { Status.NewlyConnected, 15000},
            { Status.LoadChargingStations, 0},
            { Status.ChargingStationsLoaded, 5000},
            { Status.PreviousSessionNotFound, 3000},
            { Status.PreviousSessionLoaded, 3000},
            { Status.PreviousSessionCleared, 3000}
        };
        #endregion Private static members
    }
}
