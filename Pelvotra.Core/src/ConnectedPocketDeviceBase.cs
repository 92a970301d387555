#region Dependencies

using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Text.RegularExpressions;

using Pelvotra.Auxiliary;
using Pelvotra.Core;

#endregion

namespace Pelvotra.Core
{
    /// <summary>
    /// Abstract base for a tracker reached over USB by serial number. Every command runs the
    /// flasher executable, which is started by file name alone, and the device details are filled
    /// in only when a reply matches VERSION_PATTERN.
    /// </summary>
    public abstract class ConnectedPocketDeviceBase : MarshalByRefObject, IPelvotraDevice, IDisposable
    {
        #region Constants,Delegates,Enums

        /// <summary>
        /// Device verison regular expresion
        /// </summary>
        protected const string VERSION_PATTERN = @"^(?:(?<Name>.*):\s?)(?:([\w\s]+)\:\s(?<Firmware>\w*(?:\.\w*)+?),\s?)(?:(LD|Landmarks)\:\s(?<LocationDirectory>.*?(?:,Version\=\d{2}\.\d{2})?),\s?)(?:LF\:\s(?<LanguageFile>.*?),\s?)(?:CF\:\s(?<ConfigurationFile>.*),\s?)?(?:GSM\:\s(?<GSMModule>.*?),\s?)(?:IMEI\:\s(?<IMEI>\d*),\s?)(?:IMSI\:\s(?<IMSI>\d*\w*),\s?)?(?<TimeStamp>\d{2}\:\d{2}\s\w{3}\s\d{1,2})?.*$";


        /// <summary>
        /// TG2 Flahser executable
        /// </summary>
        protected const string FLASHER_EXE = "TG2-PC-Flasher_v1_3_1.exe";

        #endregion

        #region Events
        /// <summary>
        /// Property changed event
        /// </summary>
        public virtual event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Port data arrived
        /// </summary>
        public virtual event EventHandler<PortDataArrivedEventArgs> PortDataArrivedEvent;

        /// <summary>
        /// Load response callback
        /// </summary>
        public virtual event EventHandler LoadFileCallback;

        /// <summary>
        /// Append to session log callback
        /// </summary>
        public virtual event Action<object, string, string> AppendSessionLog;

        /// <summary>
        /// Recieve file callback
        /// </summary>
        public virtual event EventHandler ReceiveFile;

        /// <summary>
        /// Send file callback
        /// </summary>
        public virtual event EventHandler SendFile;

        /// <summary>
        /// Brodcast send progress 
        /// </summary>
        public virtual event EventHandler BroadcastSendFileProgress;

        /// <summary>
        /// Brodcast receive progress
        /// </summary>
        public virtual event EventHandler BroadcastReceiveFileProgress;

        /// <summary>
        /// Receive file sucess
        /// </summary>
        public virtual event EventHandler ReceiveFileSucess;

        /// <summary>
        /// Receiver filefailed
        /// </summary>
        public virtual event EventHandler ReceiveFilefailed;

        /// <summary>
        /// Reciever complete
        /// </summary>
        public virtual event EventHandler ReceiveFileSuccessComplete;

        /// <summary>
        /// Send file sucess
        /// </summary>
        public virtual event EventHandler SendFileSucess;

        /// <summary>
        /// Send file failed
        /// </summary>
        public virtual event EventHandler SendFileFailed;

        /// <summary>
        /// Send file sucess callback
        /// </summary>
        public virtual event EventHandler SendFileSucessComplete;

        /// <summary>
        /// Max languge file cout reached
        /// </summary>
        public virtual event EventHandler MaxLanguageReached;

        /// <summary>
        /// Firmware uploadedd succesfully
        /// </summary>
        public virtual event EventHandler FirmwareUploaded;

        /// <summary>
        /// Language file uploadedd succesfully
        /// </summary>
        public virtual event EventHandler<LanguageFileUploadedEventArgs> LanguageFileUploaded;

        /// <summary>
        /// Port data receive error
        /// </summary>
        public virtual event EventHandler PortDataReceiveError;

        /// <summary>
        /// IMEI number arrived
        /// </summary>
        public virtual event EventHandler IMEIArrived;

        /// <summary>
        /// Bootloader callback
        /// </summary>
        public virtual event EventHandler BootLoaderCallback;

        /// <summary>
        /// Verbos callback
        /// </summary>
        public virtual event EventHandler VerboseCallback;

