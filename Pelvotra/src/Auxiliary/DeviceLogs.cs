namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Helper class to hold different Device Log definitions.
    /// </summary>
    public class DeviceLogs
    {
        /// <summary>
        /// The value for gpslog
        /// </summary>
        public const string GPSLog = "gpslog";

        /// <summary>
        /// The value for applog
        /// </summary>
        public const string AppLog = "applog";

        /// <summary>
        /// The value for gsmlog
        /// </summary>
        public const string GSMLog = "gsmlog";

        /// <summary>
        /// The value for gprslog
        /// </summary>
        public const string GPRSLog = "gprslog";

        /// <summary>
        /// The value for dumlog
        /// </summary>
        public const string DumLog = "dumlog";

        /// <summary>
        /// The value for the gpslog index.
        /// </summary>
        public const int GPSLogIndex = 0;

        /// <summary>
        /// The value for the applog index.
        /// </summary>
        public const int AppLogIndex = 1;

        /// <summary>
        /// The value for the gsmlog index.
        /// </summary>
        public const int GSMLogIndex = 2;

        /// <summary>
        /// The value for the gprslog index.
        /// </summary>
        public const int GPRSLogIndex = 3;

        /// <summary>
        /// The value for the dumlog index.
        /// </summary>
        public const int DumLogIndex = 4;

        /// <summary>
        /// The value for where the enabled device log files name is saved.
        /// </summary>
        public const string EnabledDeviceLogsFilename = "devlogs";

        /// <summary>
        /// An array representing the logs.
        /// </summary>
        public static string[] Logs = { GPSLog, AppLog, GSMLog, GPRSLog, DumLog };
        /// <summary>
        /// An array representing the command aliases to download individual logs.
        /// </summary>
        public static string[] LogCommands = { GPSLog + ", download",
                                           AppLog + ", download",
                                           GSMLog + ", download",
                                           GPRSLog + ", download",
                                           "log, download" };
    }
}
