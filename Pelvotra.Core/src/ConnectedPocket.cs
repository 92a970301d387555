/*
 * Drives one pocket device through the native HID library wrapped by Navigil and through an
 * external flasher program. SendCommand opens the native connection on demand and sends text.
 * Replies come back in chunks through RawDataCallback; 1.5 s after the first chunk they are joined
 * and raised as the port-data event. The configuration and pre-download queues listen to that
 * event and send their next command on each reply. Firmware and landmark uploads and log downloads
 * close the native connection, run the flasher, and judge success by a "Ready," line in its
 * output. Most steps are chained as delayed callbacks through _sleepAction.BeginInvoke, so they
 * run on another thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Pelvotra.Auxiliary;
using Pelvotra.Core;

namespace Pelvotra.Core
{
    //This class defines the pocket device class
    public sealed class ConnectedPocket : ConnectedPocketDeviceBase
    {
        /// <summary>
        /// Extensions are compared against the upper-cased extension of the given path, so ".enc"
        /// and ".Ldb" match these as well.
        /// </summary>
        private const string FW_EXTENSION = ".ENC";
        private const string LANDMARK_EXTENSION = ".LDB";
        private const string FW_UPLOAD_SUCCESS = @"^Ready,\w";
        private const string FW_PROGRAMMING_STARTED = @"^Programming firmware started";

        /// <summary>
        /// Bytes per second. UploadLDBCallbackNoRetry uses UploadSpeed for its timeout only when it
        /// is above this value; otherwise it uses 1333.
        /// </summary>
        private const double MIN_UPLOAD_SPEED = 600;

        #region Private Members
        private MemoryStream _receiveStream; //stream to hold the received file
        private Queue<Byte[]> _sendQueue; //queue of bytes to send to the device
        /// <summary>
        /// Filled by LoadConfiguration and emptied one line per reply by SendNextConfigurationLine.
        /// </summary>
        private Queue<string> _configQueue; //queue of commands to be sent to the device

        private Regex _versionRegex;
        /// <summary>
        /// Blocks for the given number of milliseconds. Calling BeginInvoke on it gives a one-shot
        /// delayed callback, and the AsyncState object carries that callback's argument.
        /// </summary>
        private Action<int> _sleepAction;
        private string _filePath;
        private string _languageFilePath;
        private int _readSize; //number of bytes read in from a file to send
        private int _bytesRead; //total number of bytes read in from a file to send
        private int _sendPacketCount;
        private int _sendFileSize;
        private double _sendProcessedSize;
        private double _sendPercentage;
        private int _errors;
        private Byte _sequenceNumber;
        private bool _sendStarted;
        private bool _isBIN;
        private bool _isLF;
        private bool _isBootLoaderMode;
        private bool _isDownloading;
        private bool _isUploading;
        private bool _isLD;
        private bool _echoResponse;
        private double _receiveSize; //the total expected size of the file to receive in bytes
        private double _receiveProcessedSize;
        private double _receivePercentage;
        private double _uploadSpeed; //speed of upload
        private string _previousIMEI;
        private string _downloadSuffix;
        private bool _isDLLConnected;

        /// <summary>
        /// The delegates are held in fields so they stay reachable while the native library holds
        /// pointers to them. A delegate collected by the garbage collector would leave the native
        /// side calling freed code.
        /// </summary>
        private Navigil.RegisterEventCallbackDelegate _eventCallback;
        private Navigil.RegisterRawDataCallbackDelegate _rawDataCallback;
        /// <summary>
        /// Set only by Open and Close. It lets repeated Open or Close calls return true without
        /// touching the native library.
        /// </summary>
        private bool _isConnectionOpen;
        /// <summary>
        /// Holds reply chunks from RawDataCallback until RawDataReceived drains and joins them.
        /// </summary>
        private Queue<string> _rawDataBuffer;
        /// <summary>
        /// True from the first chunk of a burst until RawDataReceived has drained it. This keeps
        /// one delayed drain scheduled per burst.
        /// </summary>
        private bool _rawDataCallbackTriggered; 

        /// <summary>
        /// Sent in this order by ProcessPredownloadQueue and PreDownloadCommandsCallback, one
        /// command per reply.
        /// </summary>
        private string[] _preDownloadLogsCommands;
        /// <summary>
        /// Non-null only while a pre-download run is in progress. PreDownloadCommandsCallback does
        /// nothing once it is null.
        /// </summary>
        private Queue<string> _preDownloadLogsCommandQueue;

        /// <summary>
        /// RegisterCallbackData allocates _pCallbackDataSize bytes here, and the callbacks copy
        /// that many bytes out. The size must be set first; ConfigureConnection sets it to 1024.
        /// </summary>
        protected IntPtr _pCallbackData; 
        protected int _pCallbackDataSize;
        #endregion

        #region Events
        public override event EventHandler ReceiveFile;
        public override event EventHandler SendFile;
        public override event EventHandler BroadcastSendFileProgress;
        public override event EventHandler BroadcastReceiveFileProgress;
        public override event EventHandler ReceiveFileSucess;
        public override event EventHandler SendFileSucess;
        public override event EventHandler<LanguageFileUploadedEventArgs> LanguageFileUploaded;
        public override event EventHandler SendFileFailed;
        public override event EventHandler MaxLanguageReached; //Event triggered when the limit of languages is reached
        public override event EventHandler PortDataReceiveError;
        public override event EventHandler IMEIArrived;
        public override event EventHandler BootLoaderCallback; //Event the pocket is in BootLoader            
        public override event EventHandler VerboseCallback;      //Event for Verbose Arrived
        public override event EventHandler IgnoreDeviceZSR4Disconnect; //Event to trigger when ZSR4 called, which is triggered after application programming is done
        public override event EventHandler DeviceBusy; //Event triggered when the device is busy and can't process any more commands
        public override event EventHandler DeviceNotBusy; //Event triggered when the device was previously busy but is now free to process other commands
        /// <summary>
        /// A one-shot subscription used by SendCommandWorkerDLL. RawDataReceived raises it with the
        /// joined reply, and the flag and string below carry that reply back to the waiting method.
        /// </summary>
        private event EventHandler _sendCommandWorkerDLLCallback;
        private bool _sendCommandWorkerResponseReceived;
        private String _sendCommandWorkerResponse;
        #endregion

        #region VB Event Definitions

        /// <summary>
        /// Raised by EventCallback, one event for each native event code, always with this object
        /// as sender and null arguments.
        /// </summary>
        public event EventHandler EventConnected;
        public event EventHandler EventDisconnected;
        public event EventHandler EventConnectionLost;
        public event EventHandler EventReprogFirmwareOk;
        public event EventHandler EventReprogFirmwareFailed;
        public event EventHandler EventWrtFromFileOk;
        public event EventHandler EventWrtFromFileFailed;
        public event EventHandler EventReadToFileOk;
        public event EventHandler EventReadToFileFailed;
        public event EventHandler EventReprogBootloaderOk;
        public event EventHandler EventReprogBootloaderFailed;
        public event EventHandler EventMotionSensorDataUpdate;    

        #endregion

        /// <summary>
        /// Starts with the connection closed, no transfer or queue in progress, and the native
        /// callbacks wrapped in delegates. Nothing is opened until a command or upload needs it.
        /// </summary>
        public ConnectedPocket(string serialNumber)
            : base(serialNumber)
        {
            _receiveStream = null;
            _sendQueue = null;
            _configQueue = null;

            _isConnectionOpen = false;
            _eventCallback = new Navigil.RegisterEventCallbackDelegate(EventCallback);
            _rawDataCallback = new Navigil.RegisterRawDataCallbackDelegate(RawDataCallback);
            _rawDataBuffer = new Queue<string>();
            _rawDataCallbackTriggered = false;
            _preDownloadLogsCommandQueue = null;
            // Sent in this order before the log files when a download list starts with the
            // pre-download entry.
            _preDownloadLogsCommands = new string[] { "VERSION", "STATUS", "SETTINGS", "LU,ALL", "STATUS,CONTACT", "PARAM,SHOW", "SYSREG,SHOW" };

            _filePath = null;
            _readSize = 0;
            _bytesRead = 0;
            _sendPacketCount = 0;
            _sendFileSize = 0;
            _sendProcessedSize = 0;
            _sendPercentage = 0;
            _errors = 0;
            _sequenceNumber = 0;
            _receiveSize = 0;
            _receiveProcessedSize = 0;
            _receivePercentage = 0;
            _sendStarted = false;
            _isBIN = false;
            _isLF = false;
            _languageFilePath = "";
            _isBootLoaderMode = false;
            _isDownloading = false;
            _isUploading = false;
            _echoResponse = true;
            _previousIMEI = "";
            _downloadSuffix = "";
            _sendCommandWorkerResponseReceived = false;
            _sendCommandWorkerResponse = "";

            _sleepAction = (time) =>
            {
                Thread.Sleep(time);
            };
            // VERSION_PATTERN comes from the base class.
            _versionRegex = new Regex(VERSION_PATTERN);

            _isDLLConnected = false;
        }

        /// <summary>
        /// Returns true at once if the connection is already open. Otherwise it initialises the
        /// library, registers the callbacks and connects by serial number. Success requires both a
        /// successful init and status 0; any other outcome sends a message to VerboseCallback and
        /// returns false.
        /// </summary>
        private bool Open()
        {
            if (!_isConnectionOpen)
            {
                int status = 0;
                bool inited = true;

                inited = Navigil.Init();
                if (inited)
                {
                    RegisterPocketCallbacks();
                    // The serial is encoded as UTF-8, converted to UTF-16 bytes, then decoded as
                    // UTF-8 again. For serial "AB" this gives bytes 41 00 42 00, read back as
                    // "A\0B\0", with a NUL after each ASCII character.
                    byte[] b = Encoding.UTF8.GetBytes(this._serialNumber);
                    byte[] converted = Encoding.Convert(Encoding.UTF8, Encoding.Unicode, b);
                    String tempSerialId = Encoding.UTF8.GetString(converted);

                    // Only status 0 counts as connected below.
                    status = Navigil.NVGHID_Connect(10411, 544, tempSerialId);
                }

                if (inited && status == 0)
                {
                    _isConnectionOpen = true;
                    return true;
                }
                else
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("Cannot open connection. Try again later.", null);
                    }

                    return false;
                }
            }
            else return true;
        }

        /// <summary>
        /// Returns true if already closed. Otherwise it disconnects, and only when the library
        /// reports status 0 does it unregister the callbacks, freeing the callback buffer, and mark
        /// the connection closed.
        /// </summary>
        private bool Close()
        {
            if (_isConnectionOpen)
            {
                int status = Navigil.NVGHID_Disconnect();
                if (status == 0)
                {
                    UnregisterPocketCallbacks();
                    _isConnectionOpen = false;
                    return true;
                }
                else
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("Cannot close connection. Try again later.", null);
                    }
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Zero-length data and streaming-channel data are ignored. Each other chunk has its
        /// leading newline characters stripped and is queued. The first chunk of a burst schedules
        /// RawDataReceived 1500 ms later, so chunks "\r\nOK" and "\r\nDONE" arriving within that
        /// window are delivered as one reply, "OKDONE".
        /// </summary>
        private void RawDataCallback(IntPtr pCallbackData, Byte u8Channel, IntPtr pData, Int32 nDataLength)
        {
            if (nDataLength > 0 && u8Channel != (int)NVGHID_CHANNEL_E.NVGHID_CHANNEL_STREAMING)
            {
                byte[] callbackData = new byte[_pCallbackDataSize];
                byte[] responseData = new byte[nDataLength];
                // Copies _pCallbackDataSize bytes from the callback pointer, so the buffer
                // registered with the library must be at least that large.
                Marshal.Copy(pCallbackData, callbackData, 0, _pCallbackDataSize);
                Marshal.Copy(pData, responseData, 0, nDataLength);
                String okstr = System.Text.Encoding.UTF8.GetString(callbackData);
                String response = System.Text.Encoding.UTF8.GetString(responseData);
                response = response.TrimStart(System.Environment.NewLine.ToCharArray());
                _rawDataBuffer.Enqueue(response);
                if (!_rawDataCallbackTriggered)
                {
                    // The flag is set right after scheduling, so chunks arriving during the 1.5 s
                    // wait only join the queue.
                    _sleepAction.BeginInvoke(1500, new AsyncCallback(RawDataReceived), null);
                    _rawDataCallbackTriggered = true;
                }
            }
        }

        /// <summary>
        /// Subscribes a one-shot handler, then polls every 200 ms for up to 5000 ms for the next
        /// reply that RawDataReceived hands to the private event. If a reply arrives, it is passed
        /// to callback. On timeout the handler is removed and callback is never called.
        /// </summary>
        private void SendCommandWorkerDLL(String command, Action<String> callback)
        {
            _sendCommandWorkerDLLCallback += new EventHandler(SendCommandWorkerDLLCallbackMethod);

            var timeout = 5000;
            var timeoutCounter = new TimeoutCounter(timeout, null);
            timeoutCounter.Start();
            while (!_sendCommandWorkerResponseReceived && !timeoutCounter.Timeout)
            {
                Thread.Sleep(200);
            }
            if (timeoutCounter.Timeout)
            {
                // Delegate removal matches by target and method, so this new instance removes the
                // handler added above and a late reply cannot set the flag.
                _sendCommandWorkerDLLCallback -= new EventHandler(SendCommandWorkerDLLCallbackMethod);
            }
            timeoutCounter.Stop();
            var responseReceived = _sendCommandWorkerResponseReceived;
            // The flag is cleared before callback runs, so the next call starts waiting from a
            // clean state.
            _sendCommandWorkerResponseReceived = false;
            if (responseReceived)
            {
                if (callback != null)
                {
                    callback.Invoke(_sendCommandWorkerResponse);
                }
            }
        }

        /// <summary>
        /// Stores the reply for SendCommandWorkerDLL, sets its flag and unsubscribes itself, so
        /// each subscription takes exactly one reply.
        /// </summary>
        private void SendCommandWorkerDLLCallbackMethod(Object log, EventArgs args)
        {
            _sendCommandWorkerResponse = (String)log;
            _sendCommandWorkerResponseReceived = true;
            _sendCommandWorkerDLLCallback -= new EventHandler(SendCommandWorkerDLLCallbackMethod);
        }

        /// <summary>
        /// Joins every queued chunk in arrival order. The reply goes first to a waiting
        /// SendCommandWorkerDLL, if any, and then to the port-data event that the configuration and
        /// pre-download queues listen to.
        /// </summary>
        private void RawDataReceived(IAsyncResult result)
        {
            String response = "";
            while (_rawDataBuffer.Count > 0)
            {
                response += _rawDataBuffer.Dequeue();
            }

            PortDataArrivedEventArgs args = new PortDataArrivedEventArgs(response);

            if (_sendCommandWorkerDLLCallback != null)
            {
                _sendCommandWorkerDLLCallback(response, null);
            }
            NotifyPortDataArrived(this, args);

            // Cleared last, so the next chunk to arrive schedules a fresh drain.
            _rawDataCallbackTriggered = false;
        }

        /// <summary>
        /// The callback buffer is allocated and registered before the raw-data callback, so the
        /// first callback already has a valid buffer to copy from.
        /// </summary>
        private void RegisterPocketCallbacks()
        {
            RegisterCallbackData();
            RegisterRawDataCallback();
        }

        private void UnregisterPocketCallbacks()
        {
            UnregisterCallbackData();
            UnregisterRawDataCallback();
        }

        /// <summary>
        /// Allocates unmanaged memory of the current _pCallbackDataSize and hands its pointer to
        /// the library. UnregisterCallbackData frees it when Close succeeds.
        /// </summary>
        private void RegisterCallbackData()
        {
            _pCallbackData = Marshal.AllocHGlobal(_pCallbackDataSize);
            Navigil.NVGHID_RegisterCallbackData(_pCallbackData);
        }

        private void UnregisterCallbackData()
        {
            Marshal.FreeHGlobal(_pCallbackData);
        }

        private void RegisterRawDataCallback()
        {
            Navigil.NVGHID_RegisterRawDataCallback(_rawDataCallback);
        }

        private void UnregisterRawDataCallback()
        {
        }

        private void RegisterEventCallback()
        {
        }

        private void UnregisterEventCallback()
        {
        }

        /// <summary>
        /// Maps each native event code to the matching public event. Codes with no case are
        /// ignored. The callback buffer is copied only when the pointer is non-zero, and the code
        /// is always written to the console.
        /// </summary>
        private void EventCallback(IntPtr pCallbackData, int nEvent)
        {
            if (pCallbackData != IntPtr.Zero)
            {
                byte[] callbackData = new byte[_pCallbackDataSize];
                Marshal.Copy(pCallbackData, callbackData, 0, _pCallbackDataSize);
                String okstr = System.Text.Encoding.UTF8.GetString(callbackData);
            }
            Console.WriteLine("nEvent : " + nEvent);
            switch (nEvent)
            {
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_CONNECTED:
                    if (EventConnected != null)
                        EventConnected(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_DISCONNECTED:
                    if (EventDisconnected != null)
                        EventDisconnected(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_CONN_LOST:
                    if (EventConnectionLost != null)
                        EventConnectionLost(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_REPROG_FW_DONE_OK:
                    if (EventReprogFirmwareOk != null)
                        EventReprogFirmwareOk(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_REPROG_FW_DONE_FAILED:
                    if (EventReprogFirmwareFailed != null)
                        EventReprogFirmwareFailed(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_WRT_FROM_FILE_OK:
                    if (EventWrtFromFileOk != null)
                        EventWrtFromFileOk(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_WRT_FROM_FILE_FAILED:
                    if (EventWrtFromFileFailed != null)
                        EventWrtFromFileFailed(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_READ_TO_FILE_OK:
                    if (EventReadToFileOk != null)
                        EventReadToFileOk(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_READ_TO_FILE_FAILED:
                    if (EventReadToFileFailed != null)
                        EventReadToFileFailed(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_REPROG_BL_DONE_OK:
                    if (EventReprogBootloaderOk != null)
                        EventReprogBootloaderOk(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_REPROG_BL_DONE_FAILED:
                    if (EventReprogBootloaderFailed != null)
                        EventReprogBootloaderFailed(this, null);
                    break;
                case (int)Navigil.NVGHID_EVENT_CALLBACK_E.NVGHID_EVENT_CALLBACK_MOTN_SENSR_DATA_UPDT:
                    if (EventMotionSensorDataUpdate != null)
                        EventMotionSensorDataUpdate(this, null);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Copies the callback buffer, reads the message structure at psMsg, and prints the first
        /// payload byte and the header fields to the console.
        /// </summary>
        private void OsalMsgCallback(IntPtr pCallbackData, IntPtr psMsg, uint rStatus)
        {
            byte[] callbackData = new byte[_pCallbackDataSize];
            
            Console.WriteLine("--------------------------------------------");
            Console.WriteLine("Osal Msg Callback");
            Marshal.Copy(pCallbackData, callbackData, 0, _pCallbackDataSize);
            String okstr = System.Text.Encoding.UTF8.GetString(callbackData);
            Navigil.tsOsalMsg pMessage = (Navigil.tsOsalMsg)Marshal.PtrToStructure(psMsg, typeof(Navigil.tsOsalMsg));
            Console.WriteLine("au8Payload: " + pMessage.au8Payload[0]);
            Console.WriteLine("sHeader.u16MsgId: " + pMessage.sHeader.u16MsgId);
            Console.WriteLine("sHeader.u16Source: " + pMessage.sHeader.u16Source);
            Console.WriteLine("sHeader.u16Destination: " + pMessage.sHeader.u16Destination);
            Console.WriteLine("sHeader.u16SizeofOsalMsg: " + pMessage.sHeader.u16SizeofOsalMsg);
            Console.WriteLine();
            
        }

        public override String Model
        {
            get { return "T23"; }
        }

        /// <summary>
        /// PropertyChanged is raised on every set, even when the value does not change, so progress
        /// listeners see each update.
        /// </summary>
        public override double ReceivePercentage
        {
            get { return this._receivePercentage; }
            set 
            { 
                if (this._receivePercentage != value)
                {
                    this._receivePercentage = value;
                }

                this.NotifyPropertyChanged("ReceivePercentage");
            }
        }

        /// <summary>
        /// Like ReceivePercentage, this raises the notification on every set.
        /// </summary>
        public override double SendPercentage
        {
            get { return this._sendPercentage; }
            set 
            { 
                if (this._sendPercentage != value)
                {
                    this._sendPercentage = value;
                }
                NotifyPropertyChanged("SendPercentage");
            }
        }

        /// <summary>
        /// Bytes per second. It feeds the landmark upload timeout only when it is above
        /// MIN_UPLOAD_SPEED.
        /// </summary>
        public double UploadSpeed
        {
            get { return _uploadSpeed; }
            set
            {
                _uploadSpeed = value;
                NotifyPropertyChanged("UploadSpeed");
            }
        }
        
        public override bool IsLD
        {
            get { return this._isLD; }
            set 
            { 
                if(this._isLD != value)
                {
                    this._isLD = value;
                }

                NotifyPropertyChanged("IsLD");
            }
        }

        /// <summary>
        /// True while a firmware or landmark flasher process runs. It is cleared after the output
        /// loop ends, and also on an exception during a firmware upload.
        /// </summary>
        public bool IsUploading
        {
            get { return _isUploading; }
            private set
            {
                _isUploading = value;
                NotifyPropertyChanged("IsUploading");
            }
        }

        /// <summary>
        /// Opens the native connection if needed, then sends the text. The reply does not come back
        /// as a return value; it arrives later through RawDataCallback and the port-data event.
        /// </summary>
        public override void SendCommand(string command, bool echoCommand, bool echoResponse)
        {
            this.Open();
            Navigil.SendRawData(command);
        }
        
        public void UploadFile(string filePath, string command)
        {
            
        }

        public void AutoUploadFile(string filePath)
        {
        }

        /// <summary>
        /// Chooses the work by extension. For ".ENC" it closes the native connection and starts the
        /// firmware flasher 1 s later. For ".LDB" it runs UploadRawLDBFile 1 s later, which waits
        /// another second. Any other extension does nothing, and exceptions, including from a null
        /// path, are swallowed. For example, "map.ldb" upper-cases to ".LDB" and takes the landmark
        /// path.
        /// </summary>
        public override void UploadFile(string filePath)
        {
            try
            {
                string ext = Path.GetExtension(filePath).ToUpperInvariant();
                if (ext == FW_EXTENSION)
                {
                    Close();
                    _sleepAction.BeginInvoke(1000, new AsyncCallback(UploadFWCallbackNoRetry), filePath);
                }
                else if (ext == LANDMARK_EXTENSION)
                {
                    _sleepAction.BeginInvoke(1000, new AsyncCallback(this.UploadRawLDBFile), filePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the native connection, then passes the same path on to UploadLDBCallbackNoRetry
        /// after a further 1 s.
        /// </summary>
        private void UploadRawLDBFile(IAsyncResult result)
        {
            this.Close();

            String ldbFilePath = (String)result.AsyncState;

            _sleepAction.BeginInvoke(1000, new AsyncCallback(UploadLDBCallbackNoRetry), ldbFilePath);
        }

        /// <summary>
        /// Sends a fixed command up to 5 times until its reply passes VerifyPocketFileEncryption.
        /// After each failed attempt it raises IgnoreDeviceZSR4Disconnect and waits 2 s, but only
        /// when that event has a subscriber. It then sends "zsr4" and waits 5 s. An exception ends
        /// the loop and returns the result so far.
        /// </summary>
        private bool ConfigurePocketFileEncryption()
        {
            this.Close();

            if (this.VerboseCallback != null)
            {
                this.VerboseCallback("Configuring pocket file encryption.", null);
            }

            var fileEncryptionSuccess = false;

            var commandRetryCount = 5;
            var noOfAttempts = 0;
            string command;

            try
            {
                do
                {
                    command = "zut70340000";
                    // The lambda sets the result only if SendCommandWorker hands it a reply.
                    // Without one, the flag stays false and the loop retries.
                    SendCommandWorker(command, (response) =>
                    {
                        fileEncryptionSuccess = VerifyPocketFileEncryption(response);
                    });

                    if (!fileEncryptionSuccess)
                    {
                        if (this.IgnoreDeviceZSR4Disconnect != null)
                        {
                            this.IgnoreDeviceZSR4Disconnect(1, null);
                            Thread.Sleep(2000);
                        }
                        this.SendCommandWorker("zsr4", null);
                        Thread.Sleep(5000);
                    }

                    noOfAttempts++;

                } while (!fileEncryptionSuccess && noOfAttempts < commandRetryCount);
            }
            catch (Exception)
            {
            }

            return fileEncryptionSuccess;
        }

        /// <summary>
        /// Returns true when "E29 E28" appears anywhere in the response, because the pattern is not
        /// anchored at the start and ".*$" accepts any remainder. Null, empty or unmatched input
        /// gives false.
        /// </summary>
        private bool VerifyPocketFileEncryption(string response)
        {
            try
            {
                if (!string.IsNullOrEmpty(response))
                {
                    var pattern = @"E29 E28.*$";
                    var regex = new Regex(pattern);
                    var match = regex.Match(response);

                    return match.Success;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Writes Navigil.LD_HEADER followed by the file's bytes to a temp file with the same name
        /// and returns that temp path. A 4-byte header and a 10-byte file give 14 bytes, with the
        /// file data starting at offset 4.
        /// </summary>
        private String CreateRawLDBFile(String filePath)
        {
            byte[] outfileBytes;
            byte[] ldbFileBytes = File.ReadAllBytes(filePath);
            String fileName = Path.GetFileName(filePath);
            String outPath = Helper.GenerateTempFilePath(fileName);
            var outFileByteLength = Navigil.LD_HEADER.Length + ldbFileBytes.Length;
            outfileBytes = new byte[outFileByteLength];
            Buffer.BlockCopy(Navigil.LD_HEADER, 0, outfileBytes, 0, Navigil.LD_HEADER.Length);
            Buffer.BlockCopy(ldbFileBytes, 0, outfileBytes, Navigil.LD_HEADER.Length, ldbFileBytes.Length);

            if (this.VerboseCallback != null)
            {
                this.VerboseCallback("Preprocessing landmark file.", null);
            }

            using (var file = System.IO.File.Create(outPath, outfileBytes.Length))
            {
                file.Write(outfileBytes, 0, outfileBytes.Length);
            }

            return outPath;
        }

        /// <summary>
        /// Runs the flasher on the landmark file with a size-based timeout. The timeout is file
        /// size divided by bytes per second, in ms. For example, 200000 bytes at the default 1333
        /// B/s gives about 150037 ms. "Ready," in the output means success. On success it raises
        /// SendFileSucess and writes the header 4 s later; on failure it raises SendFileFailed.
        /// </summary>
        private void UploadLDBCallbackNoRetry(IAsyncResult result)
        {
            this.Close();

            String filePath = (String)result.AsyncState;
            Regex readyRegex = new Regex("Ready,");
            Match readyMatch = null;

            String processingReg = "Processing...";
            Regex processingRegex = new Regex(processingReg);
            Match processingMatch = null;

            String connectingReg = "Connecting...";
            Regex connectingRegex = new Regex(connectingReg);
            Match connectingMatch = null;

            String enumeratingReg = "Enumerating...";
            Regex enumeratingRegex = new Regex(enumeratingReg);
            Match enumeratingMatch = null;

            String errorReg = @"Operation\wfailed,\werror\wcode\w80";
            Regex errorRegex = new Regex(errorReg);
            Match errorMatch = null;
            bool success = false;

            int noOfAttempts = 0;
            
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
            double fileSize = fileInfo.Length;
            double bytesPerSecond = 1333;
            // The stored speed replaces the default only when above 600 B/s. At 500 B/s the 1333
            // default still applies.
            if (_uploadSpeed > 0 && _uploadSpeed > MIN_UPLOAD_SPEED)
            {
                bytesPerSecond = _uploadSpeed;
            }
            double timeout = fileSize / bytesPerSecond;
            timeout *= 1000;

            TimeoutCounter timeoutCounter = new TimeoutCounter((int)timeout, null);

            if (VerboseCallback != null)
            {
                VerboseCallback("Starting Landmark Upload", null);
            }

            // The file path is quoted so paths with spaces pass as one argument. The process runs
            // in the assembly's folder with its output redirected for the loop below.
            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FLASHER_EXE,
                    Arguments = "--usb --snum=" + _serialNumber + " --addr=70580032 --write=\"" + filePath + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Helper.GetDirectoryOfAssembly()
                }
            };
            // On timeout the process is killed, which ends its output stream and so ends the read
            // loop.
            timeoutCounter.OnTimeout = () =>
            {
                KillProcess(proc);
            };
            IsUploading = true;
            if (this.BroadcastSendFileProgress != null)
            {
                this.BroadcastSendFileProgress(filePath, null);
            }

            proc.Start();
            timeoutCounter.Start();
            // ReadLine blocks until the flasher prints or exits, so the timeout counter is the
            // only thing that stops a stalled run. Because "." matches any character,
            // "Processing..." matches "Processing" followed by any three characters.
            while (!proc.StandardOutput.EndOfStream && !timeoutCounter.Timeout)
            {
                string line = proc.StandardOutput.ReadLine();
                readyMatch = readyRegex.Match(line);
                if (readyMatch.Success == true)
                {
                    success = true;
                }

                processingMatch = processingRegex.Match(line);
                if (processingMatch.Success == true)
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("Processing Landmark Upload...", null);
                    }
                    // Progress lines reset the counter, to 60000 ms on a Processing line and 10000
                    // ms on a Connecting or Enumerating line, so the run is cut short only when
                    // output stalls.
                    timeoutCounter.Reset(60000);
                }

                connectingMatch = connectingRegex.Match(line);
                enumeratingMatch = enumeratingRegex.Match(line);
                if (connectingMatch.Success == true || enumeratingMatch.Success == true)
                {
                    timeoutCounter.Reset(10000);
                }

                errorMatch = errorRegex.Match(line);
            }
            noOfAttempts++;

            timeoutCounter.Stop();
            IsUploading = false;

            if (success == true)
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("Landmark uploaded, finalizing.", null);
                }
                if (this.SendFileSucess != null)
                {
                    this.SendFileSucess(this, null);
                }

                // The header write runs 4 s after SendFileSucess has been raised.
                _sleepAction.BeginInvoke(4000, new AsyncCallback(WriteLDBHeaderFileCallback), null);
            }
            else
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("Failed to upload landmark database.", null);
                }

                if (this.SendFileFailed != null)
                {
                    this.SendFileFailed(this, null);
                }
            }
        }

        /// <summary>
        /// Deletes the temp file and then its folder. Directory.Delete fails on a non-empty folder,
        /// and any such error is swallowed.
        /// </summary>
        private void DeleteLDBTempFileCallback(IAsyncResult result)
        {
            String filePath = (String)result.AsyncState; //this is the temp .ldb file path
            String dirPath = Path.GetDirectoryName(filePath);

            try
            {
                File.Delete(filePath);
                Directory.Delete(dirPath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes header.bin from the assembly folder with --no-erase at a second address. It has a
        /// fixed 10 s limit with no progress resets. The result is reported only through
        /// VerboseCallback, not through SendFileSucess or SendFileFailed.
        /// </summary>
        private void WriteLDBHeaderFileCallback(IAsyncResult result)
        {
            String filePath = Helper.GetDirectoryOfAssembly() + "\\header.bin";
            Regex readyRegex = new Regex("Ready,");
            Match readyMatch = null;
            String errorReg = @"Operation\wfailed,\werror\wcode\w80";
            Regex errorRegex = new Regex(errorReg);
            Match errorMatch = null;
            bool success = false;
            int noOfAttempts = 0;
            

            var timeoutLimit = 10000;
            var timeoutCounter = new TimeoutCounter(timeoutLimit, null);

            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FLASHER_EXE,
                    Arguments = "--usb --snum=" + _serialNumber + " --no-erase --addr=70580000 --write=\"" + filePath + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Helper.GetDirectoryOfAssembly()
                }
            };
            timeoutCounter.OnTimeout = () =>
            {
                KillProcess(proc);
            };

            proc.Start();
            timeoutCounter.Start();
            while (!proc.StandardOutput.EndOfStream && !timeoutCounter.Timeout)
            {
                string line = proc.StandardOutput.ReadLine();
                readyMatch = readyRegex.Match(line);
                if (readyMatch.Success == true)
                {
                    success = true;
                }
                errorMatch = errorRegex.Match(line);
            }
            noOfAttempts++;
            timeoutCounter.Stop();

            if (success == true)
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("Landmark upload done.", null);
                }
            }
            else
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("Finalize failed", null);
                }
            }
        }

        /// <summary>
        /// Firmware path through the native library instead of the flasher. The path goes in a
        /// StringBuilder for the native string parameter. Only status 0 starts UpdateFWFileMonitor
        /// 1 s later; other statuses return silently.
        /// </summary>
        public void UpdateFWFile(string filePath)
        {
            Console.WriteLine("Upload File: " + filePath);
            int status = 0;
            StringBuilder sb = new StringBuilder(filePath);
            status = Navigil.NVGHID_ReprogramFirmware(sb, false);

            if (status == 0)
            {
                _sleepAction.BeginInvoke(1000, new AsyncCallback(UpdateFWFileMonitor), filePath);
            }
        }

        /// <summary>
        /// Sets the callback buffer size to 1024 bytes and allocates that much unmanaged memory.
        /// </summary>
        public void ConfigureConnection()
        {
            _pCallbackDataSize = 1024;
            _pCallbackData = Marshal.AllocHGlobal(_pCallbackDataSize);
        }

        /// <summary>
        /// Polls the native status every 100 ms for up to 90 s, about 900 polls, and reports each
        /// value. Reaching 100 ends the loop as done; hitting the time limit first reports failure.
        /// </summary>
        public void UpdateFWFileMonitor(IAsyncResult result)
        {
            int status = 0;
            this.ConfigureConnection();

            var timeout = 90000;
            var timeoutCounter = new TimeoutCounter(timeout, null);
            timeoutCounter.Start();
            while (status != 100 && !timeoutCounter.Timeout)
            {
                status = Navigil.NVGHID_GetStatus();
                if (VerboseCallback != null)
                {
                    VerboseCallback("Current Upload Status: " + status, null);
                }
                Thread.Sleep(100);
            }
            if (status == 100)
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("FW Upload Done.", null);
                }
            }
            else
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("Failed to upload FW.", null);
                }
            }
        }

        /// <summary>
        /// Process.Kill throws InvalidOperationException when the process has already exited.
        /// Ignoring it means a timeout firing just after the flasher ends does no harm.
        /// </summary>
        private void KillProcess(Process proc)
        {
            if (proc != null)
            {
                try
                {
                    proc.Kill();
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Runs the flasher on the firmware file with a fixed 90 s limit and the same progress
        /// resets as the landmark upload. On success it starts programming after 2 s and raises
        /// SendFileSucess. On failure, or on any exception, it raises SendFileFailed, and the
        /// exception path also clears IsUploading.
        /// </summary>
        private void UploadFWCallbackNoRetry(IAsyncResult result)
        {
            try
            {
                String filePath = (String)result.AsyncState;
                Regex readyRegex = new Regex("Ready,");
                Match readyMatch = null;

                String processingReg = "Processing...";
                Regex processingRegex = new Regex(processingReg);
                Match processingMatch = null;

                String connectingReg = "Connecting...";
                Regex connectingRegex = new Regex(connectingReg);
                Match connectingMatch = null;

                String enumeratingReg = "Enumerating...";
                Regex enumeratingRegex = new Regex(enumeratingReg);
                Match enumeratingMatch = null;

                String errorReg = @"Operation\wfailed,\werror\wcode\w80";
                Regex errorRegex = new Regex(errorReg);
                Match errorMatch = null;
                bool success = false;

                int noOfAttempts = 0;

                var processTimeout = 90000;
                var processTimeoutCounter = new TimeoutCounter(processTimeout, null);

                if (VerboseCallback != null)
                {
                    VerboseCallback("Starting FW Upload.", null);
                }

                Process proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = FLASHER_EXE,
                        Arguments = "--usb --snum=" + _serialNumber + " --addr=70200000 --write=\"" + filePath + "\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        WorkingDirectory = Helper.GetDirectoryOfAssembly()
                    }
                };
                processTimeoutCounter.OnTimeout = () =>
                {
                    KillProcess(proc);
                };
                IsUploading = true;
                if (this.BroadcastSendFileProgress != null)
                {
                    this.BroadcastSendFileProgress(filePath, null);
                }

                proc.Start();
                processTimeoutCounter.Start();
                while (!proc.StandardOutput.EndOfStream && !processTimeoutCounter.Timeout)
                {
                    string line = proc.StandardOutput.ReadLine();
                    readyMatch = readyRegex.Match(line);
                    if (readyMatch.Success == true)
                    {
                        success = true;
                    }

                    processingMatch = processingRegex.Match(line);
                    if (processingMatch.Success == true)
                    {
                        if (VerboseCallback != null)
                        {
                            VerboseCallback("Processing Firmware Upload...", null);
                        }
                        processTimeoutCounter.Reset(60000);
                    }

                    connectingMatch = connectingRegex.Match(line);
                    enumeratingMatch = enumeratingRegex.Match(line);
                    if (connectingMatch.Success == true || enumeratingMatch.Success == true)
                    {
                        processTimeoutCounter.Reset(10000);
                    }

                    errorMatch = errorRegex.Match(line);
                }
                noOfAttempts++;

                processTimeoutCounter.Stop();
                IsUploading = false;

                if (success == true)
                {
                    _sleepAction.BeginInvoke(2000, new AsyncCallback(StartFWProgramCallback), null);
                    if (this.SendFileSucess != null)
                    {
                        this.SendFileSucess(this, null);
                    }
                }
                else
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("Failed to upload firmware.", null);
                    }

                    if (this.SendFileFailed != null)
                    {
                        this.SendFileFailed(this, null);
                    }
                }
            }
            catch (Exception)
            {
                IsUploading = false;
                if (this.SendFileFailed != null)
                {
                    this.SendFileFailed(this, null);
                }
            }
        }

        /// <summary>
        /// Sends "zof" through SendCommandWorker and reports progress only if the reply contains
        /// "Programming firmware started". Any other reply, or none, produces no message.
        /// </summary>
        private void StartFWProgramCallback(IAsyncResult result)
        {
            this.SendCommandWorker("zof", (response) =>
            {
                string pattern = "Programming firmware started";
                Regex regex = new Regex(pattern);
                Match match = regex.Match(response);

                if (match.Success)
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("Programming firmware.", null);
                        VerboseCallback("The device will automatically reconnect when done.", null);
                    }
                }
            });
        }

        /// <summary>
        /// Builds the flasher read arguments for one log type, with the output file inside folder.
        /// For EVENTLOG and folder "out" this gives --rev0="out\eventlog.evb". An unknown type
        /// returns "".
        /// </summary>
        public string GetDownloadLogParam(string folder, int fileType)
        {
            String e = "eventlog.evb";
            String e1 = "eventlog1.evb";
            String fix0 = "fixlog0.fix";
            String fix1 = "fixlog1.fix";
            String bb = "blackbox.bin";
            String tracelog = "tracelog.txt";
            String userconf = "userconf.usr";
            String smsbuffer = "smsbuffer.sms";

            if (fileType == (int)LogType.EVENTLOG)
            {
                return "--rev0=\"" + System.IO.Path.Combine(folder, e) + "\"";
            }
            else if (fileType == (int)LogType.EVENTLOG1)
            {
                return "--rev1=\"" + System.IO.Path.Combine(folder, e1) + "\"";
            }
            else if (fileType == (int)LogType.FIXLOG0)
            {
                return "--rfl0=\"" + System.IO.Path.Combine(folder, fix0) + "\"";
            }
            else if (fileType == (int)LogType.FIXLOG1)
            {
                return "--rfl1=\"" + System.IO.Path.Combine(folder, fix1) + "\"";
            }
            else if (fileType == (int)LogType.BLACKBOXLOG)
            {
                return "--rbb=\"" + System.IO.Path.Combine(folder, bb) + "\"";
            }
            else if (fileType == (int)LogType.TRACELOG)
            {
                return "-r=\"" + System.IO.Path.Combine(folder, tracelog) + "\" -a=70400000-70440000";
            }
            else if (fileType == (int)LogType.USERCONF)
            {
                return "--read=\"" + System.IO.Path.Combine(folder, userconf) + "\" --addr=70500000-70510000";
            }
            else if (fileType == (int)LogType.SMSBUFFER)
            {
                return "--read=\"" + System.IO.Path.Combine(folder, smsbuffer) + "\" --addr=70150000-70180000";
            }
            return "";
        }

        /// <summary>
        /// Returns the file name GetDownloadLogParam uses for the same type, or "" for an unknown
        /// type. The two lists must change together so messages name the file actually written.
        /// </summary>
        public string GetDownloadLogFileName(int fileType)
        {
            String e = "eventlog.evb";
            String e1 = "eventlog1.evb";
            String fix0 = "fixlog0.fix";
            String fix1 = "fixlog1.fix";
            String bb = "blackbox.bin";
            String tracelog = "tracelog.txt";
            String userconf = "userconf.usr";
            String smsbuffer = "smsbuffer.sms";

            if (fileType == (int)LogType.EVENTLOG)
            {
                return e;
            }
            else if (fileType == (int)LogType.EVENTLOG1)
            {
                return e1;
            }
            else if (fileType == (int)LogType.FIXLOG0)
            {
                return fix0;
            }
            else if (fileType == (int)LogType.FIXLOG1)
            {
                return fix1;
            }
            else if (fileType == (int)LogType.BLACKBOXLOG)
            {
                return bb;
            }
            else if (fileType == (int)LogType.TRACELOG)
            {
                return tracelog;
            }
            else if (fileType == (int)LogType.USERCONF)
            {
                return userconf;
            }
            else if (fileType == (int)LogType.SMSBUFFER)
            {
                return smsbuffer;
            }
            return "";
        }

        /// <summary>
        /// Wraps the arguments in DownloadLogInfo and runs the download 1 s later through
        /// GetLogAsync.
        /// </summary>
        public void GetLog(string folder, int fileType)
        {
            DownloadLogInfo info = new DownloadLogInfo(folder, fileType);
            _sleepAction.BeginInvoke(1000, new AsyncCallback(GetLogAsync), info);
        }

        public void GetLogAsync(IAsyncResult result)
        {
            DownloadLogInfo info = (DownloadLogInfo)result.AsyncState;

            this.GetLog(info);
        }

        /// <summary>
        /// Runs the flasher with the read arguments for the type, using the same timeout and
        /// progress rules as the uploads. Success raises ReceiveFileSucess; failure is reported
        /// only through VerboseCallback. It does not start the next queued log itself.
        /// </summary>
        public void GetLog(DownloadLogInfo downloadLogInfo)
        {
            string param = GetDownloadLogParam(downloadLogInfo.Destination, downloadLogInfo.Filetype);
            string fileName = GetDownloadLogFileName(downloadLogInfo.Filetype);

            Regex readyRegex = new Regex("Ready,");
            Match readyMatch = null;

            String processingReg = "Processing...";
            Regex processingRegex = new Regex(processingReg);
            Match processingMatch = null;

            String connectingReg = "Connecting...";
            Regex connectingRegex = new Regex(connectingReg);
            Match connectingMatch = null;

            String enumeratingReg = "Enumerating...";
            Regex enumeratingRegex = new Regex(enumeratingReg);
            Match enumeratingMatch = null;

            String errorReg = @"Operation\wfailed,\werror\wcode\w80";
            Regex errorRegex = new Regex(errorReg);
            Match errorMatch = null;
            bool success = false;

            var processTimeout = 90000;
            var processTimeoutCounter = new TimeoutCounter(processTimeout, null);

            if (VerboseCallback != null)
            {
                VerboseCallback("Starting download of " + fileName + ".", null);
            }

            String procFilePath = Helper.GetDirectoryOfAssembly();
            var uri = new UriBuilder(procFilePath);
            var urlFilePath = Uri.UnescapeDataString(uri.Path);
            urlFilePath = Path.GetDirectoryName(urlFilePath);

            Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = FLASHER_EXE,
                    Arguments = " --usb --snum=" + _serialNumber + " " + param,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = procFilePath
                }
            };
            processTimeoutCounter.OnTimeout = () =>
            {
                KillProcess(proc);
            };

            proc.Start();
            processTimeoutCounter.Start();
            while (!proc.StandardOutput.EndOfStream && !processTimeoutCounter.Timeout)
            {
                string line = proc.StandardOutput.ReadLine();
                readyMatch = readyRegex.Match(line);
                if (readyMatch.Success == true)
                {
                    success = true;
                }

                processingMatch = processingRegex.Match(line);
                if (processingMatch.Success == true)
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("Downloading " + fileName + ".", null);
                    }
                    processTimeoutCounter.Reset(60000);
                }

                connectingMatch = connectingRegex.Match(line);
                enumeratingMatch = enumeratingRegex.Match(line);
                if (connectingMatch.Success == true || enumeratingMatch.Success == true)
                {
                    processTimeoutCounter.Reset(10000);
                }

                errorMatch = errorRegex.Match(line);
            }

            processTimeoutCounter.Stop();

            if (success == true)
            {
                if (!processTimeoutCounter.Timeout)
                {
                    processTimeoutCounter.Stop();
                }
                if (VerboseCallback != null)
                {
                    VerboseCallback(fileName + " saved to " + downloadLogInfo.Destination, null);
                }
                if (this.ReceiveFileSucess != null)
                {
                    this.ReceiveFileSucess(this, null);
                }
            }
            else
            {
                if (VerboseCallback != null)
                {
                    VerboseCallback("Failed to download " + fileName, null);
                }
            }
        }

        /// <summary>
        /// Sends the configuration file's lines as commands, skipping blank and comment lines, each
        /// after the reply to the one before. SendFileSucess follows the last reply.
        /// </summary>
        public override void LoadConfiguration(string filePath)
        {
            // The whole file is read up front. IsBusy stays true until the queue drains. The
            // handler is subscribed before the first send so the first reply cannot be missed.
            _configQueue = new Queue<string>(File.ReadLines(filePath).Where(line => !string.IsNullOrWhiteSpace(line) && !Helper.IsLineComment(line)));
            IsBusy = true;
            PortDataArrivedEvent += ConfigurationResponseReceived;
            SendNextConfigurationLine();
        }

        private void ConfigurationResponseReceived(object sender, PortDataArrivedEventArgs args)
        {
            // The next line goes out 100 ms after the reply, once the reply has been handed on.
            _sleepAction.BeginInvoke(100, result => SendNextConfigurationLine(), null);
        }

        /// <summary>
        /// When the queue is empty it unsubscribes, clears IsBusy and raises SendFileSucess. A file
        /// of only blank or comment lines therefore succeeds at once, with no command sent.
        /// </summary>
        private void SendNextConfigurationLine()
        {
            if (_configQueue.Count > 0)
            {
                string command = _configQueue.Dequeue();
                if (VerboseCallback != null)
                {
                    VerboseCallback(command + ">", null);
                }
                SendCommand(command, true, true);
            }
            else
            {
                PortDataArrivedEvent -= ConfigurationResponseReceived;
                IsBusy = false;
                if (SendFileSucess != null)
                {
                    SendFileSucess(this, null);
                }
            }
        }

        public override void LoadResponse(string response)
        {
            
            // Adds nothing to the base handling.
            base.LoadResponse(response);
        }

        /// <summary>
        /// Queues the pre-download commands and every Pocket log for download into destination.
        /// </summary>
        public override void GetLogs(string destination)
        {
            // The list starts with PocketLogs.PreDownloadCommands and is followed by every entry
            // of PocketLogs.Logs.
            GetLogs(destination, new[] { PocketLogs.PreDownloadCommands }.Concat(PocketLogs.Logs).ToArray());
        }

        /// <summary>
        /// Queues the named logs for download into destination, in the list and destination files
        /// that ProcessPendingDownloads reads, and starts the queue.
        /// </summary>
        public override void GetLogs(string destination, string[] commands)
        {
            // Both per-device files are overwritten, so any queue left from an earlier run for
            // this device is replaced.
            File.WriteAllLines(Helper.GenerateTempFilePath("pocketlogs.dat", this.SerialNumber), commands);
            File.WriteAllLines(Helper.GenerateTempFilePath("pocketlogsdest.dat", this.SerialNumber), new[] { destination });
            ProcessPendingDownloads();
        }

        /// <summary>
        /// Does nothing while a download run is already active. Otherwise it marks one active,
        /// subscribes to replies and sends the first fixed command; each reply then leads to the
        /// next command 2 s later.
        /// </summary>
        public void ProcessPredownloadQueue()
        {
            if (!_isDownloading)
            {
                this._isDownloading = true;
                PortDataArrivedEvent += new EventHandler<PortDataArrivedEventArgs>(PreDownloadResponseReceived);

                _preDownloadLogsCommandQueue = new Queue<string>(this._preDownloadLogsCommands);
                string command = _preDownloadLogsCommandQueue.Dequeue();

                this.SendCommand(command, true, true);
                if (VerboseCallback != null)
                {
                    this.VerboseCallback(command + ">", null);
                }
            }
        }

        private void PreDownloadResponseReceived(Object sender, PortDataArrivedEventArgs args)
        {            
            // Every port-data reply while subscribed schedules one more command send, 2 s later.
            _sleepAction.BeginInvoke(2000, new AsyncCallback(this.PreDownloadCommandsCallback), null);
        }

        /// <summary>
        /// Sends the next fixed command. Once the last one is sent, it unsubscribes, clears the run
        /// and calls ProcessPendingDownloads 1 s later, without waiting for the last reply. With
        /// seven commands, the first goes out directly and six follow, one per reply.
        /// </summary>
        private void PreDownloadCommandsCallback(IAsyncResult result)
        {
            if (_preDownloadLogsCommandQueue != null)
            {
                string command = _preDownloadLogsCommandQueue.Dequeue();
                PortDataArrivedEventArgs commandEcho = new PortDataArrivedEventArgs(command + ">" + Environment.NewLine);

                this.SendCommand(command, true, true);
                if (VerboseCallback != null)
                {
                    this.VerboseCallback(command + ">", null);
                }

                if (_preDownloadLogsCommandQueue.Count == 0)
                {
                    this.PortDataArrivedEvent -= PreDownloadResponseReceived;
                    _preDownloadLogsCommandQueue = null;
                    _isDownloading = false;

                    _sleepAction.BeginInvoke(1000, new AsyncCallback(LogCallBack), null);
                }
            }
        }

        private void LogCallBack(IAsyncResult result)
        {
            this.ProcessPendingDownloads();
        }

        /// <summary>
        /// Timer handler that ends a pre-download run. It clears the download and busy flags and
        /// empties the command queue.
        /// </summary>
        private void TimeoutDownloadCallback(object source, ElapsedEventArgs e)
        {
            _isDownloading = false;
            this.IsBusy = false;

            while (_preDownloadLogsCommandQueue.Count > 0)
            {
                String ignore = _preDownloadLogsCommandQueue.Dequeue();
            }
        }

        /// <summary>
        /// Only the file names are taken from the global paths; the files read are the per-device
        /// temp copies. The first line of the destination file is the destination folder. When that
        /// file is missing, the destination stays "".
        /// </summary>
        public void ProcessPendingDownloads()
        {
            String destination = "";
            String globalPocketlogsPath = Helper.GetWritablePelvotraManagerFolder();
            globalPocketlogsPath += "\\pocketlogs.dat";
            String globalPocketlogsDest = Helper.GetWritablePelvotraManagerFolder();
            globalPocketlogsDest += "\\pocketlogsdest.dat";
            String globalPocketlogsPathName = Path.GetFileName(globalPocketlogsPath);
            String localPocketlogsPath = Helper.GenerateTempFilePath(globalPocketlogsPathName, this.SerialNumber);
            String globalPocketlogsDestName = Path.GetFileName(globalPocketlogsDest);
            String localPocketlogsDest = Helper.GenerateTempFilePath(globalPocketlogsDestName, this.SerialNumber);

            try
            {
                if (File.Exists(localPocketlogsDest))
                {
                    // First throws InvalidOperationException on an empty file. The catch below
                    // then deletes both queue files and clears the flag before GetLogs runs.
                    destination = File.ReadLines(localPocketlogsDest).Take(1).First();
                }            
            }
            catch (InvalidOperationException)
            {
                if (File.Exists(localPocketlogsDest))
                {
                    File.Delete(localPocketlogsDest);
                }
                if (File.Exists(localPocketlogsPath))
                {
                    File.Delete(localPocketlogsPath);
                }

                this._isDownloading = false;
            }

            this.GetLogs(destination, localPocketlogsPath);
        }

        /// <summary>
        /// Takes the first line of the list file and rewrites the file without it. An empty first
        /// line ends the run and returns false. "predownloadcommands" starts the fixed command run.
        /// A known log name closes the native connection and starts that download. An empty file
        /// makes First throw, which reports that all logs are done, deletes the file and returns
        /// false.
        /// </summary>
        public bool GetLogs(String destination, String srcFile)
        {
            try
            {
                string logfile = "";
                String[] remainingLogs;
                if (File.Exists(srcFile))
                {
                    //read logfile top line only
                    logfile = File.ReadLines(srcFile).Take(1).First();
                    //read entire logfile and remove top line
                    remainingLogs = File.ReadLines(srcFile).Skip(1).ToArray();

                    //break out of function when there are no more logs to download
                    if (logfile.Length == 0)
                    {
                        this._isDownloading = false;
                        return false;
                    }
                    //else delete the first log
                    else
                    {
                        File.WriteAllLines(srcFile, remainingLogs);
                    }
                    
                }                

                // With the lines "predownloadcommands", "eventlog" and "blackbox", the first call
                // starts the command run and leaves "eventlog" and "blackbox". The call made after
                // the run then downloads eventlog.
                if (logfile.Equals("predownloadcommands"))
                {
                    ProcessPredownloadQueue();
                    return true;
                }
                
                // The native connection is closed before the flasher process starts.
                this.Close();

                switch (logfile)
                {
                    case "eventlog":
                        GetLog(destination, (int)LogType.EVENTLOG);
                        break;
                    case "eventlog1":
                        GetLog(destination, (int)LogType.EVENTLOG1);
                        break;
                    case "fixlog0":
                        GetLog(destination, (int)LogType.FIXLOG0);
                        break;
                    case "fixlog1":
                        GetLog(destination, (int)LogType.FIXLOG1);
                        break;
                    case "blackbox":
                        GetLog(destination, (int)LogType.BLACKBOXLOG);
                        break;
                    case "tracelog":
                        GetLog(destination, (int)LogType.TRACELOG);
                        break;
                    case "userconf":
                        GetLog(destination, (int)LogType.USERCONF);
                        break;
                    case "smsbuffer":
                        GetLog(destination, (int)LogType.SMSBUFFER);
                        break;
                    default:
                        break;
                }                
            }
            catch (InvalidOperationException)
            {
                if (File.Exists(srcFile))
                {
                    if (VerboseCallback != null)
                    {
                        VerboseCallback("All logs download done", null);
                    }
                    File.Delete(srcFile);
                }
                this._isDownloading = false;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Replies reach this class through RawDataCallback, which is registered with the library
        /// in Open, rather than through this override.
        /// </summary>
        protected override void PortDataReceived(IntPtr pCallbackData, byte u8Channel, IntPtr pData, int nDataLength)
        {
            
        }

        /// <summary>
        /// Carries the destination folder and the LogType value, as an int, through the BeginInvoke
        /// AsyncState from GetLog to GetLogAsync.
        /// </summary>
        public class DownloadLogInfo
        {
            private Int32 _filetype;
            private String _destination;

            public DownloadLogInfo(String destination, Int32 fileType)
            {
                _destination = destination;
                _filetype = fileType;
            }

            public Int32 Filetype
            {
                get { return _filetype; }
                set { _filetype = value; }
            }

            public String Destination
            {
                get { return _destination; }
                set { _destination = value; }
            }
        }

        private enum PendingTask : int
        {
            None = 0,
            UploadFW,
            ProgramFW,
        }
    }
}