        /// <summary>
        /// Ignore zrs4 disconnect
        /// </summary>
        public virtual event EventHandler IgnoreDeviceZSR4Disconnect;

        /// <summary>
        /// Device busy
        /// </summary>
        public virtual event EventHandler DeviceBusy;

        /// <summary>
        /// Device not busy
        /// </summary>
        public virtual event EventHandler DeviceNotBusy;
        #endregion

        #region Private properties

        /// <summary>
        /// Encoding for teh current device
        /// </summary>
        protected Encoding _encoding;

        /// <summary>
        /// Session MemoryStream
        /// </summary>
        private MemoryStream _sessionStream;

        /// <summary>
        /// Version regular expression object
        /// </summary>
        private Regex _versionRegex;

        /// <summary>
        /// Version match result
        /// </summary>
        private Match _versionMatch = null;

        /// <summary>
        /// Serial number
        /// </summary>
        protected string _serialNumber = null;

        /// <summary>
        /// Device name
        /// </summary>
        private string _name = null;

        /// <summary>
        /// Device firmware
        /// </summary>
        private string _firmware = null;

        /// <summary>
        /// Location directory
        /// </summary>
        private string _locationDirectory = null;

        /// <summary>
        /// Language file
        /// </summary>
        private string _languageFile = null;

        /// <summary>
        /// Configuration file
        /// </summary>
        private string _configurationFile = null;

        /// <summary>
        /// GSM module information
        /// </summary>
        private string _gsmModule = null;

        /// <summary>
        /// IMEI number for this device
        /// </summary>
        private string _IMEI = "";

        /// <summary>
        /// IMSI number for this device
        /// </summary>
        private string _IMSI = null;

        /// <summary>
        /// Response from device
        /// </summary>
        private string _response = null;

        /// <summary>
        /// Device busy status
        /// </summary>
        private bool _isBusy = false;

        /// <summary>
        /// Disposal done
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Device is Connected
        /// </summary>
        private bool _connected = false;

        /// <summary>
        /// Disconnect command handler
        /// </summary>
        private ICommand _disconnectCommandHandler = null;
        #endregion

        #region Protected properties

        /// <summary>
        /// Current operating mode for the device
        /// </summary>
        protected Mode _mode = Mode.Command;

        /// <summary>
        /// Counter for use by derived devices
        /// </summary>
        protected int _counter;
        #endregion

        #region Public properties
        /// <summary>
        /// Device model
        /// </summary>
        abstract public string Model { get; }

        /// <summary>
        /// Receive progress percentage
        /// </summary>
        abstract public double ReceivePercentage { get; set; }

        /// <summary>
        /// Send progress percentage
        /// </summary>
        abstract public double SendPercentage { get; set; }

        /// <summary>
        /// Location directory flag
        /// </summary>
        abstract public bool IsLD { get; set; }

        /// <summary>
        /// Device name
        /// </summary>
        public string Name { get { return _name; } private set { if (value != _name) { _name = value; NotifyPropertyChanged("Name"); } } }

        /// <summary>
        /// Device CurrentMode
        /// </summary>
        public Mode CurrentMode { get { return _mode; } }

        /// <summary>
        /// Device Firmware
        /// </summary>
        public string Firmware { get { return _firmware; } private set { if (value != _firmware) { _firmware = value; NotifyPropertyChanged("Firmware"); } } }

        /// <summary>
        /// Location directory for the device
        /// </summary>
        public string LocationDirectory { get { return _locationDirectory; } private set { if (value != _locationDirectory) { _locationDirectory = value; NotifyPropertyChanged("LocationDirectory"); } } }

        /// <summary>
        /// Language File for the device
        /// </summary>
        public string LanguageFile { get { return _languageFile; } private set { if (value != _languageFile) { _languageFile = value; NotifyPropertyChanged("LanguageFile"); } } }

        /// <summary>
        /// Configuration file for the device
        /// </summary>
        public string ConfigurationFile { get { return _configurationFile; } private set { if (value != _configurationFile) { _configurationFile = value; NotifyPropertyChanged("ConfigurationFile"); } } }

        /// <summary>
        /// GSM Module for the device
        /// </summary>
        public string GSMModule { get { return _gsmModule; } private set { if (value != _gsmModule) { _gsmModule = value; NotifyPropertyChanged("GSMModule"); } } }

