/*
 * Drives a serial-attached device through a text command console and a YMODEM-style file transfer
 * that uses CRC-16 checked packets of 128 or 1024 bytes. Data from the port arrives in
 * PortDataReceived, which relays the raw text and then hands the bytes to ProcessPrompt,
 * ReceivePacket or SendPacket according to the current mode. Each of those returns the mode for
 * the next read. ProcessPrompt matches device prompts to switch into receive or send mode, and
 * after each response it schedules the next step of a queued job through delayed callbacks. The
 * queued jobs are batches of log downloads preceded by status commands, configuration files sent
 * line by line, and uploads whose packets are all built up front. Shared fields hold the mode,
 * sequence number, error count, progress and the kind of upload in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Pelvotra.Auxiliary;
using DeviceType = Pelvotra.Auxiliary.Global.DeviceType;
using Timer = System.Timers.Timer;

namespace Pelvotra.Core
{
    /// <summary>
    /// Port, _mode, _encoding, Response and IsBusy are not declared here and come from the base
    /// type; this class adds prompt matching, job queues and packet framing on top of them.
    /// </summary>
    public sealed class ConnectedT23 : ConnectedPelvotraDeviceBase
    {
        #region Events

        /// <summary>
        /// Most of these events are raised with null args. ReceiveFile and SendFile mark the
        /// device's receive and send prompts, the progress events fire on each accepted or
        /// acknowledged packet, and ReceiveFileSucess fires only when the empty header that ends a
        /// receive batch arrives.
        /// </summary>
        public override event EventHandler ReceiveFile;
        public override event EventHandler SendFile;
        public override event EventHandler BroadcastSendFileProgress;
        public override event EventHandler BroadcastReceiveFileProgress;
        public override event EventHandler ReceiveFileSucess;
        public override event EventHandler SendFileSucess;
        public override event EventHandler<LanguageFileUploadedEventArgs> LanguageFileUploaded;
        public override event EventHandler<LanguageFileUploadedEventArgs> FWFileUploaded;
        public override event EventHandler MaxLanguageReached;
        public override event EventHandler PortDataReceiveError;
        public override event EventHandler IMEIArrived;
        public override event EventHandler BootLoaderCallback;
        public override event EventHandler<DeviceTypeDetectedEventArgs> DeviceTypeDetected;
        #endregion

        #region Constants

        /// <summary>
        /// ProcessPrompt matches these prompts against the text of a single read, so a prompt split
        /// across two reads is not joined.
        /// </summary>
        private const string PATTERN_RECEIVE = @"Ready the file to be send to the PC ... ";
        private const string PATTERN_SEND = @"Waiting for the file to be sent ... ";
        /// <summary>
        /// A finished transfer and a missing GPS or GSM log are handled the same way, so an
        /// automated download moves on to its next log in either case.
        /// </summary>
        private const string PATTERN_SUCCESS = @"(File Transfer Succesful!|No (GPS|GSM) log file)";
        private const string PATTERN_UPLOAD_FAILED = @"The image size is higher than the allowed space memory!";
        /// <summary>
        /// Either limit text matches; ProcessPrompt then raises MaxLanguageReached.
        /// </summary>
        private const string PATTERN_MAX_LANGUAGE_REACHED = @"Error, maximum (10|3) language files only";
        /// <summary>
        /// A missing GPRS log and a device that rejects the gprslog command also count as success
        /// in ProcessPrompt, so the automated log list keeps going past that entry.
        /// </summary>
        private const string PATTERN_NO_GPRS_LOG_FILE = @"No GPRS log file";
        private const string PATTERN_INVALID_COMMAND_GPRSLOG = @".*invalid command: ""gprslog"".*";

        /// <summary>
        /// Text containing the bootloader heading puts the connection in bootloader mode. The two
        /// anchored patterns then tell device types apart: "Bootloader Version 7" matches the T23
        /// pattern, while "Bootloader Version P7" matches only the premium one, because P is not a
        /// digit.
        /// </summary>
        private const string PATTERN_BOOTLOADER_VERSION = @"Bootloader Version*";
        private const string PATTERN_BOOTLOADER_T23_VERSION = @"^(Bootloader Version)?\s*\d+";
        private const string PATTERN_BOOTLOADER_PREMIUM_VERSION = @"^(Bootloader Version)?\s*P\d+";

        /// <summary>
        /// Initial size of the read buffer, and the chunk size used when a received file is copied
        /// to disk.
        /// </summary>
        private const int BUFF_SIZE = 4096;
        /// <summary>
        /// Packet layout is a start byte, the sequence number and its one's complement, then 128
        /// (SOH) or 1024 (STX) payload bytes, then the CRC high and low bytes. The derived values
        /// give 133-byte SOH packets with the CRC at indexes 131 and 132, and 1029-byte STX packets
        /// with the CRC at 1027 and 1028, counted from the start byte.
        /// </summary>
        private const int SIZE_HEADER = 3;
        private const int SIZE_CRC = 2;
        private const int SIZE_DATA_SOH = 128;
        private const int CRC_HI_SOH = SIZE_HEADER + SIZE_DATA_SOH;
        private const int CRC_LO_SOH = CRC_HI_SOH + 1;
        private const int SIZE_PKT_SOH = SIZE_HEADER + SIZE_DATA_SOH + SIZE_CRC;
        private const int SIZE_DATA_STX = 1024;
        private const int SIZE_PKT_STX = SIZE_HEADER + SIZE_DATA_STX + SIZE_CRC;
        private const int CRC_HI_STX = SIZE_HEADER + SIZE_DATA_STX;
        private const int CRC_LO_STX = CRC_HI_STX + 1;
        /// <summary>
        /// The error count is not cleared by a good packet, so failures add up across a transfer:
        /// the first 19 are retried and the 20th cancels.
        /// </summary>
        private const int MAX_ERRORS = 20;

        /// <summary>
        /// Per-extension upload timeouts in milliseconds. When the device acknowledges a packet,
        /// SendPacket switches the interval to the 3-second per-packet value.
        /// </summary>
        private const int MAX_UPLOAD_LDB_TIMEOUT = 120000;   //120 second
        private const int MAX_UPLOAD_FW_TIMEOUT = 10000;     //10 second
        private const int MAX_UPLOAD_LF_TIMEOUT = 5000;     //5 second
        private const int MAX_UPLOAD_CF_TIMEOUT = 5000;     //5 second
        private const int MAX_UPLOAD_PACKET_INTERVAL_TIMEOUT = 3000; //3 second

        /// <summary>
        /// CRC-16 polynomial x^16+x^12+x^5+1, used with a start value of zero as in XMODEM CRC.
        /// </summary>
        private const ushort CRC_POLY = 0x1021;

        /// <summary>
        /// Standard transfer control bytes: packet starts, end of transmission, acknowledge,
        /// negative acknowledge and cancel. C16 is the ASCII 'C' a receiver sends to ask for
        /// CRC-mode packets.
        /// </summary>
        private const byte SOH = 0x01;
        private const byte STX = 0x02;
        private const byte EOT = 0x04;
        private const byte ACK = 0x06;
        private const byte NAK = 0x15;
        private const byte CAN = 0x18;
        private const byte C16 = 0x43;
        private const byte G16 = 0x47;

        /// <summary>
        /// Default log list for GetLogs(folderPath). The commands are sent one at a time in this
        /// order after the pre-download commands, and each one is expected to start a receive.
        /// </summary>
        private string[] _logCommands = {"gpslog, download",
                                        "applog, download", 
                                        "gsmlog, download", 
                                        "gprslog, download", 
                                        "log, download"};

        /// <summary>
        /// One-byte arrays let single control bytes go through Port.Write(byte[], int, int).
        /// </summary>
        private readonly byte[] _c16 = new[] { C16 };
        private readonly byte[] _ack = new[] { ACK };
        private readonly byte[] _nak = new[] { NAK };
        private readonly byte[] _eot = new[] { EOT };
        private readonly byte[] _can = new[] { CAN };

        /// <summary>
        /// Parses a VERSION response into named groups: device name, firmware, location directory
        /// (LD or Landmarks), language file, optional configuration file, GSM module, IMEI digits,
        /// optional IMSI and an optional time stamp. ProcessPrompt reads only the IMEI group.
        /// </summary>
        private const string VERSION_PATTERN = @"^(?:(?<Name>.*):\s?)(?:([\w\s]+)\:\s(?<Firmware>\w*(?:\.\w*)+?),\s?)(?:(LD|Landmarks)\:\s(?<LocationDirectory>.*?(?:,Version\=\d{2}\.\d{2})?),\s?)(?:LF\:\s(?<LanguageFile>.*?),\s?)(?:CF\:\s(?<ConfigurationFile>.*),\s?)?(?:GSM\:\s(?<GSMModule>.*?),\s?)(?:IMEI\:\s(?<IMEI>\d*),\s?)(?:IMSI\:\s(?<IMSI>\d*\w*),\s?)?(?<TimeStamp>\d{2}\:\d{2}\s\w{3}\s\d{1,2})?.*$";
        public InvokeFileSourceDelegate InvokeFileSource;

        #endregion

        #region Private Members

        /// <summary>
        /// Holds the file being received. It is null between files, and that is how ProcessPacket
        /// tells a header packet from a data packet.
        /// </summary>
        MemoryStream _receiveStream;
        /// <summary>
        /// Maps an upper-case file extension to the device command that starts its upload.
        /// </summary>
        Dictionary<string, string> _uploadCommands;
        /// <summary>
        /// Log commands still to send in an automated download; a download timeout empties it.
        /// </summary>
        Queue<string> _logQueue;
        /// <summary>
        /// Prebuilt packets for the current upload, in send order: header, data packets, EOT, then
        /// the closing packet. It is null when no upload is prepared.
        /// </summary>
        Queue<byte[]> _sendQueue;
        /// <summary>
        /// Configuration lines still to send. While it is non-null, ProcessPrompt sends the next
        /// line after each device reply.
        /// </summary>
        Queue<string> _configQueue;
        Regex _rgxReceivePrompt;
        Regex _rgxSendPrompt;
        Regex _rgxSuccessPrompt;
        Regex _rgxMaxLanguageReached;
        Regex _rgxTransferFailed;
        Regex _versionRegex;
        Regex _rgxNoGPRSLogFile;
        Regex _rgxInvalidCommandGPRSLog;
        Regex _rgxBootloaderVersion;
        Regex _rgxBootloaderT23Version;
        Regex _rgxBootloaderPremiumVersion;

        Match _versionMatch;

        /// <summary>
        /// Used with BeginInvoke, so each callback runs after a delay on a thread-pool thread
        /// instead of inside the port's data handler.
        /// </summary>
        Action<int> _sleepAction;
        /// <summary>
        /// A single timeout timer shared by all jobs; each job replaces it, and uploads and
        /// downloads wire different Elapsed handlers.
        /// </summary>
        Timer _timeout;
        /// <summary>
        /// Filled by PortDataReceived and read by every parser. It only ever grows, so bytes past
        /// the current read may be left over from earlier reads.
        /// </summary>
        byte[] _readBuffer;
        /// <summary>
        /// The last packet written, kept so that a NAK can resend it.
        /// </summary>
        byte[] _sendPacket;
        string _downloadFolder;
        string _filePath;
        string _languageFilePath;
        string _fwFilePath;
        int _readSize;
        int _bytesRead;
        /// <summary>
        /// Counts data packets only, not the header, EOT or closing packet.
        /// </summary>
        int _sendPacketCount;
        /// <summary>
        /// Size in bytes of the file being uploaded; it is the denominator of SendPercentage.
        /// </summary>
        int _sendFileSize;
        double _sendProcessedSize;
        double _sendPercentage;
        int _errors;
        /// <summary>
        /// Sequence number expected on the next received packet; it wraps from 255 to 0.
        /// </summary>
        byte _sequenceNumber;
        /// <summary>
        /// Set once the device's first 'C' has been answered with the header packet, so a later 'C'
        /// is not taken as a new start.
        /// </summary>
        bool _sendStarted;
        /// <summary>
        /// _isBIN marks a firmware upload: after the success prompt it triggers the upgrade
        /// command, and it suppresses SendFileSucess. _isLF is set only for the exact ".LF"
        /// extension.
        /// </summary>
        bool _isBIN;
        bool _isLF;
        /// <summary>
        /// Set when bootloader text is seen. It stops a firmware success from sending the upgrade
        /// command and enables the device type check.
        /// </summary>
        bool _isBootLoaderMode;
        /// <summary>
        /// True while a log download runs; the GetLogs methods refuse to start a second batch while
        /// it is set.
        /// </summary>
        bool _isDownloading;
        bool _isLD;


        /// <summary>
        /// The echoResponse flag from the last SendCommand call, passed to CommandResponse on each
        /// command-mode read; bootloader detection clears it.
        /// </summary>
        bool _echoResponse;

        //receive
        double _receiveSize;
        double _receiveProcessedSize;
        double _receivePercentage;

        /// <summary>
        /// True for downloads started by a GetLogs method. ProcessPrompt then answers the receive
        /// prompt with 'C' itself and sends the next log command after each success.
        /// </summary>
        bool _isDownloadAutomated;

        /// <summary>
        /// IMEI from the last VERSION response that carried one; IMEIArrived fires only when a
        /// different value appears.
        /// </summary>
        string _previousIMEI;
        /// <summary>
        /// Pre-download commands not yet sent; null once the last one has gone out, or when none
        /// were queued.
        /// </summary>
        Queue<string> _preDownloadLogsCommandQueue;
        string[] _preDownloadLogsCommands;
        /// <summary>
        /// Time stamp in the form yyyy-MM-dd_H-mm-ss, taken when a GetLogs method starts. It is
        /// added to every file name in that batch.
        /// </summary>
        string _downloadSuffix;
        DeviceType _deviceType;

        #endregion

        #region Constructor

        /// <summary>
        /// The body only builds regexes, buffers and default state, then fills the upload extension
        /// table.
        /// </summary>
        public ConnectedT23(string portName)
            : base(portName)
        {
            _receiveStream = null;
            _sendQueue = null;
            _configQueue = null;
            _rgxReceivePrompt = new Regex(PATTERN_RECEIVE, RegexOptions.CultureInvariant);
            _rgxSendPrompt = new Regex(PATTERN_SEND, RegexOptions.CultureInvariant);
            _rgxSuccessPrompt = new Regex(PATTERN_SUCCESS, RegexOptions.CultureInvariant);
            _rgxMaxLanguageReached = new Regex(PATTERN_MAX_LANGUAGE_REACHED, RegexOptions.CultureInvariant);
            _rgxTransferFailed = new Regex(PATTERN_UPLOAD_FAILED, RegexOptions.CultureInvariant);
            _rgxNoGPRSLogFile = new Regex(PATTERN_NO_GPRS_LOG_FILE, RegexOptions.CultureInvariant);
            _rgxInvalidCommandGPRSLog = new Regex(PATTERN_INVALID_COMMAND_GPRSLOG, RegexOptions.CultureInvariant);
            _rgxBootloaderVersion = new Regex(PATTERN_BOOTLOADER_VERSION, RegexOptions.CultureInvariant);
            _rgxBootloaderT23Version = new Regex(PATTERN_BOOTLOADER_T23_VERSION, RegexOptions.CultureInvariant);
            _rgxBootloaderPremiumVersion = new Regex(PATTERN_BOOTLOADER_PREMIUM_VERSION, RegexOptions.CultureInvariant);
            _readBuffer = new byte[BUFF_SIZE];
            _sendPacket = null;
            _downloadFolder = null;
            _filePath = null;
            _readSize = 0;
            _bytesRead = 0;
            _sendPacketCount = 0;
            _sendFileSize = 0;
            _sendProcessedSize = 0d;
            _sendPercentage = 0d;
            _errors = 0;
            _sequenceNumber = 0;

            //receive
            _receiveSize = 0d;
            _receiveProcessedSize = 0d;
            _receivePercentage = 0d;



            _sendStarted = false;
            _isBIN = false;
            _isLF = false;
            _languageFilePath = "";
            _fwFilePath = "";
            _isBootLoaderMode = false;
            _isDownloading = false;

            _echoResponse = true;

            _previousIMEI = "";
            _downloadSuffix = "";
            _deviceType = DeviceType.T23;

            _sleepAction = time => Thread.Sleep(time);
            _versionRegex = new Regex(VERSION_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled);

            _preDownloadLogsCommandQueue = null;
            // Status commands sent in this order before an automated log download. The first goes
            // out at once; each later one follows the device's answer to the one before.
            _preDownloadLogsCommands = new string[7] {
                                                           "VERSION",
                                                           "STATUS",
                                                           "SETTINGS",
                                                           "SYSTEMSTATUS",
                                                           "SYSTEMSTATUS,ALL",
                                                           "LANGUAGE,ALL",
                                                           "LISTUSER,ALL"
                                                     };

            InitUploadCommands();

        }

        /// <summary>
        /// Besides the fixed extensions, it adds the numbered language extensions ".LF1" up to
        /// ".LF" plus Global.MAX_LANGUAGE_FILE, all mapped to the language command; if that maximum
        /// were 3, ".LF1", ".LF2" and ".LF3" would be added.
        /// </summary>
        void InitUploadCommands()
        {
            _uploadCommands = new Dictionary<string, string> 
                              { 
                                 {".BIN", "FW, upload"},
                                 {".FW", "FW, upload"},
                                 {".LDB", "landmark, upload"},
                                 {".CF", "configuration, upload"},
                                 {".CLD", "eChargingLD, upload"},
                                 {".LF", "language, upload"}
                              };

            for (int i = 1; i <= Global.MAX_LANGUAGE_FILE; i++)
            {
                _uploadCommands.Add(".LF" + i, "language, upload");
            }
        }

        #endregion

        #region Properties

        public override string Model
        {
            get { return "T23"; }
        }

        /// <summary>
        /// This setter and the similar ones below raise PropertyChanged even when the value is
        /// unchanged.
        /// </summary>
        public override double ReceivePercentage
        {
            get { return _receivePercentage; }
            set
            {
                if (_receivePercentage != value)
                {
                    _receivePercentage = value;
                }
                NotifyPropertyChanged("ReceivePercentage");
            }
        }

        public override double SendPercentage
        {
            get { return _sendPercentage; }
            set
            {
                if (_sendPercentage != value)
                {
                    _sendPercentage = value;
                }
                NotifyPropertyChanged("SendPercentage");
            }
        }

        public override bool IsLD
        {
            get { return _isLD; }
            set
            {
                if (_isLD != value)
                {
                    _isLD = value;
                }
                NotifyPropertyChanged("IsLD");
            }
        }

        public string PreviousIMEI
        {
            get { return _previousIMEI; }
        }

        public bool IsBootLoaderMode
        {
            get
            {
                return _isBootLoaderMode;
            }
            set
            {
                if (_isBootLoaderMode != value)
                {
                    _isBootLoaderMode = value;
                }
                NotifyPropertyChanged("IsBootLoaderMode");
            }
        }

        public string LanguageFilePath { get { return _languageFilePath; } }
        public string FWFilePath { get { return _fwFilePath; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// The command is dropped silently unless the mode is Command, that is, while a file is
        /// being sent or received. With echoCommand set, "command&gt;" and a newline are added to
        /// Response before the base class sends the command.
        /// </summary>
        public override void SendCommand(string command, bool echoCommand, bool echoResponse)
        {
            if (_mode != Mode.Command)
            {
                return;
            }

            _echoResponse = echoResponse;

            if (echoCommand)
            {
                Response = Response + string.Format("{0}>{1}", command, Environment.NewLine);
            }

            base.SendCommand(command, echoCommand, echoResponse);

        }

        /// <summary>
        /// Builds the whole packet queue before sending the command. The device's waiting prompt
        /// then switches to send mode, and its first 'C' releases the header packet. Unlike
        /// AutoUploadFile, this leaves the file-kind flags and the timeout as they were.
        /// </summary>
        public void UploadFile(string filePath, string command)
        {
            _sendQueue = CreateSendQueue(filePath, out _sendFileSize, out _sendPacketCount);
            SendCommand(command, true, true);
        }

        public void AutoUploadFile(string filePath)
        {
            // The extension is upper-cased, so "a.bin" and "A.BIN" both map to the firmware
            // command; a path with no extension gives an empty string and is rejected with
            // ArgumentException.
            var fileExtension = Path.GetExtension(filePath).ToUpperInvariant();
            string command;

            if (_uploadCommands.TryGetValue(fileExtension, out command) == false)
            {
                throw new ArgumentException(@"Unsupported File Type!", "filePath");
            }

            //if we reached here, the file is OK!
            _sendQueue = CreateSendQueue(filePath, out _sendFileSize, out _sendPacketCount);
            // A numbered language file such as ".LF2" uses the language command but leaves _isLF
            // false, so no LanguageFileUploaded event follows it.
            _isBIN = fileExtension == ".BIN" || fileExtension == ".FW";
            _isLF = fileExtension == ".LF";
            _languageFilePath = _isLF ? filePath : "";
            _fwFilePath = _isBIN ? filePath : "";

            // The old timer is stopped and its handler removed before it is replaced, so its
            // Elapsed cannot reset this new upload.
            if (_timeout != null)
            {
                _timeout.Stop();
                _timeout.Elapsed -= TimeoutUploadCallback;
            }

            // .CF, .CLD and numbered .LF files get no new timer here, so _timeout keeps the
            // stopped, unhooked timer from above when one existed.
            switch (fileExtension.ToUpperInvariant())
            {
                case ".BIN":
                case ".FW":
                    _timeout = new Timer(MAX_UPLOAD_FW_TIMEOUT);
                    _timeout.Elapsed += TimeoutUploadCallback;
                    break;

                case ".LDB":
                    _timeout = new Timer(MAX_UPLOAD_LDB_TIMEOUT);
                    _timeout.Elapsed += TimeoutUploadCallback;
                    break;
                case ".LF":
                    _timeout = new Timer(MAX_UPLOAD_LF_TIMEOUT);
                    _timeout.Elapsed += TimeoutUploadCallback;
                    break;

            }

            SendPercentage = 0.0001;

            // The command is also broadcast as console text ending in ">". This is separate from
            // the echo that SendCommand adds to Response.
            string message = command + ">" + Environment.NewLine;
            var eventArgs = new PortDataArrivedEventArgs(message);
            NotifyPortDataArrived(this, eventArgs);

            SendCommand(command, true, true);
        }

        /// <summary>
        /// Acts only in send mode, when the device is already waiting for a file. It sets the
        /// file-kind flags and replaces the packet queue without sending a command, so the next 'C'
        /// starts this file.
        /// </summary>
        public override void UploadFile(string filePath)
        {
            if (_mode == Mode.Send)
            {
                var fileExtension = Path.GetExtension(filePath).ToUpperInvariant();
                _isBIN = (fileExtension == ".BIN") || (fileExtension == ".FW");
                _isLF = (fileExtension == ".LF");
                _languageFilePath = _isLF ? filePath : "";
                _fwFilePath = _isBIN ? filePath : "";
                _sendQueue = CreateSendQueue(filePath, out _sendFileSize, out _sendPacketCount);
            }
        }

        /// <summary>
        /// Starts an automated download of the default log list unless one is already running. The
        /// first status command is sent here, and ProcessPrompt sends each later one a second after
        /// the device answers. Once the last one has gone out, PreDownloadCommandsCallback starts
        /// the log commands.
        /// </summary>
        public override void GetLogs(string folderPath)
        {
            if (!_isDownloading)
            {
                _isDownloadAutomated = true;
                _downloadFolder = folderPath;
                _logQueue = new Queue<string>(_logCommands);
                _isDownloading = true;

                // Taken once per batch, so every file of the batch gets the same suffix.
                _downloadSuffix = DateTime.Now.ToString("yyyy-MM-dd_H-mm-ss");

                _preDownloadLogsCommandQueue = new Queue<string>();
                foreach (var preDownloadLogCommand in _preDownloadLogsCommands)
                {
                    _preDownloadLogsCommandQueue.Enqueue(preDownloadLogCommand);
                }

                string command = _preDownloadLogsCommandQueue.Dequeue();
                string message = command + ">" + Environment.NewLine;
                var eventArgs = new PortDataArrivedEventArgs(message);
                NotifyPortDataArrived(this, eventArgs);
                SendCommand(command, true, true);

                // Five-second download timeout; when it elapses, TimeoutDownloadCallback discards
                // the remaining log commands.
                _timeout = new Timer(5000);
                _timeout.Elapsed += TimeoutDownloadCallback;
            }
        }

        /// <summary>
        /// Same flow as GetLogs(folderPath), but with the caller's log commands. The array is
        /// copied into a new queue, and an empty array ends the batch as soon as the status
        /// commands are done.
        /// </summary>
        public override void GetLogs(string folderPath, string[] logCommands)
        {
            if (!_isDownloading)
            {
                _isDownloadAutomated = true;
                _downloadFolder = folderPath;
                _logQueue = new Queue<string>(logCommands);
                _isDownloading = true;

                _downloadSuffix = DateTime.Now.ToString("yyyy-MM-dd_H-mm-ss");

                _preDownloadLogsCommandQueue = new Queue<string>();
                foreach (var preDownloadLogCommand in _preDownloadLogsCommands)
                {
                    _preDownloadLogsCommandQueue.Enqueue(preDownloadLogCommand);
                }

                string command = _preDownloadLogsCommandQueue.Dequeue();
                string message = command + ">" + Environment.NewLine;
                var eventArgs = new PortDataArrivedEventArgs(message);
                NotifyPortDataArrived(this, eventArgs);
                SendCommand(command, true, true);

                _timeout = new Timer(5000);
                _timeout.Elapsed += TimeoutDownloadCallback;
            }
        }

        /// <summary>
        /// Skips the status commands. LogCallBack sends the first log command one second later on a
        /// thread-pool thread, and each later one follows a success prompt.
        /// </summary>
        public void GetLogsNoPreDownload(string folderPath, string[] logCommands)
        {
            if (!_isDownloading)
            {
                _isDownloadAutomated = true;
                _downloadFolder = folderPath;
                _logQueue = new Queue<string>(logCommands);
                _isDownloading = true;

                _downloadSuffix = DateTime.Now.ToString("yyyy-MM-dd_H-mm-ss");

                _sleepAction.BeginInvoke(1000, LogCallBack, null);

                _timeout = new Timer(5000);
                _timeout.Elapsed += TimeoutDownloadCallback;
            }
        }

        /// <summary>
        /// For a manual download: once the receive prompt has switched the mode, this records the
        /// folder and sends 'C' through StartReceive to start the transfer.
        /// </summary>
        public void GetLog(string folderPath)
        {
            if (_mode == Mode.Receive)
            {
                _isDownloading = true;
                StartReceive(folderPath);
            }
        }

        public void GetLog(string folderPath, string command)
        {
            _downloadFolder = folderPath;
            _mode = Mode.Receive;
            SendCommand(command, true, true);
        }

        /// <summary>
        /// Reads a configuration file into a queue of commands, one per line, and starts sending
        /// them after 100 ms. A line containing "//" anywhere is skipped whole, so "SETTINGS,1 //
        /// note" is dropped, and blank lines are skipped too. Kept lines go into the queue
        /// untrimmed.
        /// </summary>
        public override void LoadConfiguration(string filePath)
        {
            //Skip comments
            string commentsPattern = @"//";
            _configQueue = new Queue<string>();
            string readText;
            using (TextReader tr = new StreamReader(filePath))
            {
                while ((readText = tr.ReadLine()) != null)
                {
                    Match m = Regex.Match(readText.Trim(), commentsPattern);
                    if (!m.Success && !string.IsNullOrWhiteSpace(readText.Trim()))
                    {
                        _configQueue.Enqueue(readText);
                    }

                }

            }
            // Each non-blank device reply then sends the next line through ProcessPrompt; the
            // timeout handler empties the queue.
            _timeout = new Timer(MAX_UPLOAD_CF_TIMEOUT);
            _timeout.Elapsed += TimeoutUploadCallback;
            _sleepAction.BeginInvoke(100, ConfigurationCallback, null);
            IsBusy = true;
        }

        public override void LoadResponse(String response)
        {
            base.LoadResponse(response);
        }

        #endregion

        #region Event Callbacks

        protected override void PortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // An IndexOutOfRangeException from the read is reported through
                // PortDataReceiveError with null args instead of being thrown.
                _readSize = Port.BytesToRead;
                // The buffer grows to take more than it holds.
                if (_readSize > _readBuffer.Length) _readBuffer = new byte[_readSize];
                _bytesRead = Port.Read(_readBuffer, 0, _readSize);
            }
            catch (IndexOutOfRangeException)
            {

                if (PortDataReceiveError != null)
                {
                    PortDataReceiveError(this, null);
                }

            }

            var buffer = new byte[_bytesRead];
            var buffCount = _bytesRead;
            var j = 0;
            for (int i = 0; i < _bytesRead; i++)
            {
                if (_readBuffer[i] != 0) buffer[j++] = _readBuffer[i];
                else buffCount--;
            }
            // Every read is broadcast as text first, packet bytes included, before the mode
            // decides how to parse it.
            var eventArgs = new PortDataArrivedEventArgs(_encoding.GetString(_readBuffer, 0, _bytesRead));
            NotifyPortDataArrived(this, eventArgs);

            switch (_mode)
            {
                case Mode.Receive: // receiving packet from device to host

                    var output = _encoding.GetString(_readBuffer, 0, _bytesRead);
                    // The upload-failed text leaves receive mode only when no download folder is
                    // set, because otherwise the result of ReceivePacket replaces the mode.
                    if (_rgxTransferFailed.Match(output).Success)
                        _mode = Mode.Command;
                    // Until a download folder has been set, receive-mode data is not parsed as
                    // packets.
                    if (!String.IsNullOrEmpty(_downloadFolder))
                    {
                        _mode = ReceivePacket(_readBuffer, _bytesRead);
                    }
                    break;

                // During an upload, the device's data is its 'C', ACK or NAK replies.
                case Mode.Send: // sending packet from host to device
                    _mode = SendPacket(_readBuffer, _bytesRead);
                    break;

                // The text goes to CommandResponse and is then checked for prompts, which choose
                // the next mode.
                case Mode.Command:
                    CommandResponse(_readBuffer, _bytesRead, _echoResponse);
                    _mode = ProcessPrompt(_readBuffer, _bytesRead);
                    break;

            }
        }

        /// <summary>
        /// Switches the port to ASCII and writes 'C', which asks the device to start sending CRC-16
        /// packets.
        /// </summary>
        void StartReceive(string path)
        {
            _downloadFolder = path;

            Port.Encoding = Encoding.ASCII;
            Port.Write(_c16, 0, _c16.Length);
        }

        /// <summary>
        /// Matches the text of one read against the device prompts in a fixed order, where only the
        /// first match acts, and returns the next mode. The version check comes before them all. If
        /// no prompt matches, any non-blank reply advances a pending configuration queue, or else a
        /// pending pre-download queue.
        /// </summary>
        Mode ProcessPrompt(byte[] buffer, int count)
        {
            var nextMode = Mode.Command;
            // IMEIArrived fires only for a non-empty IMEI that differs from the last one, and it
            // is checked before any prompt below.
            _versionMatch = _versionRegex.Match(_encoding.GetString(buffer, 0, count));
            var response = _encoding.GetString(buffer, 0, count);
            if (_versionMatch.Success && !string.IsNullOrEmpty(_versionMatch.Groups["IMEI"].Value)
                && !_previousIMEI.Equals(_versionMatch.Groups["IMEI"].Value))
            {
                _previousIMEI = _versionMatch.Groups["IMEI"].Value;
                if (IMEIArrived != null)
                    IMEIArrived(this, null);
            }

            // Automated downloads answer the prompt with 'C' at once; a manual download waits for
            // GetLog(folderPath) to send it. ASCII encoding is set before any packet bytes arrive.
            if (_rgxReceivePrompt.Match(response).Success)
            {
                IsBusy = true;
                nextMode = Mode.Receive;

                Port.Encoding = Encoding.ASCII;
                if (_isDownloadAutomated)
                {
                    Port.Write(_c16, 0, _c16.Length);
                }
                if (ReceiveFile != null)
                {
                    ReceiveFile(this, null);
                }
            }

                //sendfile
            else if (_rgxSendPrompt.Match(response).Success)
            {
                // Mode.Send is returned directly here, so the bootloader device check at the end
                // does not run for this read.
                IsBusy = true;
                if (SendFile != null)
                {
                    SendFile(this, null);
                }
                return Mode.Send;

            }
            else if ((_rgxSuccessPrompt.Match(response).Success) ||
                     (_rgxNoGPRSLogFile.Match(response).Success) || (_rgxInvalidCommandGPRSLog.Match(response).Success))
            {
                // After a firmware upload outside the bootloader, the upgrade command follows
                // after 500 ms and FWFileUploaded with the file path after 2000 ms. _isBIN is
                // cleared first so the next success prompt does not repeat this.
                if (_isBIN && !_isBootLoaderMode)
                {
                    _isBIN = false;
                    _sleepAction.BeginInvoke(500, UpgradeCallback, null);
                    _sleepAction.BeginInvoke(2000, DeleteTempFWCallback, _fwFilePath);

                }
                else if (_isLF)
                {
                    _isLF = false;

                    // LanguageFileUploaded is raised 500 ms later, with the uploaded path carried
                    // as the async state.
                    _sleepAction.BeginInvoke(500, DeleteTempLanguageCallback, _languageFilePath);
                }
                else if (_isDownloading)
                {
                    // A manual download ends at its first success; an automated one sends its next
                    // log command 500 ms later.
                    if (!_isDownloadAutomated)
                    {
                        _isDownloading = false;
                    }
                    else
                    {
                        _sleepAction.BeginInvoke(500, LogCallBack, null);
                    }
                }
                nextMode = Mode.Command;
            }
            else if (_rgxMaxLanguageReached.Match(response).Success)
            {

                // Raises MaxLanguageReached, then SendFileSucess for non-firmware uploads, and
                // stays in command mode.
                if (MaxLanguageReached != null)
                {
                    MaxLanguageReached(this, null);
                }

                if ((SendFileSucess != null) && (!_isBIN))
                {
                    SendFileSucess(this, null);
                }

            }
            else if (_rgxBootloaderVersion.Match(response).Success)
            {
                // Turns off response echo and flags bootloader mode, which later stops a firmware
                // success from sending the upgrade command.
                _isBootLoaderMode = true;
                _echoResponse = false;
                if (BootLoaderCallback != null)
                {
                    BootLoaderCallback(this, null);
                }
            }
            else if (_configQueue != null)
            {
                if (!string.IsNullOrWhiteSpace(response))
                {
                    _sleepAction.BeginInvoke(100, ConfigurationCallback, null);
                }
            }
            else if (_preDownloadLogsCommandQueue != null)
            {
                // Reached only when no configuration load is running; each non-blank reply sends
                // the next status command a second later.
                if (!string.IsNullOrWhiteSpace(response))
                {
                    _sleepAction.BeginInvoke(1000, PreDownloadCommandsCallback, null);
                }
            }

            doCheckDeviceTypeFromBootLoaderResponse(response);
            return nextMode;
        }

        /// <summary>
        /// Runs on each command-mode read that reaches the end of ProcessPrompt while bootloader
        /// mode is set, so DeviceTypeDetected can fire on several reads. The T23 pattern is tried
        /// first and the premium pattern only if it fails.
        /// </summary>
        private void doCheckDeviceTypeFromBootLoaderResponse(string response)
        {
            if (_isBootLoaderMode)
            {
                if (_rgxBootloaderT23Version.Match(response).Success)
                {
                    _deviceType = DeviceType.T23;
                    if (DeviceTypeDetected != null)
                    {
                        DeviceTypeDetected(this, new DeviceTypeDetectedEventArgs(_deviceType));
                    }
                }
                else if (_rgxBootloaderPremiumVersion.Match(response).Success)
                {
                    _deviceType = DeviceType.T23Premium;
                    if (DeviceTypeDetected != null)
                    {
                        DeviceTypeDetected(this, new DeviceTypeDetectedEventArgs(_deviceType));
                    }
                }
            }
        }

        /// <summary>
        /// Abandons an automated download: the remaining log commands are discarded, progress is
        /// zeroed and response echo is turned back on.
        /// </summary>
        void TimeoutDownloadCallback(object source, System.Timers.ElapsedEventArgs e)
        {
            _timeout.Stop();
            _isDownloading = false;
            IsBusy = false;
            while (_logQueue.Count > 0)
                _logQueue.Dequeue();

            _receiveSize = 0;
            _receiveProcessedSize = 0;


            _echoResponse = true;
            ReceivePercentage = 0;
        }

        /// <summary>
        /// Abandons an upload or configuration load. It drops the packet queue and last packet and
        /// resets the start flag and progress. It also empties any configuration queue, so the next
        /// reply finishes the load instead of sending another line.
        /// </summary>
        void TimeoutUploadCallback(object source, System.Timers.ElapsedEventArgs e)
        {
            _timeout.Stop();
            _sendQueue = null;
            _sendPacket = null;
            _sendStarted = false;
            IsBusy = false;
            _echoResponse = true;

            _sendFileSize = 0;
            _sendProcessedSize = 0;

            SendPercentage = 0;

            if (_configQueue != null)
            {
                while (_configQueue.Count > 0)
                    _configQueue.Dequeue();

            }
        }

        /// <summary>
        /// Sends the next queued log command. When the queue is empty, it ends the automated
        /// download, clears busy and unhooks and disposes the timer. It runs 500 ms after a success
        /// prompt, or one second after the last status command or a GetLogsNoPreDownload call.
        /// </summary>
        void LogCallBack(IAsyncResult result)
        {
            if (_logQueue != null)
            {
                if (_logQueue.Count > 0)
                {
                    var command = _logQueue.Dequeue();
                    var message = command + ">" + Environment.NewLine;
                    var eventArgs = new PortDataArrivedEventArgs(message);
                    NotifyPortDataArrived(this, eventArgs);
                    SendCommand(command, true, true);
                }
                else
                {
                    _timeout.Stop();
                    _isDownloading = false;
                    _isDownloadAutomated = false;
                    IsBusy = false;
                    _timeout.Elapsed -= TimeoutDownloadCallback;
                    _timeout.Dispose();
                }

            }
        }

        void UpgradeCallback(IAsyncResult result)
        {
            // Sent after a firmware upload, outside bootloader mode; the connection stays marked
            // busy.
            SendCommand("FW, upgrade", true, true);
            IsBusy = true;
        }

        void DeleteTempLanguageCallback(IAsyncResult result)
        {
            // Raises LanguageFileUploaded with the path that ProcessPrompt passed as the async
            // state; no file is touched here.
            var eventArgs = new LanguageFileUploadedEventArgs { Path = (string)result.AsyncState };
            if (LanguageFileUploaded != null)
                LanguageFileUploaded(this, eventArgs);
        }

        void DeleteTempFWCallback(IAsyncResult result)
        {
            // Raises FWFileUploaded with the firmware path passed as the async state; no file is
            // touched here.
            var eventArgs = new LanguageFileUploadedEventArgs { Path = (string)result.AsyncState };
            if (FWFileUploaded != null)
                FWFileUploaded(this, eventArgs);
        }

        /// <summary>
        /// Sends the next configuration line. When none remain, it turns echo back on, clears busy
        /// and nulls the queue so ProcessPrompt stops driving it, then raises SendFileSucess unless
        /// a firmware upload is flagged. An IOException clears busy but leaves the remaining lines
        /// queued.
        /// </summary>
        void ConfigurationCallback(IAsyncResult result)
        {
            try
            {
                if (_configQueue != null)
                {
                    if (_configQueue.Count > 0)
                    {
                        var command = _configQueue.Dequeue();
                        string message = command + ">" + Environment.NewLine;
                        var eventArgs = new PortDataArrivedEventArgs(message);
                        NotifyPortDataArrived(this, eventArgs);
                        SendCommand(command, true, true);
                        IsBusy = true;

                    }
                    else
                    {
                        _echoResponse = true;
                        IsBusy = false;
                        _configQueue = null;
                        if (SendFileSucess != null && !_isBIN)
                        {
                            SendFileSucess(this, null);
                        }
                    }
                }
            }
            catch (IOException)
            {
                _echoResponse = true;
                IsBusy = false;
            }
        }

        /// <summary>
        /// to handle the pre download commands like "version", "status", "systemstatus" etc.
        /// </summary>
        /// <param name="result"></param>
        void PreDownloadCommandsCallback(IAsyncResult result)
        {
            // The queue is nulled as soon as it empties, so this Dequeue never meets an empty
            // queue. Nulling it also stops ProcessPrompt from calling back here, and the first log
            // command follows a second later.
            if (_preDownloadLogsCommandQueue != null)
            {
                string command = _preDownloadLogsCommandQueue.Dequeue();
                string message = command + ">" + Environment.NewLine;
                var eventArgs = new PortDataArrivedEventArgs(message);
                NotifyPortDataArrived(this, eventArgs);
                SendCommand(command, true, true);
                if (_preDownloadLogsCommandQueue.Count == 0)
                {
                    _preDownloadLogsCommandQueue = null;
                    _sleepAction.BeginInvoke(1000, LogCallBack, null);
                }
            }
        }

        #endregion

        #region Receiving

        /// <summary>
        /// Scans the read for the first packet start byte or EOT and acts only on that byte;
        /// earlier bytes are skipped and the rest of the read is ignored.
        /// </summary>
        Mode ReceivePacket(byte[] buffer, int count)
        {
            var nextMode = Mode.Receive;
            for (var i = 0; i < count; i++)
            {
                if ((buffer[i] == STX) || (buffer[i] == SOH))
                {
                    nextMode = ProcessPacket(buffer, i);
                    break;
                }
                if (buffer[i] == EOT)
                {
                    // On EOT the in-memory file is written to the path built from its header. The
                    // sequence number then returns to 0 so the next header of the batch is
                    // accepted. The mode stays Receive until the empty header ends the batch.
                    WriteMemoryStreamToFile(_receiveStream, _filePath);

                    _receiveStream.Flush();
                    _receiveStream.Close();
                    _receiveStream.Dispose();
                    _receiveStream = null;
                    _sequenceNumber = 0;
                    _errors = 0;
                    _receiveProcessedSize = 0;

                    Port.Write(_ack, 0, _ack.Length);
                    // Restores the port encoding that was switched to ASCII when the receive
                    // began.
                    Port.Encoding = _encoding;
                    IsBusy = false;

                    break;
                }
            }
            return nextMode;
        }

        /// <summary>
        /// Add received packet to the receive stream
        /// </summary>
        /// <param name="buffer">packet buffer</param>
        /// <param name="offset">offset in the buffer for the beginning of the received packet</param>
        /// <returns></returns>
        Mode ProcessPacket(byte[] buffer, int offset)
        {
            // A packet is accepted only if its number equals the expected one, the next byte is
            // that number's one's complement, and the CRC matches. These checks read a whole
            // packet's length from offset, however many bytes this read delivered.
            var nextMode = Mode.Receive;

            /*
             * Check if:
             * 1. sequence number match
             * 2. packet crc match
             */
            if (buffer[offset + 1] == _sequenceNumber && buffer[offset + 2] == (byte)~_sequenceNumber && CRCOK(buffer, offset))
            {
                // if header packet
                if (_receiveStream == null)
                {
                    // extract file name and size from payload
                    string fileName;
                    // While no stream is open, the packet is a header carrying the name and size.
                    // Its sequence number is 0, because the number is reset at the start of each
                    // file.
                    int fileSize;
                    GetFileDetails(buffer, offset, out fileName, out fileSize);

                    // cancel reception if file name is empty
                    _receiveSize = fileSize;

                    // An empty name is the header that ends the batch, since it always comes with
                    // size 0. It is acknowledged, progress is cleared, command mode resumes and
                    // ReceiveFileSucess is raised.
                    if (String.IsNullOrEmpty(fileName) && fileSize == 0)
                    {
                        IsBusy = false;
                        Port.Write(_ack, 0, _ack.Length);
                        _receiveSize = 0;
                        _receiveProcessedSize = 0;
                        ReceivePercentage = 0;
                        nextMode = Mode.Command;
                        if (ReceiveFileSucess != null) ReceiveFileSucess(this, null);
                    }
                    else
                    {
                        //file name for Backward compatibility (like RMS-PGPS)
                        if (fileName.StartsWith("GPSLog"))
                            fileName = fileName.Replace(".txt", ".nmea");

                        // The path is the folder, a backslash and the base name, then "_" and the
                        // IMEI when known, then "_" and the batch suffix when set, then the
                        // extension. With both set, GPSLog.txt becomes
                        // <folder>\GPSLog_<IMEI>_<suffix>.nmea.
                        var fileWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                        var ext = Path.GetExtension(fileName);
                        if (!String.IsNullOrEmpty(IMEI))
                        {
                            fileWithoutExt = fileWithoutExt + "_" + IMEI;
                        }

                        if (!String.IsNullOrEmpty(_downloadSuffix))
                        {
                            _filePath = _downloadFolder + @"\" + fileWithoutExt + "_" + _downloadSuffix + ext;
                        }
                        else
                        {
                            _filePath = _downloadFolder + @"\" + fileWithoutExt + ext;
                        }

                        // The stream is presized to the announced file size; sequence number 1 is
                        // then expected for the first data packet.
                        _receiveStream = new MemoryStream(fileSize);
                        _sequenceNumber++;
                        Port.Write(_ack, 0, _ack.Length);

                    }
                }
                else
                {
                    // The count excludes trailing zero padding, so a final 1024-byte packet
                    // holding 276 file bytes adds 276. For a 2048-byte file, one full data packet
                    // puts ReceivePercentage at 50.
                    int wsize = GetWriteSize(buffer, offset);
                    _receiveProcessedSize += wsize;
                    ReceivePercentage = (100.0) * (_receiveProcessedSize / _receiveSize);

                    if (BroadcastReceiveFileProgress != null)
                    {
                        BroadcastReceiveFileProgress(this, null);
                    }
                    // The payload starts three bytes after the packet's start byte.
                    _receiveStream.Write(_readBuffer, SIZE_HEADER + offset, wsize);
                    Port.Write(_ack, 0, _ack.Length);
                    // Wraps from 255 to 0, matching the numbering used by CreateSendQueue.
                    _sequenceNumber = (_sequenceNumber == 255) ? (byte)0 : ++_sequenceNumber;
                }

            }
            else
            {
                /*
                 * Send NAK for:  
                 * 1. sequence number mismatch
                 * 2. CRC failed
                 */
                if (++_errors < MAX_ERRORS)
                {
                    // The NAK asks the device to resend; the 20th rejection cancels instead.
                    Port.Write(_nak, 0, _nak.Length);
                }
                else
                {
                    /*
                     * Max error reached, cancel reception
                     */
                    if (_receiveStream != null)
                    {
                        // On cancel, the partial file is discarded without being written, the
                        // counters reset and command mode resumes.
                        _receiveStream.Dispose();
                        _receiveStream = null;
                    }
                    _sequenceNumber = 0;
                    _errors = 0;

                    nextMode = Mode.Command;

                    IsBusy = false;
                    _receiveSize = 0;
                    _receiveProcessedSize = 0;
                }
            }

            return nextMode;
        }

        /// <summary>
        /// Recomputes the CRC over the payload size that the start byte announces, 128 for SOH or
        /// 1024 for STX, and compares it with the two bytes after the payload, high byte first. Any
        /// other start byte fails.
        /// </summary>
        static bool CRCOK(byte[] buffer, int offset)
        {
            var crc = 0;
            switch (buffer[offset])
            {
                case SOH:
                    crc = GetCRC16(buffer, SIZE_HEADER + offset, SIZE_DATA_SOH);
                    return ((crc >> 8) == buffer[CRC_HI_SOH + offset])
                        && ((crc & 0xff) == buffer[CRC_LO_SOH + offset]);

                case STX:
                    crc = GetCRC16(buffer, SIZE_HEADER + offset, SIZE_DATA_STX);
                    return ((crc >> 8) == buffer[CRC_HI_STX + offset])
                        && ((crc & 0xff) == buffer[CRC_LO_STX + offset]);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Counts payload bytes up to the last nonzero one. size first points at the last payload
        /// byte, offset + 1026 for STX or offset + 130 for SOH, and steps back over zero padding.
        /// For an STX packet at offset 0 holding 276 bytes, the last nonzero index is 278, and 278
        /// - 2 gives 276.
        /// </summary>
        static int GetWriteSize(byte[] data, int offset)
        {
            var size = data[offset] == STX ? SIZE_PKT_STX + offset - SIZE_HEADER : SIZE_PKT_SOH + offset - SIZE_HEADER;
            while (data[size] == 0)
            {
                size--;
            }
            // The count is of the payload alone, so the packet's offset in the buffer comes off too.
            size -= SIZE_CRC + offset;

            return size;
        }

        /// <summary>
        /// Counts bytes from offset up to the first zero byte or up to length, which is an absolute
        /// end index in the buffer rather than a count.
        /// </summary>
        static int GetStringLength(byte[] buffer, int offset, int length)
        {
            var size = 0;
            for (var i = offset; i < length && buffer[i] != 0; i++)
            {
                size++;
            }
            return size;
        }

        /// <summary>
        /// Extract file name and size from payload
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="fileName"></param>
        /// <param name="fileSize"></param>
        static void GetFileDetails(byte[] buffer, int offset, out string fileName, out int fileSize)
        {
            // The header payload holds the name, a zero byte, then the size as ASCII digits up to
            // the next zero. For "log.txt", 0, "1300", the name is 7 bytes, the digits start at
            // payload index 8 and fileSize is 1300. An empty name leaves fileName null and
            // fileSize 0. A size field that is not a plain integer makes Int32.Parse throw.
            fileName = null;
            fileSize = 0;
            var payloadOffset = SIZE_HEADER + offset;
            var payloadSize = buffer[offset] == STX ? SIZE_DATA_STX + payloadOffset : SIZE_DATA_SOH + payloadOffset;
            var nameSize = GetStringLength(buffer, payloadOffset, payloadSize);

            if (nameSize > 0)
            {
                var fileNameBytes = new byte[nameSize];
                var fileSizeStringSize = GetStringLength(buffer, payloadOffset + nameSize + 1, payloadSize);

                if (fileSizeStringSize > 0)
                {
                    var fileSizeStringBytes = new byte[fileSizeStringSize];
                    Buffer.BlockCopy(buffer, payloadOffset + nameSize + 1, fileSizeStringBytes, 0, fileSizeStringSize);
                    fileSize = Int32.Parse(Encoding.ASCII.GetString(fileSizeStringBytes), CultureInfo.InvariantCulture);
                }

                Buffer.BlockCopy(buffer, payloadOffset, fileNameBytes, 0, nameSize);
                fileName = Encoding.ASCII.GetString(fileNameBytes);

            }
        }

        /// <summary>
        /// Rewinds the stream and copies it in 4096-byte chunks; File.Create replaces any existing
        /// file with the same path.
        /// </summary>
        static void WriteMemoryStreamToFile(MemoryStream ms, string filePath)
        {
            using (var fileStream = File.Create(filePath, BUFF_SIZE))
            {
                var bytes = new byte[BUFF_SIZE];
                var count = 0;
                ms.Seek(0, SeekOrigin.Begin);
                while ((count = ms.Read(bytes, 0, BUFF_SIZE)) > 0)
                {
                    fileStream.Write(bytes, 0, count);
                }
            }
        }

        #endregion

        #region Sending

        /// <summary>
        /// Answers the device's replies during an upload from the prebuilt queue. The first 'C'
        /// sends the header, each ACK sends the next queued item, and each NAK resends the last
        /// one; only the first recognised byte in a read is acted on. A 1300-byte file queues five
        /// items: 'C' sends the header, and four ACKs send two data packets, the EOT and the
        /// closing packet. The next read then finds the queue empty and finishes.
        /// </summary>
        Mode SendPacket(byte[] buffer, int count)
        {

            var nextMode = Mode.Send;
            // With no queue prepared, replies are ignored and the mode stays Send.
            if (_sendQueue != null)
            {
                if (_sendQueue.Count > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        if (!_sendStarted && (buffer[i] == C16))
                        {
                            _sendPacket = _sendQueue.Dequeue();
                            Port.Write(_sendPacket, 0, _sendPacket.Length);
                            _sendStarted = true;
                            _sendProcessedSize = 0;
                            break;
                        }
                        if (buffer[i] == ACK)
                        {
                            _sendPacket = _sendQueue.Dequeue();
                            // Progress adds the full length of the packet about to go out, header
                            // and CRC included. For the 1300-byte file, the first ACK adds 1029,
                            // giving about 79.2%.
                            _sendProcessedSize = _sendProcessedSize + _sendPacket.Length;
                            SendPercentage = (100.0) * (_sendProcessedSize / _sendFileSize);
                            if (BroadcastSendFileProgress != null)
                            {
                                BroadcastSendFileProgress(this, null);
                            }
                            // The first ACK replaces the per-type timeout with the 3-second packet
                            // interval.
                            if (_timeout != null && _timeout.Interval != MAX_UPLOAD_PACKET_INTERVAL_TIMEOUT)
                            {
                                _timeout.Interval = MAX_UPLOAD_PACKET_INTERVAL_TIMEOUT;
                            }
                            Port.Write(_sendPacket, 0, _sendPacket.Length);
                            break;
                        }
                        if (buffer[i] == NAK)
                        {
                            if (++_errors < MAX_ERRORS)
                            {
                                Port.Write(_sendPacket, 0, _sendPacket.Length);
                                break;
                            }
                            // On the 20th NAK, two CAN bytes abort the transfer and the queue is
                            // dropped.
                            Port.Write(_can, 0, _can.Length);
                            Port.Write(_can, 0, _can.Length);
                            _sendQueue.Clear();
                            _sendQueue = null;
                            _sendPacket = null;
                            _errors = 0;
                            nextMode = Mode.Command;
                            IsBusy = false;
                            break;
                        }
                    }
                }
                else
                {
                    // The queue is drained: state is reset, SendFileSucess is raised for
                    // non-firmware files, and the upload timer is unhooked and disposed.
                    _sendQueue = null;
                    _sendPacket = null;
                    _sendStarted = false;
                    nextMode = Mode.Command;
                    IsBusy = false;
                    _sendProcessedSize = 0;

                    SendPercentage = 0;

                    if ((SendFileSucess != null) && (!_isBIN))
                    {
                        SendFileSucess(this, null);
                    }
                    if (_timeout != null)
                    {
                        _timeout.Stop();
                        _timeout.Elapsed -= TimeoutUploadCallback;
                        _timeout.Dispose();
                    }
                }
            }
            return nextMode;
        }

        /// <summary>
        /// Reads the whole file and prebuilds every packet: a header numbered 0, data packets
        /// numbered from 1 and wrapping after 255, an EOT byte, and a closing packet numbered 0
        /// with an all-zero payload. An empty file yields only the header, EOT and closing packet,
        /// with packets at 0.
        /// </summary>
        Queue<byte[]> CreateSendQueue(string filePath, out int fileSize, out int packets)
        {
            Queue<byte[]> packetQueue = new Queue<byte[]>(3);
            var file = File.ReadAllBytes(filePath);
            var fileSizeLeft = file.Length;
            var fileOffset = 0;
            var payloadSize = 0;
            var payloadLength = 0;
            var sequenceNumber = (byte)0;

            fileSize = file.Length;
            packets = 0;

            packetQueue.Enqueue(CreatePacket(sequenceNumber++, CreateFileDetailsPayload(Path.GetFileName(filePath), fileSize)));

            while (fileSizeLeft > 0)
            {
                // More than 128 bytes left selects a 1024-byte payload, otherwise a 128-byte one.
                // A 1300-byte file puts 1024 bytes in packet 1 and 276 bytes, zero padded to 1024,
                // in packet 2; a 100-byte tail would be padded to 128.
                payloadSize = fileSizeLeft > SIZE_DATA_SOH ? SIZE_DATA_STX : SIZE_DATA_SOH;
                payloadLength = fileSizeLeft >= payloadSize ? payloadSize : fileSizeLeft;

                var payload = new byte[payloadSize];
                Buffer.BlockCopy(file, fileOffset, payload, 0, payloadLength);

                packetQueue.Enqueue(CreatePacket(sequenceNumber, payload));
                packets++;

                fileOffset += payloadLength;
                fileSizeLeft -= payloadLength;
                sequenceNumber = (sequenceNumber == 255) ? (byte)0 : ++sequenceNumber;
            }

            packetQueue.Enqueue(_eot);
            packetQueue.Enqueue(CreatePacket(0, new byte[SIZE_PKT_SOH]));
            return packetQueue;
        }

        /// <summary>
        /// Builds the header payload as the name, a zero byte, then the size in invariant-culture
        /// digits. If the name plus digits exceed 128 bytes, a 1024-byte payload is used. For
        /// "log.txt" and 1300, the 7 name bytes and 4 digits go in a 128-byte payload with the
        /// digits at index 8.
        /// </summary>
        static byte[] CreateFileDetailsPayload(string fileName, int fileSize)
        {
            var fileNameBytes = Encoding.ASCII.GetBytes(fileName);
            var fileSizeBytes = Encoding.ASCII.GetBytes(fileSize.ToString(CultureInfo.InvariantCulture));

            /*
             * Null chars are not required to be included in the byte array 
             * because buffers are initialized to zero
             */
            var payloadSize = fileNameBytes.Length + fileSizeBytes.Length;
            payloadSize = payloadSize > SIZE_DATA_SOH ? SIZE_DATA_STX : SIZE_DATA_SOH;

            var payloadBytes = new byte[payloadSize];
            Buffer.BlockCopy(fileNameBytes, 0, payloadBytes, 0, fileNameBytes.Length);
            Buffer.BlockCopy(fileSizeBytes, 0, payloadBytes, fileNameBytes.Length + 1, fileSizeBytes.Length);

            return payloadBytes;
        }

        /// <summary>
        /// Frames a payload: payloads up to 128 bytes get SOH and a 133-byte packet, longer ones
        /// get STX and a 1029-byte packet. The sequence number and its complement follow, and the
        /// CRC over all payload.Length bytes fills the last two bytes, high byte first.
        /// </summary>
        static byte[] CreatePacket(byte sequenceNumber, byte[] payload)
        {
            var packetSize = payload.Length > SIZE_DATA_SOH ? SIZE_PKT_STX : SIZE_PKT_SOH;
            var packet = new byte[packetSize];
            var crc = GetCRC16(payload, 0, payload.Length);

            packet[0] = payload.Length > SIZE_DATA_SOH ? STX : SOH;
            packet[1] = sequenceNumber;
            packet[2] = (byte)~sequenceNumber;

            Buffer.BlockCopy(payload, 0, packet, SIZE_HEADER, payload.Length);
            packet[packet.Length - 2] = (byte)(crc >> 8);
            packet[packet.Length - 1] = (byte)(crc & 0xff);

            return packet;
        }

        /// <summary>
        /// Bitwise CRC-16, most significant bit first, with polynomial 0x1021 and start value 0.
        /// Each byte is folded into the high byte and the value is shifted eight times, XORing the
        /// polynomial whenever bit 15 was set. Bits pushed above bit 15 never reach the lower 16
        /// and are cut by the final mask. For the single byte 0x01: 0x0100, seven plain shifts
        /// reach 0x8000, the eighth gives 0x11021, and the mask leaves 0x1021.
        /// </summary>
        static int GetCRC16(byte[] data, int offset, int length)
        {
            int crc = 0;
            for (int i = length + offset, j = offset; j < i; j++)
            {
                crc ^= data[j] << 8;
                for (int k = 0; k < 8; k++)
                {
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (crc << 1) ^ CRC_POLY;
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            return crc & 0xffff;
        }

        #endregion
    }
}
