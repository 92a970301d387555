using System;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Helper class to hold Device Log definitions.
    /// </summary>
    public class PocketLogs
    {
        /// <summary>
        /// The constants value of "predownloadcommands".
        /// </summary>
        public const String PreDownloadCommands = "predownloadcommands";
        /// <summary>
        /// The constants value of "eventlog".
        /// </summary>
        public const String EventLog = "eventlog";
        /// <summary>
        /// The constants value of "eventlog1".
        /// </summary>
        public const String EventLog1 = "eventlog1";
        /// <summary>
        /// The constants value of "fixlog0".
        /// </summary>
        public const String FixLog0 = "fixlog0";
        /// <summary>
        /// The constants value of "fixlog1".
        /// </summary>
        public const String FixLog1 = "fixlog1";
        /// <summary>
        /// The constants value of "blackbox".
        /// </summary>
        public const String Blackbox = "blackbox";
        /// <summary>
        /// The constants value of "tracelog".
        /// </summary>
        public const String TraceLog = "tracelog";
        /// <summary>
        /// The constants value of "userconf".
        /// </summary>
        public const String UserConf = "userconf";
        /// <summary>
        /// The constants value of "smsbuffer".
        /// </summary>
        public const String SMSBuffer = "smsbuffer";

        /// <summary>
        /// The index of the "eventlog".
        /// </summary>
        public const int EventLogIndex = 0;
        /// <summary>
        /// The index of the "eventlog1".
        /// </summary>
        public const int EventLog1Index = 1;
        /// <summary>
        /// The index of the "fixlog0".
        /// </summary>
        public const int FixLog0Index = 2;
        /// <summary>
        /// The index of the "fixlog1".
        /// </summary>
        public const int FixLog1Index = 3;
        /// <summary>
        /// The index of the "blackbox".
        /// </summary>
        public const int BlackboxIndex = 4;
        /// <summary>
        /// The index of the "tracelog".
        /// </summary>
        public const int TraceLogIndex = 5;
        /// <summary>
        /// The index of the "userconf".
        /// </summary>
        public const int UserConfIndex = 6;
        /// <summary>
        /// The index of the "smsbuffer".
        /// </summary>
        public const int SMSBufferIndex = 7;

        /// <summary>
        /// The enabled Device Log Filename.
        /// </summary>
        public const String EnabledPocketLogsFilename = "pocketlogs";

        /// <summary>
        /// An Array representing the logs to be downloaded.
        /// </summary>
        public static string[] Logs = { EventLog, EventLog1, FixLog0, FixLog1, Blackbox, TraceLog, UserConf, SMSBuffer };
    }
}