        /// <summary>
        /// Device IMEI number
        /// </summary>
        public string IMEI { get { return _IMEI; } private set { if (value != _IMEI) { _IMEI = value; NotifyPropertyChanged("IMEI"); } } }

        /// <summary>
        /// Device IMSI Number
        /// </summary>
        public string IMSI { get { return _IMSI; } private set { if (value != _IMSI) { _IMSI = value; NotifyPropertyChanged("IMSI"); } } }

        /// <summary>
        /// Response from the device
        /// </summary>
        public string Response { get { return _response; } protected set { if (value != _response) { _response = value; NotifyPropertyChanged("Response"); } } }

        /// <summary>
        /// Session log
        /// </summary>
        public string SessionLog
        {
            get
            {
                string sessionText = null;
                // A separate stream over the buffer is read, so reading the log never moves the
                // session stream's position.
                using (MemoryStream ms = new MemoryStream(_sessionStream.GetBuffer()))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    using (StreamReader mReader = new StreamReader(ms))
                    {
                        sessionText = mReader.ReadToEnd();
                    }
                }
                return sessionText;
            }
        }

        /// <summary>
        /// Device busy status
        /// </summary>
        public bool IsBusy { get { return _isBusy; } protected set { if (value != _isBusy) { _isBusy = value; NotifyPropertyChanged("IsBusy"); } } }

        /// <summary>
        /// Disposal done
        /// </summary>
        public bool IsDisposed { get { return _disposed; } }

        /// <summary>
        /// Device encoding
        /// </summary>
        public Encoding DeviceEncoding { get { return _encoding; } set { if (value != _encoding) { _encoding = value; } } }

        /// <summary>
        /// Port is connected to the device
        /// </summary>
        public bool IsConnected { get { return _connected; } private set { if (_connected != value) { _connected = value; } NotifyPropertyChanged("IsConnected"); } }

        /// <summary>
        /// Device serial number
        /// </summary>
        public string SerialNumber { get { return _serialNumber; } }

        /// <summary>
        /// Disconnect command handler
        /// </summary>
        public System.Windows.Input.ICommand DisconnectCommandHandler { get { return _disconnectCommandHandler; } }
        #endregion

        #region Public methods

        /// <summary>
        /// Class Constructor
        /// </summary>
        protected ConnectedPocketDeviceBase(string serialNumber)
        {
            // A device is considered connected from construction on. Open only reports it.
            _serialNumber = serialNumber;
            _mode = Mode.Command;
            _disposed = false;
            _isBusy = false;
            _connected = true;
            _encoding = Encoding.UTF8;
            _sessionStream = new MemoryStream();
            // IgnoreCase lets the labels (LD, LF, GSM, IMEI) match in any case. The pattern is
            // built once per device and reused for every reply.
            _versionRegex = new Regex(VERSION_PATTERN, RegexOptions.Compiled | RegexOptions.IgnoreCase);
            _versionMatch = null;
        }

        /// <summary>
        /// Method for opening port
        /// </summary>
        public void Open()
        {
            if (VerboseCallback != null)
            {
                // The message is passed as the sender with null event args.
                VerboseCallback("Connected.", null);
            }
        }

        /// <summary>
        /// Dummy method
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Abstract method for uploading a file to the device
        /// </summary>
        /// <param name="filePath"></param>
        public abstract void UploadFile(string filePath);

        /// <summary>
        /// Abstract method for getting logs
        /// </summary>
        public abstract void GetLogs(string folderPath);

        /// <summary>
        /// Abstract method for getting logs
        /// </summary>
        public abstract void GetLogs(string folderPath, string[] logCommands);

        /// <summary>
        /// Abstract method for loading config file
        /// </summary>
        /// <param name="filePath"></param>
        public abstract void LoadConfiguration(string filePath);

        /// <summary>
        /// Destructor
        /// </summary>
        ~ConnectedPocketDeviceBase()
        {
            this.Dispose();
        }

        protected abstract void PortDataReceived(IntPtr pCallbackData, byte u8Channel, IntPtr pData, int nDataLength);

        #region Shell process

