/*
 * Wraps one serial port as a device connection and keeps the fields the device reports about
 * itself as change-notifying properties. The constructor configures and opens the port and hooks
 * its DataReceived event to an abstract handler that derived classes supply. Those handlers pass
 * raw bytes to CommandResponse, which decodes them with the current encoding, parses any version
 * line into Name, Firmware and the other identity properties, and can append the text to Response.
 * Dispose unhooks and closes the port, marks the object disconnected and disposed, and raises
 * change notifications for IsConnected and PortName.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;

namespace Pelvotra.Core
{
    public abstract class ConnectedPelvotraDeviceBase : MarshalByRefObject, IPelvotraDevice, IDisposable
    {
        private string _name;
        private string _firmware;
        private string _locationDirectory;
        private string _languageFile;
        private string _configurationFile;
        private string _gsmModule;
        private string _IMEI;
        private string _IMSI;

        private string _response;
        /// <summary>
        /// Backs SessionLog; it is disposed and set to null in Dispose.
        /// </summary>
        private MemoryStream _sessionStream;

        private bool _isBusy;
        private bool _disposed;
        private bool _connected;

        private ICommand _disconnectCommandHandler;

        public virtual event PropertyChangedEventHandler PropertyChanged;
        public virtual event EventHandler<PortDataArrivedEventArgs> PortDataArrivedEvent;
        public virtual event EventHandler LoadFileCallback;
        public virtual event Action<object, string, string> AppendSessionLog;

        public virtual event EventHandler ReceiveFile;
        public virtual event EventHandler SendFile;

        public virtual event EventHandler BroadcastSendFileProgress;
        public virtual event EventHandler BroadcastReceiveFileProgress;

        public virtual event EventHandler ReceiveFileSucess;
        public virtual event EventHandler ReceiveFilefailed;

        public virtual event EventHandler ReceiveFileSuccessComplete;

        public virtual event EventHandler SendFileSucess;
        public virtual event EventHandler SendFileFailed;

        public virtual event EventHandler SendFileSucessComplete;

        public virtual event EventHandler MaxLanguageReached;
        public virtual event EventHandler FirmwareUploaded;

        public virtual event EventHandler<Auxiliary.LanguageFileUploadedEventArgs> LanguageFileUploaded;
        public virtual event EventHandler<Auxiliary.LanguageFileUploadedEventArgs> FWFileUploaded;

        public virtual event EventHandler PortDataReceiveError;
        public virtual event EventHandler IMEIArrived;
        public virtual event EventHandler BootLoaderCallback;
        public virtual event EventHandler<Core.DeviceTypeDetectedEventArgs> DeviceTypeDetected;

        protected SerialPort _port;

        /// <summary>
        /// Starts as Command; only derived classes change it.
        /// </summary>
        protected Mode _mode;

        protected Encoding _encoding;

        private Regex _versionRegex;
        /// <summary>
        /// Holds the result of the most recent parse, whether or not it succeeded.
        /// </summary>
        private Match _versionMatch;

        /// <summary>
        /// Case-insensitive parse of a version line: Name before the first colon, a labelled
        /// Firmware containing a dot, LD or Landmarks, LF, an optional CF, GSM, a digits-only IMEI,
        /// an optional IMSI and an optional time stamp. For example, "Dev: FW: 1.0, LD: a, LF: b,
        /// GSM: c, IMEI: 123, " gives Name "Dev", Firmware "1.0", LocationDirectory "a",
        /// LanguageFile "b", GSMModule "c", IMEI "123", and empty ConfigurationFile and IMSI.
        /// </summary>
        private const string VERSION_PATTERN = @"^(?:(?<Name>.*):\s?)(?:([\w\s]+)\:\s(?<Firmware>\w*(?:\.\w*)+?),\s?)(?:(LD|Landmarks)\:\s(?<LocationDirectory>.*?(?:,Version\=\d{2}\.\d{2})?),\s?)(?:LF\:\s(?<LanguageFile>.*?),\s?)(?:CF\:\s(?<ConfigurationFile>.*),\s?)?(?:GSM\:\s(?<GSMModule>.*?),\s?)(?:IMEI\:\s(?<IMEI>\d*),\s?)(?:IMSI\:\s(?<IMSI>\d*\w*),\s?)?(?<TimeStamp>\d{2}\:\d{2}\s\w{3}\s\d{1,2})?.*$";

        protected ConnectedPelvotraDeviceBase(string portName)
        {
            // Any exception from building or opening the port propagates, so no instance exists
            // for a port that cannot be used.
            _port = CreatePort(portName);
            _name = null;
            _firmware = null;
            _locationDirectory = null;
            _languageFile = null;
            _configurationFile = null;
            _gsmModule = null;
            // Unlike the other identity fields, IMEI starts as an empty string rather than null.
            _IMEI = "";
            _IMSI = null;

            _mode = Mode.Command;

            _disposed = false;
            _isBusy = false;
            // The device counts as connected from construction until Dispose runs.
            _connected = true;

            _encoding = Encoding.UTF8;

            _sessionStream = new MemoryStream();

            _versionRegex = new Regex(VERSION_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            _versionMatch = null;

            _port.Encoding = _encoding;
            // The handler is attached before the port is opened, so data that arrives as soon as
            // the port opens still reaches PortDataReceived.
            _port.DataReceived += PortDataReceived;

            if (!_port.IsOpen)
            {
                _port.Open();
            }
        }

        [SuppressMessage("Microsoft.Usage", "CA2215:DisposeMethodsShouldCallBaseClassDispose")]
        ~ConnectedPelvotraDeviceBase()
        {
            // Runs only when Dispose was never called; it skips managed cleanup but still marks
            // the object disconnected and disposed and raises change notifications on the
            // finalizer thread.
            Dispose(false);
        }

        public ICommand DisconnectCommandHandler
        {
            get
            {
                return _disconnectCommandHandler;
            }
        }


        public string Name
        {
            get
            {
                return _name;
            }
            private set
            {
                // Each private setter raises PropertyChanged only when the value really changes,
                // so repeated identical version lines produce no notifications.
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public Mode CurrentMode
        {
            get
            {
                return _mode;
            }
        }

        public string Firmware
        {
            get
            {
                return _firmware;
            }
            private set
            {
                if (value != _firmware)
                {
                    _firmware = value;
                    NotifyPropertyChanged("Firmware");
                }
            }
        }

        public string LocationDirectory
        {
            get
            {
                return _locationDirectory;
            }
            private set
            {
                if (value != _locationDirectory)
                {
                    _locationDirectory = value;
                    NotifyPropertyChanged("LocationDirectory");
                }
            }
        }

        public string LanguageFile
        {
            get
            {
                return _languageFile;
            }
            private set
            {
                if (value != _languageFile)
                {
                    _languageFile = value;
                    NotifyPropertyChanged("LanguageFile");
                }
            }
        }

        public string ConfigurationFile
        {
            get
            {
                return _configurationFile;
            }
            private set
            {
                if (value != _configurationFile)
                {
                    _configurationFile = value;
                    NotifyPropertyChanged("ConfigurationFile");
                }
            }
        }

        public string GSMModule
        {
            get
            {
                return _gsmModule;
            }
            private set
            {
                if (value != _gsmModule)
                {
                    _gsmModule = value;
                    NotifyPropertyChanged("GSMModule");
                }
            }
        }

        public string IMEI
        {
            get
            {
                return _IMEI;
            }
            private set
            {
                if (value != _IMEI)
                {
                    _IMEI = value;
                    NotifyPropertyChanged("IMEI");
                }
            }
        }

        public string IMSI
        {
            get
            {
                return _IMSI;
            }
            private set
            {
                if (value != _IMSI)
                {
                    _IMSI = value;
                    NotifyPropertyChanged("IMSI");
                }
            }
        }

        public string PortName
        {
            get
            {
                // Dispose sets _port to null, so after disposal this returns an empty string
                // rather than touching the port.
                if (!IsDisposed)
                {
                    return _port.PortName;
                }

                return "";
            }
        }

        public string Response
        {
            get
            {
                return _response;
            }
            protected set
            {
                if (value != _response)
                {
                    _response = value;
                    NotifyPropertyChanged("Response");
                }
            }
        }

        public string SessionLog
        {
            get
            {
                string s = null;

                // Reads the stream's whole underlying buffer from the start, independent of the
                // stream's current position.
                using (MemoryStream ms = new MemoryStream(_sessionStream.GetBuffer()))
                {
                    ms.Seek(0, SeekOrigin.Begin);

                    using (StreamReader r = new StreamReader(ms))
                    {
                        s = r.ReadToEnd();
                    }
                }

                return s;
            }
        }


        public abstract string Model
        {
            get;
        }

        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }
            protected set
            {
                if (value != _isBusy)
                {
                    _isBusy = value;
                    NotifyPropertyChanged("IsBusy");
                }
            }
        }

        public bool IsDisposed
        {
            get
            {
                return _disposed;
            }
        }

        public Encoding DeviceEncoding
        {
            get
            {
                return _encoding;
            }
            // Changes only the field used for decoding in CommandResponse; the port's own Encoding
            // stays as it was, whereas SetDeviceEncoding updates both.
            set
            {
                if (value != _encoding)
                {
                    _encoding = value;
                }
            }
        }

        public bool IsConnected
        {
            get { return _connected; }
            // Raises the notification on every assignment, even when the value is unchanged, so
            // Dispose always reports IsConnected.
            private set
            {
                if (_connected != value)
                {
                    _connected = value;
                }

                NotifyPropertyChanged("IsConnected");
            }
        }

        public SerialPort Port
        {
            get
            {
                return _port;
            }
        }
	
	    public abstract double ReceivePercentage { get; set; }
	
	    public abstract double SendPercentage { get; set; }
	
	    public abstract bool IsLD { get; set; }

        public virtual void SendCommand(string command, bool echoCommand, bool echoResponse)
        {
            try
            {
                // Bytes are built with UTF-8 and the port's NewLine ("\r\n" from CreatePort) and
                // written raw, so DeviceEncoding does not affect outgoing commands.
                byte[] data = System.Text.Encoding.UTF8.GetBytes(string.Format("{0}{1}", command, Port.NewLine));
                _port.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                // Write failures, including the 500 ms write timeout, are logged and swallowed, so
                // callers get no signal that the command was not sent.
                Auxiliary.Helper.LogErrorEvent(ex);
            }
        }

        public abstract void UploadFile(string filePath);

        public abstract void GetLogs(string folderPath);

        public abstract void GetLogs(string folderPath, string[] logCommands);

        public abstract void LoadConfiguration(string filePath);

        public virtual void LoadResponse(string response)
        {
            // Writes the fields directly, so neither IsBusy nor Response raises PropertyChanged
            // here.
            _isBusy = true;

            _response = response;

            _isBusy = false;
        }

        public virtual void AppendSession(string content)
        {
            _isBusy = true;

            // Content is appended only after Response has been given a value by LoadResponse or an
            // echoed reply; while it is null, appended text is dropped.
            if (!string.IsNullOrEmpty(content) && _response != null)
            {
                _response += content;
            }

            _isBusy = false;
        }

        public virtual void ClearSession()
        {
            _isBusy = true;

            // A null response stays null, so a cleared session is an empty string only if text had
            // already been set.
            if (_response != null)
            {
                _response = "";
            }

            _isBusy = false;
        }

        public void SetDeviceEncoding(Encoding newEncoding)
        {
            _port.Encoding = newEncoding;
            _encoding = newEncoding;
        }

        public void Dispose()
        {
            Dispose(true);
            // Managed cleanup has been done, so the finalizer would add nothing.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The guard stops resources from being released twice, but the state updates below run
            // on every call, so each repeated Dispose raises the notifications again.
            if (!_disposed)
            {
                if (disposing)
                {
                    try
                    {
                        //Dispose the managed resources
                        _sessionStream.Dispose();
                        _sessionStream = null;

                        // The handler is unhooked before the port closes, so PortDataReceived does
                        // not run against a closing or null port.
                        _port.DataReceived -= PortDataReceived;

                        if (_port.IsOpen)
                        {
                            _port.Close();
                        }

                        _port.Dispose();
                        _port = null;
                    }
                    catch (IOException)
                    {
                        // An IOException while closing is swallowed after a one-second pause;
                        // _port may then still be set, yet the object is still marked disposed.
                        Thread.Sleep(1000);
                    }
                }
            }

            IsConnected = false;
            _disposed = true;

            NotifyPropertyChanged("PortName");
        }

        protected abstract void PortDataReceived(object sender, SerialDataReceivedEventArgs e);

        protected void CommandResponse(byte[] response, int count, bool echo)
        {
            // Decodes only the first count bytes with the current device encoding, so a partly
            // filled read buffer adds no trailing garbage.
            CommandResponse(_encoding.GetString(response, 0, count), echo);
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void NotifyPortDataArrived(object sender, PortDataArrivedEventArgs args)
        {
            if (PortDataArrivedEvent != null)
            {
                // The sender argument is ignored and this instance is raised as the sender
                // instead.
                PortDataArrivedEvent(this, args);
            }
        }

        private static SerialPort CreatePort(string portName)
        {
            SerialPort port = null;
            SerialPort tmpPort = null;

            try
            {
                // Called before the SerialPort object exists, with only the port name.
                SerialPortFixer.Fix(portName);

                // 115200 baud, 8 data bits, no parity and one stop bit, with 500 ms read and write
                // timeouts.
                tmpPort = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);

                tmpPort.Encoding = Encoding.UTF8;
                tmpPort.NewLine = "\r\n";
                tmpPort.ReadTimeout = 500;
                tmpPort.WriteTimeout = 500;

                // Handing ownership to port and clearing tmpPort keeps the finally block from
                // disposing a fully configured port, while a port left half-configured by an
                // exception is disposed.
                port = tmpPort;
                tmpPort = null;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (tmpPort != null)
                {
                    tmpPort.Dispose();
                }
            }

            return port;
        }

        private void CommandResponse(string response, bool echo)
        {
            _versionMatch = _versionRegex.Match(response);

            // On a failed match no identity property changes, so earlier values survive unrelated
            // output; on success all eight are overwritten, and a missing optional group yields an
            // empty string.
            if (_versionMatch.Success)
            {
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
                // Goes through the setter, so listeners see each echoed chunk; appending to a null
                // Response simply yields the chunk.
                Response += response;
            }
        }

        private void Disconnect()
        {
            // Does nothing while busy or already disposed; this is the same condition that
            // CanDisconnect reports.
            if (!_disposed && !_isBusy)
            {
                Dispose();
            }
        }

        private bool CanDisconnect()
        {
            if (!_disposed && !_isBusy)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Command is the initial state set by the constructor; CurrentMode exposes it read-only.
        /// </summary>
        public enum Mode
        {
            Command,
            Receive,
            Send
        };
    }
}
