/*
 * Connects the manager UI to one device, named either by a COM port or by a numeric serial number.
 * It starts a helper client process for that port, trades messages with it over a shared Server,
 * and exposes the results as bindable properties. MessageReceived keeps only the messages for its
 * own port and hands each one to doHostAction. That method fills in the identity fields from
 * version replies and keeps busy state, progress and the Response transcript up to date. Uploads,
 * log downloads and configuration loads run step by step: a command goes out, then a device reply
 * or a timer callback schedules the next step on a pool thread. A 4 s timer polls the version
 * until a numeric IMEI arrives, and Dispose tells the client to exit and then kills it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Pelvotra.Auxiliary;
using System.Text.RegularExpressions;
using Pelvotra.MessageProtocol;
using System.Windows.Input;
using System.Windows;
using Pelvotra.TCPChannel;
using Timer = System.Timers.Timer;

namespace Pelvotra.Manager.UI {
    /// <summary>
    /// PropertyChanged and DeviceStatusChanged can be raised from System.Timers callbacks and from
    /// delegate BeginInvoke completions as well as from the caller's thread. No SynchronizingObject
    /// is set, so subscribers must marshal to the UI thread themselves.
    /// </summary>
    public class ClientGateway : INotifyPropertyChanged {
        /// <summary>
        /// The upload timeouts below are in milliseconds and are passed straight to Timer. 120000
        /// ms, two minutes, bounds a .LDB upload.
        /// </summary>
        private const int MAX_UPLOAD_LDB_TIMEOUT = 120000;
        private const int MAX_UPLOAD_FW_TIMEOUT = 10000;
        private const int MAX_UPLOAD_LF_TIMEOUT = 5000;
        /// <summary>
        /// This interval is the wait for a device reply to each configuration line sent by
        /// ConfigurationCallback.
        /// </summary>
        private const int MAX_UPLOAD_CF_TIMEOUT = 10000;
        private const int MAX_UPLOAD_PACKET_INTERVAL_TIMEOUT = 3000;
        /// <summary>
        /// This is a count, not a time: the number of configuration timeouts in a row that are
        /// treated as a missing acknowledgement before the load is aborted.
        /// </summary>
        private const int MAX_IGNORE_CONFIG_TIMEOUT = 3;
        private const int ENCODING_UTF8 = 0;
        private const int ENCODING_UTF16 = 1;
        private const int SERIAL_NUMBER_LENGTH = 10;
        /// <summary>
        /// The number of 4000 ms version-poll ticks skipped after a user command. Four ticks keep
        /// automatic version queries off the line for about 16 s.
        /// </summary>
        private const int MAX_SKIP_COUNT_AUTO_QUERY = 4;
        private const string POCKET_VID = "VID_28AB";
        private const string POCKET_PID = "PID_0220";
        /// <summary>
        /// doHostAction reads the named groups Name, Firmware, LocationDirectory, LanguageFile,
        /// ConfigurationFile, GSMModule, IMEI and IMSI. The CF, IMSI and time stamp sections are
        /// optional. The name, firmware, LD or Landmarks, LF, GSM and IMEI sections must appear in
        /// that order, separated by commas.
        /// </summary>
        private const string VERSION_PATTERN = "^(?:(?<Name>.*):\\s?)(?:([\\w\\s]+)\\:\\s(?<Firmware>\\w*(?:\\.\\w*)+?),\\s?)(?:(LD|Landmarks)\\:\\s(?<LocationDirectory>.*?(?:,Version\\=\\d{2}\\.\\d{2})?),\\s?)(?:LF\\:\\s(?<LanguageFile>.*?),\\s?)(?:CF\\:\\s(?<ConfigurationFile>.*),\\s?)?(?:GSM\\:\\s(?<GSMModule>.*?),\\s?)(?:IMEI\\:\\s(?<IMEI>\\d*),\\s?)(?:IMSI\\:\\s(?<IMSI>\\d*\\w*),\\s?)?(?<TimeStamp>\\d{2}\\:\\d{2}\\s\\w{3}\\s\\d{1,2})?.*$";
        private const string ZUTFW_PATTERN = "^.*:\\sAddr\\s0x70340000.*";
        /// <summary>
        /// The whole firmware string must be a P followed by word characters and at least one
        /// dotted part. For example, "P12.03" matches and "12.03" does not. The regex has no
        /// IgnoreCase, so a lowercase "p" fails.
        /// </summary>
        private const string PREMIUM_FW_VERSION_PATTERN = "^(?:P\\w*(?:\\.\\w*)+?)$";

        public event Action<object, string, string> AppendSessionLog;

        public InvokeFileSourceDelegate InvokeFileSource;
        public virtual event PropertyChangedEventHandler PropertyChanged;
        public virtual event EventHandler<StatusEventArgs> DeviceStatusChanged;
        public event EventHandler InvokeFirmwareFileDialog;
        public event EventHandler IgnoreDeviceDisconnectCallback;
        public event EventHandler IgnoreDeviceZSR4DisconnectCallback;
        public event EventHandler DeviceUploadFailed;
        public event EventHandler<StringEventArgs> FWConfigResponseCallback;
        public event EventHandler IMEIArrived;
        
        private Dictionary<string, string> _uploadCommands;
        /// <summary>
        /// _logQueue holds the log download commands still to send and is null when no log sequence
        /// is running. A non-null _configQueue means a configuration load is in progress, and then
        /// every nonblank ResponseReceived counts as the acknowledgement of the last line sent.
        /// </summary>
        private Queue<string> _logQueue, _configQueue;
        /// <summary>
        /// Counts configuration timeouts in a row. Any nonblank reply resets it to 0.
        /// </summary>
        private int _ignoreCountConfigTimeout;
        /// <summary>
        /// Ensures only one ConfigurationCallback is scheduled at a time. ConfigurationCallback
        /// clears it after its 200 ms pause.
        /// </summary>
        private bool _isConfigurationCallbackInvoked = false;
        string[] _logCommands = new string[] { 
            "gpslog, download",
            "applog, download",
            "gsmlog, download",
            "log, download"
        };
        /// <summary>
        /// Thread.Sleep wrapped in a delegate so that BeginInvoke can sleep on a pool thread and
        /// then run a completion callback. This gives a delayed next step without blocking the
        /// caller.
        /// </summary>
        private Action<int> _sleepAction;
        /// <summary>
        /// A single timer field is shared by upload, configuration and log-download timeouts. Each
        /// operation that starts replaces the reference.
        /// </summary>
        private Timer _timeout;
        private double _sendPercentage;
        private bool _isLD;
        /// <summary>
        /// When false, the next ResponseReceived or SendCommandFailed is not echoed, and the flag
        /// goes back to true, so one clearing hides exactly one reply.
        /// </summary>
        private bool _echoResponse;
        /// <summary>
        /// Milliseconds waited before each scheduled configuration step. It is set only by a
        /// tm_delay line and stays in force for later lines and later loads until another tm_delay.
        /// </summary>
        private int _delayDurationCFCommand = 0;
        private double _receivePercentage;

        private Regex _versionRegex, _premiumFWVersionRegex, _zutFWRegex;
        private Match _versionMatch, _premiumFWVersionMatch, _zutFWMatch;
        private StatusMessages _deviceStatus;
        private string _name, _firmware, _locationDirectory, _languageFile, _configurationFile, _gsmModule, _IMEI, _IMSI;
        private string _deviceTypeString;
        private string _response;
        private bool _isBusy, _disposed, _connected, _isBootLoaderMode;
        private Timer _timerStatus;
        private ICommand _disconnectCommandHandler;
        private Process _managerClient;
        private Server _communication;
        private string _portName, _clientUID, _fileToUpload, _fileToDownload;
        private Queue<String> _uploadQueue;
        /// <summary>
        /// Trimmed from the end of each echoed reply before exactly one NewLine is appended.
        /// </summary>
        private char[] _trimmedCharacters;
        private int _currentEncoding;
        private Global.DeviceType _deviceType;
        /// <summary>
        /// Counts down the version-poll ticks still to skip. SendMessage sets it.
        /// </summary>
        private int _skipCountAutoQuery;
        /// <summary>
        /// How many device disconnects a subscriber should let pass during a Pocket transfer.
        /// UploadFile and DownloadMultipleFiles set it to 2 or 4.
        /// </summary>
        private int _ignoreDeviceDisconnectCount;
        private bool _zsr4Sent = false;
        private int _countZSR4 = 0;

        public ClientGateway(string portName, Server communication) {
            _sendPercentage = 0;
            _echoResponse = true;
            // Each use of BeginInvoke on this delegate runs the sleep on a pool thread. The
            // callback passed with it then runs on that same thread after the sleep.
            _sleepAction = delegate(int time) { Thread.Sleep(time); };
            _portName = portName;
            // The version pattern is compiled and case-insensitive. The premium pattern is
            // neither, so its match is case-sensitive.
            _versionRegex = new Regex(VERSION_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            _premiumFWVersionRegex = new Regex(PREMIUM_FW_VERSION_PATTERN);
            _zutFWRegex = new Regex(ZUTFW_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            _clientUID = "";
            _fileToUpload = "";
            _fileToDownload = "";
            _deviceStatus = new StatusMessages();
            _uploadQueue = new Queue<string>();
            _currentEncoding = ENCODING_UTF8;
            _isBootLoaderMode = false;
            _ignoreDeviceDisconnectCount = 0;
            _skipCountAutoQuery = 0;
            _ignoreCountConfigTimeout = 0;
            _countZSR4 = 0;
            _zsr4Sent = false;

            DeviceType = Global.DeviceType.T23;
            _communication = communication;
            // Every gateway subscribes to the same Server and so sees every message.
            // MessageReceived filters by port, and Dispose unsubscribes.
            _communication.MessageReceivedHandler += MessageReceived;
            var p = new ProcessStartInfo();
            p.Arguments = portName;

            //start the client window
            string filename = "";
            // A name such as "COM3" selects the T23 client executable from the assembly folder,
            // with the port name as its only argument.
            if (portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
            {
                DeviceType = Global.DeviceType.T23;
                filename = Helper.GetDirectoryOfAssembly() + "\\Pelvotra.Manager.Client.exe";
            }
            else if (IsPocketSerialNumber(portName))
            {
                // The Pocket client receives three space-separated arguments: the VID constant,
                // the PID constant and the serial, for example "VID_28AB PID_0220 12345".
                filename = Helper.GetDirectoryOfAssembly() + "\\Pelvotra.Manager.Pocket.exe";
                DeviceType = Global.DeviceType.Pocket;
                p.Arguments = POCKET_VID + " " + POCKET_PID + " " + portName;
            }
            // Version polling fires every 4000 ms and repeats, because AutoReset is true by
            // default, until it is stopped. A Pocket starts without this timer.
            if (_deviceType != Global.DeviceType.Pocket)
            {
                _queryVersion = new Timer(4000);
                _queryVersion.Elapsed += startQueryVersion;
                _queryVersion.Start();
            }
            

            p.FileName = filename;
            // The process is started through the shell. The returned handle is kept so that
            // Dispose can kill the client.
            p.UseShellExecute = true;
            _managerClient = Process.Start(p);
            // The command is enabled only while CanDisconnect returns true, which means the
            // gateway is neither busy nor disposed.
            _disconnectCommandHandler = new DisconnectCommand(param => Disconnect(), param => CanDisconnect());

            // All keys are upper case. UploadFileT23 upper-cases the extension before the lookup,
            // so "map.ldb" and "MAP.LDB" both find ".LDB".
            _uploadCommands = new Dictionary<string, string>(6)
            {
                { ".BIN", "FW, upload" },
                { ".FW", "FW, upload" },
                { ".LF", "language, upload" },
                { ".LDB", "landmark, upload" },
                { ".CF", "configuration, upload" },
                { ".CLD", "eChargingLD, upload" },
            };

            _trimmedCharacters = new char[] { '\n', '\r' };
        }

        /// <summary>
        /// True for any string that int.TryParse accepts: "12345" passes and "COM3" fails. A digit
        /// string beyond the int range, such as "3000000000", fails too and is not treated as a
        /// Pocket.
        /// </summary>
        private bool IsPocketSerialNumber(string serialNumber) {
            int number;
            return int.TryParse(serialNumber, out number);
        }

        public string ClientUID { get { return _clientUID; } }

        public string Name {
            get { return _name; }
            private set {
                if (value != _name) {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// The setter always raises DeviceStatusChanged and notifies DeviceStatusMessage, even when
        /// the state is unchanged, so setting the same status twice notifies twice.
        /// </summary>
        public Status DeviceStatus {
            get { return _deviceStatus.State; }
            set {
                if (_deviceStatus.State != value) {
                    _deviceStatus.State = value;
                }
                NotifyDeviceStatusChanged(this, new StatusEventArgs(value));
                NotifyPropertyChanged("DeviceStatusMessage");

                // A nonzero display duration for the new state restarts the status timer with that
                // interval, but only when a status timer exists.
                if (_deviceStatus.GetDisplayDuration(value) != 0) {
                    try {
                        if(_timerStatus != null)
                        {
                            _timerStatus.Interval = _deviceStatus.GetDisplayDuration(value);
                            _timerStatus.Start();
                        }
                    } catch (ObjectDisposedException e) {
                        Helper.LogErrorEvent(e);
                    }
                }
            }
        }

        public string DeviceStatusMessage { get { return (_deviceStatus != null) ? _deviceStatus.Message : ""; } }

        public string Firmware {
            get { return _firmware; }
            private set {
                if (value != _firmware) {
                    _firmware = value;
                    NotifyPropertyChanged("Firmware");
                }
            }
        }

        public string LocationDirectory {
            get { return _locationDirectory; }
            private set {
                if (value != _locationDirectory) {
                    _locationDirectory = value;
                    NotifyPropertyChanged("LocationDirectory");
                }
            }
        }

        public string LanguageFile {
            get { return _languageFile; }
            private set {
                if (value != _languageFile) {
                    _languageFile = value;
                    NotifyPropertyChanged("LanguageFile");
                }
            }
        }

        public string ConfigurationFile {
            get { return _configurationFile; }
            private set {
                if (value != _configurationFile) {
                    _configurationFile = value;
                    NotifyPropertyChanged("ConfigurationFile");
                }
            }
        }

        public string GSMModule {
            get { return _gsmModule; }
            private set {
                if (value != _gsmModule) {
                    _gsmModule = value;
                    NotifyPropertyChanged("GSMModule");
                }
            }
        }

        public string IMEI {
            get { return _IMEI; }
            private set {
                // Compares against the property getter, which returns the same _IMEI field.
                if (value != IMEI) {
                    _IMEI = value;
                    NotifyPropertyChanged("IMEI");
                }
            }
        }

        public string IMSI {
            get { return _IMSI; }
            private set {
                if (value != _IMSI) {
                    _IMSI = value;
                    NotifyPropertyChanged("IMSI");
                }
            }
        }

        /// <summary>
        /// Response holds the whole transcript, and callers append to it with +=. Each change also
        /// notifies IsResponseEmpty so that bindings on it refresh.
        /// </summary>
        public string Response {
            get { return _response; }
            protected set {
                if (value != _response) {
                    _response = value;
                    NotifyPropertyChanged("Response");
                    NotifyPropertyChanged("IsResponseEmpty");
                }
            }
        }

        public bool IsBusy {
            get { return _isBusy; }
            protected set {
                if (value != _isBusy) {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public bool IsBootLoaderMode {
            get { return _isBootLoaderMode; }
            protected set {
                if (value != _isBootLoaderMode) {
                    _isBootLoaderMode = value;
                    NotifyPropertyChanged("IsBootLoaderMode");
                }
            }
        }

        public bool IsDisposed { get { return _disposed; } }

        /// <summary>
        /// Notifies on every set, even when the value is unchanged.
        /// </summary>
        public bool IsConnected {
            get { return _connected; }
            private set {
                if (_connected != value) {
                    _connected = value;
                }
                NotifyPropertyChanged("IsConnected");
            }
        }

        /// <summary>
        /// A response made only of whitespace, such as "\r\n", counts as empty.
        /// </summary>
        public bool IsResponseEmpty {
            get {
                if (_response != null && _response.Trim().Length > 0)
                    return false;
                else
                    return true;
            }
        }

        public int CurrentEncoding { get { return _currentEncoding; } }

        public Global.DeviceType DeviceType {
            get { return _deviceType; }
            private set {
                if (_deviceType != value) {
                    _deviceType = value;
                    NotifyPropertyChanged("DeviceType");
                }
            }
        }

        /// <summary>
        /// ZSR4Sent and CountZSR4 are plain storage without change notification. No other member of
        /// this class reads or writes them.
        /// </summary>
        public bool ZSR4Sent {
            get { return _zsr4Sent; }
            set {
                if (_zsr4Sent != value)
                {
                    _zsr4Sent = value;
                }
            }
        }

        public int CountZSR4
        {
            get { return _countZSR4; }
            set
            {
                if (_countZSR4 != value)
                {
                    _countZSR4 = value;
                }
            }
        }
        
        private string _pocketFWFileToSend = "";

        public string PocketFWFileToSend
        {
            get { return _pocketFWFileToSend; }
            set { _pocketFWFileToSend = value; }
        }
        
        public ICommand DisconnectCommandHandler { get { return _disconnectCommandHandler; } }

        public string Model { get { return "T23"; } }

        /// <summary>
        /// ReceivePercentage is notified on every set. DeviceDownloadProgress writes it from the
        /// message content, and success and timeout reset it to 0.
        /// </summary>
        public double ReceivePercentage {
            get { return _receivePercentage; }

            set {
                if (_receivePercentage != value)
                {
                    _receivePercentage = value;
                }
                NotifyPropertyChanged("ReceivePercentage");
            }
        }

        public string PortName { get { return _portName; } }

        /// <summary>
        /// SendPercentage is notified on every set. It is seeded with 0.0001 when an upload starts
        /// and reset to 0 on success, timeout and Pocket failure.
        /// </summary>
        public double SendPercentage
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

        public bool IsLD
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

        public String FileToUpload
        {
            get { return _fileToUpload; }

            set {
                if (_fileToUpload != value)
                {
                    _fileToUpload = value;
                }
                NotifyPropertyChanged("FileToUpload");
            }
        }

        /// <summary>
        /// Setting the property notifies, but UploadFile and DownloadMultipleFiles assign the
        /// backing field directly, and those changes are not notified.
        /// </summary>
        public int IgnoreDeviceDisconnectCount
        {
            get { return _ignoreDeviceDisconnectCount; }
            set {
                _ignoreDeviceDisconnectCount = value;
                NotifyPropertyChanged("IgnoreDeviceDisconnectCount");
            }

            }

        public String FileToDownload
        {
            get { return _fileToDownload; }
            private set {
                    _fileToDownload = value;
                    NotifyPropertyChanged("FileToDownload");
              }
        }

        public void ResetIgnoreDeviceDisconnectCount()
        {
            IgnoreDeviceDisconnectCount = 0;
        }

        /// <summary>
        /// The close message is sent to the port before _portName is cleared, and the gateway stops
        /// listening to the shared server.
        /// </summary>
        public void Dispose()
        {
            // The KillProcess message is built and sent first, while _portName still holds the
            // real port. Clearing the port beforehand would send it with an empty port name.
            string response = TMMessage.CreateMessage(_clientUID, "host", _portName, DestinationLevel.Application, ApplicationAction.KillProcess, "");
            _communication.Send(_portName, response);
            _communication.MessageReceivedHandler -= MessageReceived;
            _clientUID = "";
            _portName = "";
            
            // The polling timer is unhooked, stopped and disposed so that no version query fires
            // after shutdown.
            if(_queryVersion != null)
            {
                _queryVersion.Elapsed -= startQueryVersion;
                _queryVersion.Stop();
                _queryVersion.Dispose();
            }
            // Kill is called only while the process is still running, because Process.Kill throws
            // on a process that has already exited.
            if (!_managerClient.HasExited)
            {
                _managerClient.Kill();
            }
            IsConnected = false;
            _disposed = true;
        }

        /// <summary>
        /// Echoed commands are appended to Response as "cmd&gt;" lines and to the device session
        /// log when the IMEI is known. Each root element that has content is sent on its own.
        /// </summary>
        public void SendMessage(string message, bool echoCommand, bool echoResponse) {
            List<string> messages = TMMessage.ResolveMultipleRoot(message);
            _echoResponse = echoResponse;
            // Any command sent through this overload postpones automatic version polling by four
            // ticks, about 16 s at 4000 ms, so polling does not interleave with the user's
            // exchange.
            _skipCountAutoQuery = MAX_SKIP_COUNT_AUTO_QUERY;
            if (messages != null) {
                foreach (string singleMessage in messages) {
                    TMMessage tmMessage = new TMMessage(singleMessage);
                    // A root without content is skipped completely: it is neither echoed nor sent.
                    if (!string.IsNullOrEmpty(tmMessage.GetContentValue("content"))) {
                        if (echoCommand && !string.IsNullOrEmpty(tmMessage.GetContentValue("content"))) {
                            string loggingMessage = tmMessage.GetContentValue("content") + ">" + Environment.NewLine;
                            if (!string.IsNullOrEmpty(IMEI))
                            {
                                Helper.AppendDeviceSession(IMEI, loggingMessage);
                            }
                            Response += loggingMessage;
                        }
                        // Each root is sent as its own message to this gateway's port, even when
                        // the caller passed several roots in one string.
                        _communication.Send(_portName, singleMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Same as the overload above, except that the caller chooses the skip count. For example,
        /// 0 lets the very next 4 s tick send a version query.
        /// </summary>
        public void SendMessage(string message, bool echoCommand, bool echoResponse, int count)
        {
            List<string> messages = TMMessage.ResolveMultipleRoot(message);
            _echoResponse = echoResponse;
            _skipCountAutoQuery = count;
            if (messages != null)
            {
                foreach (string singleMessage in messages)
                {
                    TMMessage tmMessage = new TMMessage(singleMessage);
                    if (!string.IsNullOrEmpty(tmMessage.GetContentValue("content")))
                    {
                        if (echoCommand && !string.IsNullOrEmpty(tmMessage.GetContentValue("content")))
                        {
                            string loggingMessage = tmMessage.GetContentValue("content") + ">" + Environment.NewLine;
                            if (!string.IsNullOrEmpty(IMEI))
                            {
                                Helper.AppendDeviceSession(IMEI, loggingMessage);
                            }
                            Response += loggingMessage;
                        }
                        _communication.Send(_portName, singleMessage);
                    }
                }
            }
        }

        /// <summary>
        /// _echoResponse is cleared so that the version reply is not printed. The next
        /// ResponseReceived then sets it back to true.
        /// </summary>
        public void SendQueryVersionCommand() {
            // The port field inside the message is empty. The target port comes from the first
            // argument of Send.
            string response = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, "version");
            List<string> messages = TMMessage.ResolveMultipleRoot(response);
            // Cleared before sending, so the version reply updates the identity properties without
            // being appended to Response.
            _echoResponse = false;
            if (messages != null) {
                foreach (string singleMessage in messages) {
                    TMMessage tmMessage = new TMMessage(singleMessage);
                    if (!string.IsNullOrEmpty(tmMessage.GetContentValue("content")))
                        _communication.Send(_portName, response);
                }
            }
        }

        /// <summary>
        /// Messages for other ports are skipped, and the roots after them are still processed. A
        /// null result from ResolveMultipleRoot processes nothing.
        /// </summary>
        private void MessageReceived(string message) {
            // The null-conditional operator turns a null root list into a null array, so nothing
            // is dispatched.
            string[] messages = TMMessage.ResolveMultipleRoot(message)?.ToArray();
            if (messages != null) {
                foreach (string singleMessage in messages) {
                    TMMessage tmMessage = new TMMessage(singleMessage);
                    // The port header is compared with exact string equality against this
                    // gateway's port name.
                    if (tmMessage.GetHeaderValue("port").ToString().Equals(_portName)) {
                        // The numeric action header is cast to HostAction in doHostAction. Values
                        // without a matching case reach default and are ignored.
                        int action = Convert.ToInt32(tmMessage.GetHeaderValue("action"));
                        doHostAction(tmMessage, action);
                    }
                    else
                    {
                        continue;
                    }
                }
            }
        }

        private void doHostAction(TMMessage message, int actionValue) {
            HostAction action = (HostAction)actionValue;
            // The content is read once here, and several cases re-read it or check it for blanks
            // before using it.
            string content = message.GetContentValue("content");
            switch (action) {
                case HostAction.ResponseReceived:
                    // A blank reply returns at once. It is not version-parsed, it does not
                    // acknowledge a configuration line, and it does not clear or restore
                    // _echoResponse.
                    if (string.IsNullOrWhiteSpace(content)) return;
                    String raw = message.GetContentValue("content");
                    // Every ResponseReceived is tested against the version pattern. Ordinary
                    // command replies usually fail to match and leave the identity properties as
                    // they were.
                    _versionMatch = _versionRegex.Match(raw.Replace(Environment.NewLine, ""));
                    if (_versionMatch.Success) {
                        // All eight identity properties are overwritten from the match. A group
                        // that did not match, such as an absent optional CF or IMSI section,
                        // yields "", and each setter notifies only when its value changes.
                        Name = _versionMatch.Groups["Name"].Value;
                        Firmware = _versionMatch.Groups["Firmware"].Value;
                        LocationDirectory = _versionMatch.Groups["LocationDirectory"].Value;
                        LanguageFile = _versionMatch.Groups["LanguageFile"].Value;
                        ConfigurationFile = _versionMatch.Groups["ConfigurationFile"].Value;
                        GSMModule = _versionMatch.Groups["GSMModule"].Value;
                        IMEI = _versionMatch.Groups["IMEI"].Value;
                        IMSI = _versionMatch.Groups["IMSI"].Value;
                        // A premium-looking firmware string upgrades DeviceType to T23Premium. A
                        // non-matching string leaves DeviceType as it is rather than reverting it
                        // to T23.
                        _premiumFWVersionMatch = _premiumFWVersionRegex.Match(Firmware);
                        if (_premiumFWVersionMatch.Success)
                            DeviceType = Global.DeviceType.T23Premium;

                        if (IMEI != null)
                        {
                            // An empty or non-numeric IMEI keeps polling alive. The timer is
                            // recreated only when it was cleared before, and never for a Pocket.
                            if (String.IsNullOrEmpty(IMEI) || !isValidNumeric(IMEI))
                            {
                                if (_queryVersion == null && _deviceType != Global.DeviceType.Pocket)
                                {
                                    _queryVersion = new Timer(4000);
                                    _queryVersion.Elapsed += startQueryVersion;
                                    _queryVersion.Start();
                                }
                            }
                            else
                            {
                                //we now have a valid IMEI so we'll stop the timer
                                if (_queryVersion != null)
                                {
                                    // The first valid IMEI stops the timer, drops the reference
                                    // and raises IMEIArrived. A T23 then has no timer, so later
                                    // valid version replies do not raise the event again.
                                    try
                                    {
                                        _queryVersion.Stop();
                                        _queryVersion = null;
                                        if (IMEIArrived != null)
                                        {
                                            IMEIArrived(this, null);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Helper.LogErrorEvent(ex);
                                    }
                                }
                                else if(_deviceType == Global.DeviceType.Pocket)
                                {
                                    // A Pocket starts without a polling timer, so each valid
                                    // version reply raises IMEIArrived again.
                                    try
                                    {
                                        if (IMEIArrived != null)
                                        {
                                            IMEIArrived(this, null);
                                        }
                                    }
                                    catch(Exception ex)
                                    {
                                        Helper.LogErrorEvent(ex);
                                    }
                                }
                                
                            } 
                        }
                        else
                        {
                            if (_queryVersion != null)
                            {
                                try
                                {
                                    _queryVersion.Stop();
                                    _queryVersion = null;
                                    if (IMEIArrived != null)
                                    {
                                        IMEIArrived(this, null);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Helper.LogErrorEvent(ex);
                                }
                            }
                        }

                    }

                    // This match runs on the original content, line breaks included. A listener
                    // gets the whole reply text.
                    _zutFWMatch = _zutFWRegex.Match(content);
                    if (_zutFWMatch.Success && FWConfigResponseCallback != null)
                    {
                        StringEventArgs e = new StringEventArgs(content);
                        FWConfigResponseCallback(this, e);
                    }

                    // While a configuration load is active, this reply acknowledges the last line:
                    // the run of timeouts resets to 0 and the next line is scheduled. Only
                    // timeouts in a row therefore use up the allowance of three.
                    if (_configQueue != null)
                    {
                        _ignoreCountConfigTimeout = 0;
                        InvokeConfigurationCallback();
                        
                    }
                    
                    // For example, "OK\r\n\r\n" becomes "OK" plus one NewLine. That text goes to
                    // the device session log when the IMEI is known and is then appended to
                    // Response.
                    if (_echoResponse) {
                        if (String.IsNullOrEmpty(raw)) return;
                        raw = raw.TrimEnd(_trimmedCharacters) + Environment.NewLine;
                        if (!string.IsNullOrEmpty(IMEI))
                        {
                            Helper.AppendDeviceSession(IMEI, raw);
                        }
                        Response += raw;
                    } else
                        _echoResponse = true;
                    
                    break;
                case HostAction.NewDeviceClientConnected:
                    // The sUID header becomes _clientUID, the sender used in every later outgoing
                    // message. Before this, outgoing messages carry an empty sender.
                    _clientUID = message.GetHeaderValue("sUID").ToString();
                    IsConnected = true;

                    if (!_isBootLoaderMode)
                        IsBootLoaderMode = false;
                    break;
                case HostAction.SendingCommand:
                    raw = message.GetContentValue("content");
                    if (String.IsNullOrEmpty(raw))
                        return;
                    // A command that came from the client window is echoed in the same "cmd>" form
                    // that SendMessage uses.
                    Response = Response + raw + ">" + Environment.NewLine;
                    break;
                case HostAction.DeviceBusy:
                    setDeviceBusy();
                    break;
                case HostAction.DeviceReadyForDownload:
                    setDeviceBusy();
                    break;
                case HostAction.DeviceNotBusy:
                    setDeviceNotBusy();
                    break;
                case HostAction.DeviceReadyForUpload:
                    // The device is ready for the file itself. The controls are locked, and after
                    // a 2 s pause SendUploadFileMessage sends the stored path. For a T23 this
                    // follows the "…, upload" command from UploadFileT23.
                    setDeviceBusy();
                    UploadFileCallback();
                    break;
                case HostAction.SetHostDeviceType:
                    content = message.GetContentValue("content");
                    int deviceType = 0;
                    if (String.IsNullOrEmpty(content))
                        return;
                    // The content must be a number; Convert.ToInt32 throws on anything else. The
                    // resulting int is cast to Global.DeviceType as it is.
                    deviceType = Convert.ToInt32(content);
                    DeviceType = (Global.DeviceType)deviceType;
                    break;
                case HostAction.BootLoaderActivated:
                    // The polling timer is unhooked, stopped and disposed when the device enters
                    // the bootloader.
                    if (_queryVersion != null)
                    {
                        _queryVersion.Elapsed -= startQueryVersion;
                        _queryVersion.Stop();
                        _queryVersion.Dispose();
                    }
                    // Only the first activation starts the 4000 ms timer that later raises
                    // InvokeFirmwareFileDialog, so repeated activations in bootloader mode do not
                    // stack timers.
                    if (!_isBootLoaderMode)
                    {
                        IsBootLoaderMode = true;
                        _invokeFirmwareUploadInterval = new Timer(4000);
                        _invokeFirmwareUploadInterval.Elapsed += invokeFirmwareFileDialogMethod;
                        _invokeFirmwareUploadInterval.Start();
                    }
                    break;
                case HostAction.DeviceDownloadSucess:
                    setDeviceNotBusy();
                    DeviceDownloadSuccess();
                    break;
                case HostAction.DeviceUploadSuccess:
                    setDeviceNotBusy();
                    DeviceUploadSuccess();
                    break;
                case HostAction.DeviceUploadProgress:
                    if (string.IsNullOrWhiteSpace(content)) return;
                    string uploadProgressPercentage = content;

                    DeviceUploadProgress(uploadProgressPercentage);
                    break;
                case HostAction.DeviceDownloadProgress:
                    if (string.IsNullOrWhiteSpace(content)) return;
                    string downloadProgressPercentage = content;

                    DeviceDownloadProgress(downloadProgressPercentage);
                    break;
                case HostAction.DeviceUploadComplete:
                    // UploadPhaseFinished has an empty body, so unlocking and clearing busy are
                    // the only effects here.
                    setDeviceNotBusy();
                    UploadPhaseFinished();
                    break;
                case HostAction.DeviceDownloadComplete:
                    setDeviceNotBusy();
                    break;
                case HostAction.SendCommandFailed:
                    SendCommandFailed();
                    break;
                case HostAction.DeviceDownloadFailed:
                    setDeviceNotBusy();
                    DeviceDownloadFailed();
                    break;
                case HostAction.DeviceUploadFailed:
                    // Unlocks first, appends failure text according to the device type, and then
                    // notifies DeviceUploadFailed subscribers.
                    setDeviceNotBusy();
                    DeviceUploadFailedCallback();
                    if(DeviceUploadFailed != null)
                    {
                        DeviceUploadFailed(this, null);
                    }
                    break;
                case HostAction.IsHostAlive:
                    // Answers the client's keep-alive probe.
                    SendClientHostAliveMessage();
                    break;
                case HostAction.IgnoreDeviceDisconnect:
                    // Both ignore-disconnect actions are only forwarded as events. Subscribers do
                    // any counting against IgnoreDeviceDisconnectCount.
                    if(IgnoreDeviceDisconnectCallback != null)
                        IgnoreDeviceDisconnectCallback(this, null);
                    break;
                case HostAction.IgnoreDeviceZSR4Disconnect:
                    if (IgnoreDeviceZSR4DisconnectCallback != null)
                        IgnoreDeviceZSR4DisconnectCallback(this, null);
                    break;
                default:
                    return;
            }
        }

        private void invokeFirmwareFileDialogMethod(object sender, ElapsedEventArgs args)
        {
            // The timer keeps firing every 4 s until a subscriber exists. Only then is it stopped
            // and disposed, and the event is raised once.
            if (InvokeFirmwareFileDialog != null)
            {
                _invokeFirmwareUploadInterval.Elapsed -= invokeFirmwareFileDialogMethod;
                _invokeFirmwareUploadInterval.Stop();
                _invokeFirmwareUploadInterval.Dispose();
                InvokeFirmwareFileDialog(this, null);
            }
        }

        private void SendClientHostAliveMessage() {
            if (_communication != null) {
                // Unlike the other sends, this one uses the Send overload without a port name.
                string response = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Application, ApplicationAction.ResetClientObserver, "");
                _communication.Send(response);
            }
            return;
        }

        private void setDeviceBusy() {
            // Locks the client window's controls before setting IsBusy. While busy, Disconnect
            // does nothing and automatic version polling sends no query.
            LockClientControls();
            IsBusy = true;
        }

        private void setDeviceNotBusy() {
            UnlockClientControls();
            IsBusy = false;
        }

        private void SendCommandFailed() {
            // Like ResponseReceived, a failure uses up a pending single-reply suppression instead
            // of printing.
            if (_echoResponse) {
                Response = Response + "Command sending failed..." + Environment.NewLine;
            } else
                _echoResponse = true;
        }

        private void DeviceDownloadFailed() {
            // Only the T23 variants get failure text. On a Pocket a failed download only unlocks
            // the controls and clears busy.
            if (_deviceType == Global.DeviceType.T23 || _deviceType == Global.DeviceType.T23Premium) {
                DeviceDownloadFailedT23();
            }
        }

        private void DeviceDownloadFailedT23() {
            Response = Response + "File download failed..." + Environment.NewLine;
            return;
        }

        private void DeviceUploadFailedCallback() {
            if (_deviceType == Global.DeviceType.T23 || _deviceType == Global.DeviceType.T23Premium) {
                DeviceUploadFailedT23();
            } else if (_deviceType == Global.DeviceType.Pocket) {
                DeviceUploadFailedPocket();
            }
        }

        private void DeviceUploadFailedT23() {
            Response = Response + "File upload failed..." + Environment.NewLine;
            return;
        }

        /// <summary>
        /// Unlike the T23 path, the Pocket path also resets the upload progress to 0.
        /// </summary>
        private void DeviceUploadFailedPocket() {
            Response = Response + "File upload failed..." + Environment.NewLine;
            SendPercentage = 0.0;
            return;
        }

        /// <summary>
        /// This is called with the IMEI. Any string that parses as a long passes, including a sign
        /// such as "+1".
        /// </summary>
        private bool isValidNumeric(string value) {
            // Leading and trailing whitespace are allowed too, so " 123 " passes while "12A3" and
            // "" fail.
            long result;
            return long.TryParse(value, out result);
        }

        /// <summary>
        /// The version-poll timer. Null means polling is off, and doHostAction recreates it while
        /// the IMEI is still missing.
        /// </summary>
        Timer _queryVersion = null;
        /// <summary>
        /// Counts the version queries sent. It is only ever incremented.
        /// </summary>
        int _resCounter = 0;
        Timer _invokeFirmwareUploadInterval;

        /// <summary>
        /// Runs on a pool thread each tick. Skips are used up first: after SendMessage the next
        /// four ticks return early, and the fifth sends a query if the device is not busy.
        /// </summary>
        private void startQueryVersion(object sender, ElapsedEventArgs args)
        {
            if (_skipCountAutoQuery > 0)
            {
                _skipCountAutoQuery -= 1;
                return;
            }
            // A busy tick sends nothing and does not reduce the skip count.
            if (_communication != null && !_isBusy)
            {
                SendQueryVersionCommand();
                _resCounter += 1;
            }
        }

        private void UploadPhaseFinished() {
        }

        private void DownloadPhaseComplete() {

        }

        private void SendLogQueue(IAsyncResult result)
        {
            // Runs after the zero-length sleep started by DeviceDownloadSuccess. The queue is set
            // to null once its last command is taken, for example after the fourth of the four log
            // commands.
            string sendLogCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, _logQueue.Dequeue());
            if (_logQueue.Count == 0)
                _logQueue = null;
            // Blocks this pool thread for 4 s before the next log command is sent.
            Thread.Sleep(4000);
            SendMessage(sendLogCommand, true, true);
        }

        private void DeviceDownloadProgress(String percentage) {
            ReceivePercentage = Convert.ToDouble(percentage);
        }

        private void DeviceUploadProgress(String percentage) {
            SendPercentage = Convert.ToDouble(percentage);
        }

        private void DeviceDownloadSuccess() {
            ReceivePercentage = 0;
            DeviceStatus = Status.DeviceLogsSaved;
            // GetLogs sends the first log command; each saved log lets the next queued one go.
            if (_logQueue != null && _logQueue.Count > 0)
            {
                // BeginInvoke with a 0 ms sleep only moves SendLogQueue onto a pool thread, where
                // it does its own 4 s wait.
                _sleepAction.BeginInvoke(0, SendLogQueue, null);
            }

            return;
        }

        /// <summary>
        /// Clearing _fileToUpload stops a later DeviceReadyForUpload from sending the same
        /// file again.
        /// </summary>
        private void DeviceUploadSuccess() {
            _fileToUpload = "";
            // Also resets the progress bar, then reports FileUploaded through the status setter.
            SendPercentage = 0;
            DeviceStatus = Status.FileUploaded;
            return;
        }

        /// <summary>
        /// This waits 2 s on a thread-pool thread through delegate BeginInvoke, then sends the file
        /// path in UploadFile. EndInvoke is never called.
        /// </summary>
        private void UploadFileCallback()
        {
            _sleepAction.BeginInvoke(2000, SendUploadFileMessage, null);
        }

        private void SendUploadFileMessage(IAsyncResult result)
        {
            // Runs after the 2 s sleep. A path cleared in the meantime, for example by
            // DeviceUploadSuccess, sends nothing.
            if (!string.IsNullOrEmpty(_fileToUpload))
            {
                string uploadFilesMessage = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.UploadFile, _fileToUpload);
                _communication.Send(_portName, uploadFilesMessage);
            }
        }

        public void UploadFile(string filePath) {
            // Dispatches by device type. A device type that is neither T23, T23Premium nor Pocket
            // uploads nothing.
            if (_deviceType == Global.DeviceType.T23 || _deviceType == Global.DeviceType.T23Premium) {
                UploadFileT23(filePath);
            } else if (_deviceType == Global.DeviceType.Pocket) {
                // On a Pocket, .LD and .LDB files allow four ignored disconnects and all other
                // files allow two. The field is assigned directly, so no change notification
                // fires.
                if (Path.GetExtension(filePath).ToUpper().Equals(".LD", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(filePath).ToUpper().Equals(".LDB", StringComparison.OrdinalIgnoreCase))
                {
                    _ignoreDeviceDisconnectCount = 4;
                }
                else
                {
                    _ignoreDeviceDisconnectCount = 2;
                }

                
                setDeviceBusy();
                UploadFilePocket(filePath);
                // Progress is seeded with a small nonzero value after the upload has been
                // scheduled, distinct from the 0 used to reset it.
                SendPercentage = 0.0001;
            }
        }

        public void UploadFileT23(string filePath) {
            string extension = Path.GetExtension(filePath).ToUpperInvariant();
            string response;
            // An unsupported extension throws ArgumentException before any state changes. For
            // example, "map.ldb" becomes ".LDB", which maps to "landmark, upload".
            if (_uploadCommands.TryGetValue(extension, out response)) {
                _fileToUpload = filePath;

                // The previous timeout timer is stopped, unhooked and disposed before this method
                // assigns a new one.
                if (_timeout != null) {
                    _timeout.Stop();
                    _timeout.Elapsed -= TimeoutUploadCallback;
                    _timeout.Dispose();
                }
                // Intervals per extension: .BIN and .FW 10000 ms, .LF 5000 ms, .LDB 120000 ms.
                // Other extensions build no timer in this switch.
                switch (extension.ToUpperInvariant()) {
                    case ".BIN":
                    case ".FW":
                        _timeout = new Timer(MAX_UPLOAD_FW_TIMEOUT);
                        _timeout.Elapsed += TimeoutUploadCallback;
                        break;
                    case ".LF":
                        _timeout = new Timer(MAX_UPLOAD_LF_TIMEOUT);
                        _timeout.Elapsed += TimeoutUploadCallback;
                        break;
                    case ".LDB":
                        // With IsLD false, a .LDB file is announced with "eChargingLD, upload"
                        // instead of "landmark, upload".
                        if (!_isLD) {
                            _uploadCommands.TryGetValue(".CLD", out response);
                        }
                        _timeout = new Timer(MAX_UPLOAD_LDB_TIMEOUT);
                        _timeout.Elapsed += TimeoutUploadCallback;
                        break;
                }
                SendPercentage = 0.0001;
                // The command is echoed, for example as "landmark, upload>", and its
                // DeviceReadyForUpload reply later sends the stored path.
                string uploadFileCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, response);
                SendMessage(uploadFileCommand, true, true);
            } else {
                throw new ArgumentException("Unsupported File Type!", "filePath");
            }
        }

        public void UploadFilePocket(string filePath)
        {
            // A Pocket skips the command step, and its path is sent directly after the 2 s delay.
            _fileToUpload = filePath;
            UploadFileCallback();
        }

        public void SetEncoding(int constEncoding) {
            // The value is meant to be ENCODING_UTF8 (0) or ENCODING_UTF16 (1). It is stored
            // before being sent to the client application.
            _currentEncoding = constEncoding;
            string setEncodingMessage = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Application, ApplicationAction.SetDeviceConnectionEncoding, constEncoding);
            SendMessage(setEncodingMessage, true, true);
        }

        public void ReflashBootLoader(string filePath) {
            string extension = Path.GetExtension(filePath).ToUpperInvariant();
            string response = "reflash";
            // The stored path is what SendUploadFileMessage sends once the device answers
            // "reflash" with DeviceReadyForUpload.
            _fileToUpload = filePath;

            setDeviceBusy();
            SendPercentage = 0.0001;

            string uploadFileCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, response);
            SendMessage(uploadFileCommand, true, true);
        }

        public void GetLogs(string folderPath)
        {
            _fileToDownload = folderPath;
            // A fresh queue of the four log commands. The first is sent at once, and each
            // DeviceDownloadSuccess releases the next one.
            _logQueue = new Queue<String>(_logCommands);
            DeviceStatus = Status.SaveDeviceLogs;
            string sendLogCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, _logQueue.Dequeue());
            SendMessage(sendLogCommand, true, true);
            // Half the firmware upload timeout, 5000 ms, bound to TimeoutDownloadCallback. It
            // replaces the shared _timeout reference.
            _timeout = new Timer(MAX_UPLOAD_FW_TIMEOUT / 2);
            _timeout.Elapsed += TimeoutDownloadCallback;
        }

        /// <summary>
        /// Reads the configuration file into a queue of lines, skipping blank lines and any line
        /// that contains "//" anywhere, not only at the start. The reader is closed once read.
        /// </summary>
        public void LoadConfiguration(string filePath) {
            TextReader reader = new StreamReader(filePath);
            string pattern = "//";
            _configQueue = new Queue<string>();
            _ignoreCountConfigTimeout = 0;
            String line;
            while ((line = reader.ReadLine()) != null) {
                // The "//" test runs on the trimmed line and matches anywhere in it, so a line
                // such as "name a//b" is dropped just like "// note".
                Match comment = Regex.Match(line.Trim(), pattern);
                if (!comment.Success && !String.IsNullOrWhiteSpace(line.Trim())) {
                    _configQueue.Enqueue(line);
                }
            }
            reader.Close();

            
            // A 10000 ms wait for each configuration line's acknowledgement. The timer is started
            // only after a line is sent.
            _timeout = new Timer(MAX_UPLOAD_CF_TIMEOUT);
            _timeout.Elapsed += TimeoutUploadCallback;
            // Schedules the first line. IsBusy is set after that scheduling call.
            InvokeConfigurationCallback();
            IsBusy = true;
        }

        public void LoadResponse(string response) {
            Response = response;
        }

        public bool HasPendingFileDownloadPocket()
        {
            bool retVal = false;
            // Without a download folder there is nothing pending, and the method returns false
            // without touching IsBusy.
            if (_fileToDownload.Length == 0)
            {
                return retVal;
            }
            string sourceFilePath = Helper.GetWritablePelvotraManagerFolder();
            sourceFilePath += @"\" + "pocketlogs.dat";

            string destFilePath = Helper.GetWritablePelvotraManagerFolder();
            destFilePath += @"\" + "pocketlogsdest.dat";

            // Only the bare file names "pocketlogs.dat" and "pocketlogsdest.dat" go to
            // GenerateTempFilePath, together with PortName, to build the per-port paths.
            string srcName = Path.GetFileName(sourceFilePath);
            string srcFile = Helper.GenerateTempFilePath(srcName, PortName);

            string dstName = Path.GetFileName(destFilePath);
            string dstFile = Helper.GenerateTempFilePath(dstName, PortName);

            // Both files must exist. The first line of the destination file is read as the saved
            // local path.
            if (File.Exists(srcFile) && File.Exists(dstFile))
            {
                string savedLocalPath = File.ReadLines(dstFile).Take(1).First();
                retVal = HasPendingFileDownloadPocket(savedLocalPath, srcFile);
            }
            // When nothing is pending, busy is cleared.
            if(!retVal)
            {
                IsBusy = false;
            }

            return retVal;
        }

        public bool HasPendingFileDownloadPocket(string destination, string srcFile)
        {
            string source = "";
            try
            {

                // A missing source file falls through to true. An empty file makes First throw
                // InvalidOperationException, which returns false. An empty first line also returns
                // false.
                if (File.Exists(srcFile))
                {
                    source = File.ReadLines(srcFile).Take(1).First();
                    var downloadResult = File.ReadLines(srcFile).Skip(1).ToArray();
                    if (source.Length == 0)
                    {
                        return false;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            return true;
        }

        private void TimeoutDownloadCallback(object source, ElapsedEventArgs e) {
            // A download timeout stops the timer, clears busy, drops the remaining log commands,
            // reports DownloadTimedout, restores echoing and resets the progress bar.
            _timeout.Stop();
            IsBusy = false;
            while (_logQueue.Count > 0) {
                _logQueue.Dequeue();
            }

            DeviceStatus = Status.DownloadTimedout;
            _echoResponse = true;
            ReceivePercentage = 0;
        }

        /// <summary>
        /// During a configuration upload, the first three timeouts are treated as missing
        /// acknowledgements, and the next line is sent each time. The fourth timeout aborts the
        /// queue and reports UploadTimedout.
        /// </summary>
        private void TimeoutUploadCallback(object source, ElapsedEventArgs e) {
            // This block runs when no configuration load is active, or when the allowance is used
            // up. With MAX_IGNORE_CONFIG_TIMEOUT at 3, timeouts seen at counts 0, 1 and 2 move on,
            // and the one at count 3 reaches both this block and the queue clearing below.
            if ((_configQueue != null && _ignoreCountConfigTimeout >= MAX_IGNORE_CONFIG_TIMEOUT) || _configQueue == null)
            {
                _timeout.Stop();
                IsBusy = false;
                _echoResponse = true;
                SendPercentage = 0;
                DeviceStatus = Status.UploadTimedout;
            }
            

            if (_configQueue != null) {
                if(_ignoreCountConfigTimeout < MAX_IGNORE_CONFIG_TIMEOUT)
                {
                    // Stops the timer and schedules the next line as if the missing reply had
                    // arrived. The count rises by one each time.
                    _timeout.Stop();
                    //ignore one configuration packet in timeout
                    _ignoreCountConfigTimeout++;
                  
                    InvokeConfigurationCallback();
                    return;
                }
                
                // The remaining lines are discarded and the queue is nulled, so later replies no
                // longer count as acknowledgements.
                while (_configQueue.Count > 0) {
                    _configQueue.Dequeue();
                }
                _configQueue = null;
                _echoResponse = true;
                IsBusy = false;
                DeviceStatus = Status.UploadTimedout;
            }
        }

        private void InvokeConfigurationCallback() {
            if (!_isConfigurationCallbackInvoked)
            {
                // The flag stops a reply and a timeout that arrive close together from scheduling
                // two sends. Stopping the timer keeps it from firing while the next line waits
                // _delayDurationCFCommand ms and then the 200 ms pause.
                _isConfigurationCallbackInvoked = true;
                _timeout.Stop();
                _sleepAction.BeginInvoke(_delayDurationCFCommand, ConfigurationCallback, null);
            }
        }

        /// <summary>
        /// Sends the next configuration line after a 200 ms pause. Lines handled locally, "tm_echo"
        /// and "tm_delay", move straight on to the next line without waiting for the device. An
        /// empty queue marks ConfigurationLoaded.
        /// </summary>
        private void ConfigurationCallback(IAsyncResult result) {
            try {
                Thread.Sleep(200);
                // Cleared only after the pause, so a new schedule can be made from here on.
                _isConfigurationCallbackInvoked = false;
                if (_configQueue != null) {
                    if (_configQueue.Count > 0) {
                        string command = _configQueue.Dequeue();
                        if (ProcessApplicationCommand(command))
                        {
                            // A local command is neither sent nor timed, and the next line is
                            // scheduled straight away.
                            InvokeConfigurationCallback();
                        }
                        else
                        {
                            string sendConfigCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, command);
                            SendMessage(sendConfigCommand, true, true);
                            // The timer starts after the send, so the 10000 ms is measured from
                            // when the line went out.
                            _timeout.Start();
                        }

                        IsBusy = true;

                    } else {
                        // The queue ran dry: the load ends with ConfigurationLoaded, busy cleared
                        // and the timer stopped.
                        _configQueue = null;
                        _echoResponse = true;
                        DeviceStatus = Status.ConfigurationLoaded;
                        IsBusy = false;
                        _timeout.Stop();
                    }
                }
            } catch (IOException) {
                // Only an IOException is handled here. It ends the load as ConfigurationFailed.
                _echoResponse = true;
                DeviceStatus = Status.ConfigurationFailed;
                IsBusy = false;
            }
        }

        protected void NotifyPropertyChanged(String propertyName) {
            // Handlers run on whichever thread sets the property.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void NotifyDeviceStatusChanged(object sender, StatusEventArgs args) {
            if (DeviceStatusChanged != null) {
                DeviceStatusChanged(sender, args);
            }
        }

        /// <summary>
        /// The IAsyncResult overloads match the AsyncCallback signature, so these methods can serve
        /// as BeginInvoke completion callbacks.
        /// </summary>
        public void UploadMultipleFiles(IAsyncResult result)
        {
            UploadMultipleFiles();
        }

        public void UploadMultipleFiles(string folderPath)
        {
            _fileToUpload = folderPath;
            UploadMultipleFiles();
        }

        public void UploadMultipleFiles()
        {
            // Sends whatever _fileToUpload currently holds, which is the folder path when the
            // string overload is used.
            string uploadFilesCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.UploadMultipleFiles, _fileToUpload);

            _communication.Send(_portName, uploadFilesCommand);
        }

        public void DownloadMultipleFiles(IAsyncResult result)
        {
            DownloadMultipleFiles();
        }

        public void DownloadMultipleFiles(string folderPath)
        {
            _fileToDownload = folderPath;
            DownloadMultipleFiles();
        }

        public void DownloadMultipleFiles()
        {
            // On a Pocket the download locks the controls, marks the gateway busy and allows two
            // ignored disconnects.
            if (_deviceType == Global.DeviceType.Pocket)
            {
                setDeviceBusy();
                IsBusy = true;
                _ignoreDeviceDisconnectCount = 2;
            }
            string downloadFileCommand = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Device, DeviceAction.DownloadMultipleFiles, _fileToDownload);

            _communication.Send(_portName, downloadFileCommand);
        }

        public void Show() {
            if (_communication != null) {
                string showMessage = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Application, ApplicationAction.Show, "");
                _communication.Send(_portName, showMessage);
            }
        }

        public void LockClientControls() {
            if (_communication != null) {
                string lockControlsMessage = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Application, ApplicationAction.LockControls, "");
                _communication.Send(_portName, lockControlsMessage);
            }
        }

        public void UnlockClientControls() {
            if (_communication != null) {
                string unlockControlsMessage = TMMessage.CreateMessage(_clientUID, "host", "", DestinationLevel.Application, ApplicationAction.UnlockControls, "");
                _communication.Send(_portName, unlockControlsMessage);
            }
        }

        public void Echo(String text) {
            Response = Response + text + Environment.NewLine;
            if (!string.IsNullOrEmpty(IMEI))
            {
                Helper.AppendDeviceSession(IMEI, text + Environment.NewLine);
            }
        }

        public void Disconnect()
        {
            // Ignored while busy or already disposed, matching CanDisconnect.
            if (!_disposed && !_isBusy)
            {
                Dispose();
            }
        }

        public bool CanDisconnect()
        {
            if (!_disposed && !_isBusy)
            {
                return true;
            }
            return false;
        }

        public Boolean ProcessApplicationCommand(String command)
        {
            // Any valid TM command returns true, even when handling it throws. The configuration
            // loop then treats it as local and never sends it to the device.
            if (ApplicationCommands.IsValidTMCommand(command))
            {
                try
                {
                    string [] commandParts = ApplicationCommands.ProcessCommandParts(command);
                    if (commandParts[0].Equals("tm_echo"))
                    {
                        // The command name and the one character after it are skipped, so "tm_echo
                        // Hello" echoes "Hello".
                        Echo(command.Substring("tm_echo".Length + 1));
                    }
                    else if (commandParts[0].Equals("tm_delay"))
                    {
                        string durationValue = commandParts[1];
                        // The second part is read as milliseconds, for example 500. A non-numeric
                        // value throws, and the catch below reports
                        // CannotProcessApplicationCommand.
                        _delayDurationCFCommand = Convert.ToInt32(durationValue);
                    }
                }
                catch (Exception)
                {
                    DeviceStatus = Status.CannotProcessApplicationCommand;
                }
                return true;
            }
            return false;
        }

        public void ClearFWConfigResponseCallback()
        {
            // Removes every subscriber at once, not just one handler.
            FWConfigResponseCallback = null;
        }
    }
}