        protected void SendCommandWorker(string command, bool echoCommand, bool echoResponse)
        {
            Regex shellStart     = new Regex(@"Executing...");
            Match shellStartMatch = null;
            bool  isResponses     = false;
            // The timeout starts only once the process has started. It bounds the read loop, not
            // the process start.
            TimeoutCounter counter = new TimeoutCounter(5000, null);

            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FLASHER_EXE,
                    Arguments = "--usb --snum=" + _serialNumber + " -c=" + command,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            // Killing the flasher ends its output. Together with the Timeout check, this stops the
            // read loop.
            counter.OnTimeout = new Action(() =>
            {
                KillProcess(proc);
            });

            try
            {
                proc.Start();
                List<string> lines = new List<string>();
               
                string response = "";
                counter.Start();

                while (!proc.StandardOutput.EndOfStream && !counter.Timeout)
                {
                    // Each line read waits at least 100 ms, so a long reply spends part of the
                    // timeout in these waits.
                    System.Threading.Thread.Sleep(100);
                    string result = proc.StandardOutput.ReadLine();

                    shellStartMatch = shellStart.Match(result);

                    // The flag is checked before it is set, so the "Executing..." marker line
                    // itself is never collected. Only the lines after it are.
                    if (isResponses)
                    {
                        lines.Add(result);
                    }
                    if (shellStartMatch.Success == true)
                    {
                        isResponses = true;
                    }
                }
                bool outTime = counter.Timeout;

                counter.Stop();

                // Lines are joined with no separator and end with a single newline. For example,
                // "A" and "B" become "AB" plus a newline, so a multi-line reply reaches listeners
                // as one line.
                response = string.Join("", lines.ToArray()) + Environment.NewLine;

                PortDataArrivedEventArgs args = new PortDataArrivedEventArgs(response);
                NotifyPortDataArrived(this, args);
            }
            catch (Exception ex)
            {
                if (PortDataReceiveError != null)
                {
                    PortDataReceiveError(this, null);
                }
            }
        }

        /// <summary>
        /// This overload has no timeout. It blocks the calling thread until the flasher closes its
        /// output, and then hands the joined reply to the callback instead of raising
        /// PortDataArrivedEvent.
        /// </summary>
        protected void SendCommandWorker(string command, Action<string> callback)
        {
            Regex shellStart = new Regex(@"Executing...");
            Match shellStartMatch = null;
            bool isResponses = false;

            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FLASHER_EXE,
                    Arguments = "--usb --snum=" + _serialNumber + " -c=" + command,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };

            string response = null;
            try
            {
                proc.Start();
                List<string> lines = new List<string>();

                while (!proc.StandardOutput.EndOfStream)
                {
                    string result = proc.StandardOutput.ReadLine();

                    // ReadLine returns null at end of stream, and Regex.Match throws on null,
                    // hence the guard. A null collected after the marker counts as empty in
                    // string.Join.
                    if (result != null) shellStartMatch = shellStart.Match(result);

                    if (isResponses)
                    {
                        lines.Add(result);
                    }
                    if (result != null && shellStartMatch.Success == true)
                    {
                        isResponses = true;
                    }
                }

                response = string.Join("", lines.ToArray()) + Environment.NewLine;

                if (callback != null)
                {
                    callback(response);
                }
            }
            catch (Exception ex)
            {
                // A flasher that did not run or could not be read gives the callback an empty
                // reply. One that threw inside the callback has had its reply.
                if (callback != null && response == null)
                {
                    callback(Environment.NewLine);
                }
            }
        }

        /// <summary>
        /// Kill throws InvalidOperationException when the process has already exited. That case is
        /// ignored, so a timeout firing after exit has no effect.
        /// </summary>
        private void KillProcess(Process proc)
        {
            if (proc != null)
            {
                try
                {
                    proc.Kill();
                }
                catch (InvalidOperationException ex)
                {

                }
            }
        }

        /// <summary>
        /// Virtual method for sending a command to the device
        /// </summary>
        /// <param name="command"></param>
        /// <param name="echoCommand">Display the command in the session box</param>
        /// <param name="echoResponse">Display the response in the session box</param>
        public virtual void SendCommand(string command, bool echoCommand, bool echoResponse)
        {
            // Each command runs on its own new thread, so PortDataArrivedEvent is raised on that
            // thread, not the WPF dispatcher. Replies to commands sent close together may arrive
            // in any order.
            Thread thread = new Thread(() => this.SendCommandWorker(command, echoCommand, echoResponse));
            thread.Start();

        }

        public virtual void LoadResponse(string response)
        {
            // The backing fields are set directly, so no PropertyChanged is raised for Response or
            // IsBusy here. The same holds in AppendSession and ClearSession.
            _isBusy = true;
            _response = response;
            _isBusy = false;
        }

        /// <summary>
        ///Append text to the session box
        /// </summary>
        /// <param name="content"></param>
        public virtual void AppendSession(string content)
        {
            _isBusy = true;
            // Content is dropped while _response is null. After construction, nothing is appended
            // until LoadResponse or CommandResponse gives it a value.
            if (!String.IsNullOrEmpty(content)
                && _response != null)
            {
                _response += content;
            }
            _isBusy = false;
        }

        /// <summary>
        /// Clear out the response data in the session box
        /// </summary>
        public virtual void ClearSession()
        {
            _isBusy = true;
            // A null response stays null rather than becoming empty, so later appends are still
            // dropped.
            if (_response != null)
            {
                _response = "";
            }
            _isBusy = false;
        }
        #endregion

        /// <summary>
        /// Function to set device encoding at runtime
        /// </summary>
        /// <param name="newEncoding"></param>
        public void SetDeviceEncoding(Encoding newEncoding)
        {
            _encoding = newEncoding;
        }
        #endregion

        #region IDisposable members
        /// <summary>
        /// Dispose while closing the connection
        /// </summary>
        public void Dispose()
        {
            // Dispose the current session MemoryStream
            _sessionStream.Dispose();
            _sessionStream = null;
            // IsConnected raises PropertyChanged on every assignment, even when the value is
            // unchanged.
            IsConnected = false;
            _disposed = true;
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Handle a response from the device
        /// </summary>
        /// <param name="response"></param>
        /// <param name="count"></param>
        /// <param name="echo"></param>
        protected void CommandResponse(byte[] response, int count, bool echo)
        {
            // Only the first count bytes are decoded, using the current device encoding (UTF8
            // unless changed).
            CommandResponse(_encoding.GetString(response, 0, count), echo);
        }

        /// <summary>
        /// Handle a response from the device
        /// </summary>
        /// <param name="response"></param>
        /// <param name="echo"></param>
        protected void CommandResponse(string response, bool echo)
        {
            // Newlines are stripped so that a multi-line version reply is tested as one string
            // against the anchored pattern. A reply such as "Tracker: FW: 1.2, LD: a, LF: en, GSM:
            // g, IMEI: 12, " gives Name "Tracker", Firmware "1.2", LocationDirectory "a",
            // LanguageFile "en", GSMModule "g" and IMEI "12".
            _versionMatch = _versionRegex.Match(response.Replace(Environment.NewLine, ""));
            if (_versionMatch.Success)
            {
                // An optional group that did not match (CF, IMSI) yields an empty string, not
                // null. Each setter raises PropertyChanged only when the value differs, and _IMEI
                // starts as "", so an empty IMEI group raises nothing for it.
                Name = _versionMatch.Groups["Name"].Value;
                Firmware = _versionMatch.Groups["Firmware"].Value;
                LocationDirectory = _versionMatch.Groups["LocationDirectory"].Value;
                LanguageFile = _versionMatch.Groups["LanguageFile"].Value;
                ConfigurationFile = _versionMatch.Groups["ConfigurationFile"].Value;
                GSMModule = _versionMatch.Groups["GSMModule"].Value;
                IMEI = _versionMatch.Groups["IMEI"].Value;
                IMSI = _versionMatch.Groups["IMSI"].Value;
            }
            if (echo)
            {
                // This goes through the Response setter, so listeners are notified. Appending to a
                // null Response yields just this reply.
                Response += response;
            }
        }

        /// <summary>
        /// Notify Property Changed
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Notify Port Data arrived
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        protected void NotifyPortDataArrived(object sender, PortDataArrivedEventArgs args)
        {
            if (PortDataArrivedEvent != null)
            {
                PortDataArrivedEvent(this, args);
            }
        }
        #endregion

        #region Private methods

        private void Disconnect()
        {
            // Disconnect disposes only when CanDisconnect would return true. The two conditions
            // must stay the same.
            if (_disposed == false && _isBusy == false)
            {
                this.Dispose();
            }
        }

        private bool CanDisconnect()
        {
            if (_disposed == false && _isBusy == false)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion

        #region Enum

        /// <summary>
        /// Operating modes for the modem
        /// </summary>
        public enum Mode
        {
            /// <summary>
            /// The device starts in Command mode.
            /// </summary>
            Command,
            Receive,
            Send
        }
        #endregion
    }
}
