using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;

using Pelvotra.Core;
using Pelvotra.Auxiliary;
using Pelvotra.MessageProtocol;
using Pelvotra.TCPChannel;
using System.Windows.Interop;

namespace Pelvotra.Manager.Pocket
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Win32 Interface Declarations

        //Win32 Constants
        internal const int DBT_DEVICEARRIVAL = 0x8000; 
        internal const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        internal const int FILE_ATTRIBUTE_NORMAL = 0x80;
        internal const int FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const int FILE_SHARE_READ = 0x1;
        internal const int FILE_SHARE_WRITE = 0x2;
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const int OPEN_EXISTING = 3;
        internal const int SPDRP_DEVICEDESC = 0x00000000;
        internal const int SPDRP_LOCATION_PATH = 0x0000000D;
        internal const int SPDRP_FRIENDLYNAME = 0x0000000C;
        internal const int SDRP_LOCATION_PATHS = 0x00000023;

        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        internal const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        internal const int DIGCF_PRESENT = 0x2;
        internal const int DIGCF_DEVICEINTERFACE = 0x10;
        internal const int WM_DEVICECHANGE = 0x0219;
        internal const string T23_REG_PATH = "VID_0482&PID_5741";

        // Maximum time (in milliseconds) to wait for Host Alive packets before resetting alive counter
        private const int MAX_WAIT_HOST_ALIVE_RESET = 1000;

        // Elapsed time (in milliseconds) between host alive queries
        private const int MAX_WAIT_HOST_ALIVE_QUERY = 2000;

        // Maximum number of dead hosts to receive before closing the application
        private const int MAX_ALIVE_COUNTER = 4;

        // Registry path pattern in a pocket device
        internal const string POCKET_REG_PATH_PATTERN = @"usb#(?<VID>vid_28ab)&(?<PID>pid_0220)#(?<SerialNumber>\d{10})#{.*}";

        // Windows Management variables
        private nint deviceInfoSet;
        internal SafeFileHandle deviceHandle;
         
        // Win32 structures
        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal int cbSize;
            internal string DevicePath;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            internal nint Reserved;
        }

        // Windows Management Methods
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName, uint dwDesiredAccess,
            int dwShareMode, nint lpSecurityAttributes,
            int dwCreationDisposition, int dwFlagsAndAttributes,
            int hTemplateFile);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern nint SetupDiGetClassDevs(
            ref Guid ClassGuid, nint Enumerator,
            nint hwndParent, int Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            nint DeviceInfoSet, nint DeviceInfoData,
            ref Guid InterfaceClassGuid, int MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern nint RegisterDeviceNotification(
            nint hRecipient, nint NotificationFilter,
            int Flags);


        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            nint DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
            nint DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize,
            ref int RequiredSize, nint DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern int SetupDiDestroyDeviceInfoList(
            nint DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(
            nint DeviceInfoSet, uint MemberIndex,
            ref SP_DEVICE_INTERFACE_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetupDiGetDeviceRegistryProperty(
            nint DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInfoData,
            int Property, ref int PropertyRegDataType,
            nint PropertyBuffer, int PropertyBufferSize, ref int RequiredSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern nint LocalFree(nint hMem);

        [DllImport("kernel32.dll")]
        static extern nint LocalAlloc(uint uFlags, nuint uBytes);

        // Registers for the window messages to indicate the device use.
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();

            nint devBroadcastDeviceInterfaceBuffer;
            int size = 0;

            // dbcc_size must equal the marshalled size of the filter structure, or the
            // registration call cannot read the filter correctly.
            size = Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.dbcc_size = size;
            devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.dbcc_reserved = 0;
            devBroadcastDeviceInterface.dbcc_classguid = new Guid(USB_GUID);

            devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
            // The filter is copied into unmanaged memory and freed right after registration. The
            // freed buffer is not referenced by the later WndProc hook.
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            RegisterDeviceNotification(source.Handle, devBroadcastDeviceInterfaceBuffer, DEVICE_NOTIFY_WINDOW_HANDLE);

            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);

            // The hook is added after registration. From then on, every WM_DEVICECHANGE is
            // forwarded to OnDeviceChange.
            source.AddHook(WndProc);
        }

        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_HDR
        {
            internal int dbch_size;
            internal int dbch_devicetype;
            internal int dbch_reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class DEV_BROADCAST_DEVICEINTERFACE_1
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = System.Runtime.InteropServices.UnmanagedType.U1)]
            internal Byte[] dbcc_classguid;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 255)]
            internal Char[] dbcc_name;

        }

        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            internal short dbcc_name;
        }

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                OnDeviceChange(msg, wParam, lParam);
            }

            // Returning zero without setting handled lets WPF keep processing every message,
            // including device change messages.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Reads the device path from a device change notification and raises the
        /// corresponding arrival or removal event.
        /// </summary>
        internal void OnDeviceChange(int msg, IntPtr wParam, nint lParam)
        {
            // Only arrival and remove-complete notifications are handled. Other device change
            // codes pass through without raising any event.
            if (wParam.ToInt32() == DBT_DEVICEARRIVAL)
            {
                DEV_BROADCAST_DEVICEINTERFACE_1 arrivedInterface = new DEV_BROADCAST_DEVICEINTERFACE_1();
                DEV_BROADCAST_HDR arrivedHeader = new DEV_BROADCAST_HDR();
                Marshal.PtrToStructure(lParam, arrivedHeader);

                // Only device interface notifications carry a device path, so headers of any other
                // device type are ignored.
                if (arrivedHeader.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    // The name length is (dbch_size - 32) / 2: 32 bytes precede the name (three
                    // ints plus a 16-byte class GUID, rounded up), and each character is two
                    // bytes. For example, a dbch_size of 132 gives 50 characters.
                    int nameLength = Convert.ToInt32((arrivedHeader.dbch_size - 32) / 2);
                    // The name array is resized before the second marshal so that exactly
                    // nameLength characters are copied out of the notification buffer.
                    Array.Resize(ref arrivedInterface.dbcc_name, nameLength);
                    Marshal.PtrToStructure(lParam, arrivedInterface);
                    String devicePath = new String(arrivedInterface.dbcc_name, 0, nameLength);

                    EventHandler arrivedHandler = DeviceArrived;
                    if (arrivedHandler != null)
                    {
                        arrivedHandler(this, new ConnectionManagerEventArgs(devicePath));
                    }
                }
            }
            else if (wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE)
            {
                DEV_BROADCAST_DEVICEINTERFACE_1 removedInterface = new DEV_BROADCAST_DEVICEINTERFACE_1();
                DEV_BROADCAST_HDR removedHeader = new DEV_BROADCAST_HDR();
                Marshal.PtrToStructure(lParam, removedHeader);

                if (removedHeader.dbch_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
                {
                    // This uses the same sizing rule as the arrival branch: (dbch_size - 32) / 2
                    // characters after the fixed header and GUID.
                    int nameLength = Convert.ToInt32((removedHeader.dbch_size - 32) / 2);
                    Array.Resize(ref removedInterface.dbcc_name, nameLength);
                    Marshal.PtrToStructure(lParam, removedInterface);
                    String devicePath = new String(removedInterface.dbcc_name, 0, nameLength);

                    EventHandler removedHandler = DeviceRemoved;
                    if (removedHandler != null)
                    {
                        removedHandler(this, new ConnectionManagerEventArgs(devicePath));
                    }
                }
            }
        }
        #endregion

        #region Device Management

        #region Device Events
        public EventHandler
            DeviceArrived;
        public EventHandler
            DeviceRemoved;
        #endregion

        private static bool _debug = false;

        // Pelvotra USB Device GUID
        private static string USB_GUID = "{A5DCBF10-6530-11D2-901F-00C04FB951ED}";

        // TCP client server endpoint. Note that if we want the manager to connect to a server outside the local network
        // we have to change this value directly in the source code and compile into a new binary.
        private string _serverEndPointIP = "127.0.0.1";
        private int _serverEndPointPort = 3000;

        // Device serial number
        private string _serialNumber;

        // Device Object
        private ConnectedPocketDeviceBase _device = null;

        // TCP channel communication object
        private Client _client;

        // File open dialog object
        private OpenFileDialog _ofd;

        // Folder browser dialog object
        private System.Windows.Forms.FolderBrowserDialog _fbd;

        // Different hosts need to ensure messages are processed by the appropriate instance of the manager
        private string _uid;

        // Client Observer Thread
        private Thread _clientObserver;
        private Thread _clientObserverReset;

        // Indicates if the server host is still running
        private bool _isHostAlive;

        // Counts the number of consecutive times a host command has been sent without any reply from the server
        private int _aliveCounter;

        // File to upload
        private String _fileToUpload;
        private String _fileToDownload;

        // File upload queue
        private Queue<String> _uploadQueue;

        // Location of the upload files
        private String _uploadFilesLocation;

        // Indicates if files dropped by a server are being processed in a separate thread
        private bool _processingPendingFiles;

        // Background file receive thread
        private Thread 
            receiveFileThread;

        // Background file transfer thread
        private Thread 
            _sendFileThread;

        // Background file transfer progress thread
        private Thread
            _sendFileElapsedCounterThread;

        // Delegate used to wait for certain segment of scriptS
        private Action<int> 
            _sleepAction;

        // Device disconnect count ignore
        private int _ignoreDeviceDisconnectCount;

        // Pocket path regex
        private Regex _rgxPocketPath;

        // Device send file couple variables used to detect if device should backup from uploading a new file to avoid data loss
        private double _deviceUploadSpeed;
        private double _deviceUploadSpeedErrorMargin;
        private bool _lastTransferSuccess;                

        public MainWindow()
        {
            // Debug
            string[] mArgs = App.mArgs;

            InitializeComponent();
            _client = new Client();
            _ofd = new OpenFileDialog();
            _fbd = new System.Windows.Forms.FolderBrowserDialog();
            _isHostAlive = true;
            _aliveCounter = 0;
            _processingPendingFiles = false;
            _ignoreDeviceDisconnectCount = 0;
            _rgxPocketPath = new Regex(POCKET_REG_PATH_PATTERN, RegexOptions.IgnoreCase);

            // Load device psample send speed
            _deviceUploadSpeed = (double)Pelvotra.Manager.Pocket.Properties.Settings.Default["DeviceUploadSpeed"];
            _deviceUploadSpeedErrorMargin = (double)Pelvotra.Manager.Pocket.Properties.Settings.Default["DeviceUploadSpeedErrorMargin"];
            _lastTransferSuccess = false;

            // Create new GUID
            _uid = Guid.NewGuid().ToString();

            // Connect client
            _client = new Client();
            _client.MessageReceivedHandler += TCPMessageReceived;
            DeviceArrived += PelvotraDeviceArrived;
            DeviceRemoved += PelvotraDeviceRemoved;

            if (_debug)
            {
                mArgs = new string[] { "VID_28AB", "PID_0220", "1000007251" };
            }

            // When launched with exactly three arguments matching VID, PID and a serial number,
            // the window is hidden and connects to the host. If the device cannot be created, the
            // process is killed.
            if ((mArgs != null) && (mArgs.Length > 0))
            {
                if (mArgs.Length == 3)
                {
                    string vidReg = @"^VID_?28AB$";
                    string pidReg = @"^PID_?0220$";

                    Regex rgxVid = new Regex(vidReg);
                    Regex rgxPid = new Regex(pidReg);

                    Match vidMatch = rgxVid.Match(mArgs[0]);
                    Match pidMatch = rgxPid.Match(mArgs[1]);

                    if (vidMatch.Success && pidMatch.Success)
                    {
                        bool initClient = true;
                        // InitDevice returns false only when constructing the device throws. The
                        // returned value overwrites the initial true.
                        initClient = InitDevice(mArgs[2]);

                        if (initClient)
                        {                            
                            _client.Connect(_serverEndPointIP, _serverEndPointPort);
                            BroadcastClientConnection();                         

                            StartClientObserver();
                            Visibility = System.Windows.Visibility.Hidden;
                            new WindowInteropHelper(this).EnsureHandle();
                            UnlockControls();
                        }
                        else
                        {                            
                            LockControls();
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                }
            }            
        }                
        private void DisableControls()
        {
            txtCommand.IsEnabled = false;
            btnSend.IsEnabled = false;
            mnuSendFile.IsEnabled = false;
            mnuReceiveFileEventlog.IsEnabled = false;
            mnuReceiveFileEventlog1.IsEnabled = false;
            mnuReceiveFileFixlog0.IsEnabled = false;
            mnuReceiveFileFixlog1.IsEnabled = false;
            mnuReceiveFileBlackbox.IsEnabled = false;
            mnuReceiveFileTracelog.IsEnabled = false;
            mnuReceiveFileUserconf.IsEnabled = false;
            mnuReceiveFileSmsbuffer.IsEnabled = false;            
            mnuDownloadLogs.IsEnabled = false;
            Title = "Pelvotra Manager Pocket Client - Disconnected";
        }

        private string GetPocketSerialNumber(string pathName)
        {
            Match match = _rgxPocketPath.Match(pathName);
            string serialNumber = "";
            if (match.Success)
            {
                serialNumber = match.Groups["SerialNumber"].Value;
            }

            return serialNumber;
        }

        private void EnableControls()
        {            
        }

        private void BroadcastClientConnection()
        {
            if (_client.IsConnected)
            {                
                string message = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.NewDeviceClientConnected, "");
                _client.Send(message);
            }
        }

        /// <summary>
        /// Method called when the TCP client receives a message from the TCP server.
        /// The method processes the message and determines destination (either application or device)
        /// and executes the corresponding task.
        /// </summary>
        /// <param name="message">Message received from TCP server.</param>
        private void TCPMessageReceived(String message)
        {
            List<String> messageList = TMMessage.ResolveMultipleRoot(message);
            if (messageList != null)
            {
                foreach (String str in messageList)
                {
                    TMMessage TCPMessage = new TMMessage(str);
                    // destLevel and action are parsed before the uid check. A missing or
                    // non-numeric header throws even for messages meant for other instances.
                    int destLevel = Convert.ToInt32(TCPMessage.GetHeaderValue("destLevel"));
                    int action = Convert.ToInt32(TCPMessage.GetHeaderValue("action"));

                    // Skip a message that is not addressed to this particular uid
                    if (!TCPMessage.IsForMe(_uid))
                    {
                        continue;
                    }

                    // Perform operation based on destination level
                    if (destLevel == (int)DestinationLevel.Application)
                    {
                        DoApplicationAction(TCPMessage, action);
                    }
                    else if ((int)DestinationLevel.Device == destLevel)
                    {
                        DoDeviceAction(TCPMessage, action);
                    }
                }
            }
        }

        /// <summary>
        /// Method to perform if the action message is destined for the application level.
        /// </summary>
        /// <param name="message"> Message to be parsed to get the action to be performed.</param>
        private void DoApplicationAction(TMMessage message, int actionValue)
        {
            // Parse message
            ApplicationAction action = (ApplicationAction)actionValue;

            switch (action)
            {
                case ApplicationAction.KillProcess:
                    Action actionCaller = delegate() { Close(); };
                    this.Dispatcher.BeginInvoke(actionCaller);
                    break;
                case ApplicationAction.KeepAlive:
                    StartClientObserver();
                    break;
                case ApplicationAction.Show:
                    Action showCaller = delegate() { this.Show(); };
                    this.Dispatcher.BeginInvoke(showCaller);
                    break;
                case ApplicationAction.Hide:
                    Action hideCaller = delegate() { this.Hide(); };
                    this.Dispatcher.BeginInvoke(hideCaller);
                    break;
                case ApplicationAction.ResetClientObserver:
                    ResetClientObserver();
                    break;
                case ApplicationAction.LockControls:
                    LockControls();
                    break;
                case ApplicationAction.UnlockControls:
                    UnlockControls();
                    break;
                case ApplicationAction.SetDeviceConnectionEncoding:
                    SetDeviceConnectionEncoding(message);
                    break;
                default:
                    break;
            }
        }

        private void SetDeviceConnectionEncoding(TMMessage message)
        {
            // A content value of 0 selects UTF-8 and 1 selects UTF-16. Any other value leaves the
            // encoding unchanged.
            int encoding = Convert.ToInt16(message.GetContentValue("content"));
            switch(encoding)
            {
                case 0:
                    _device.SetDeviceEncoding(Encoding.UTF8);
                    break;
                case 1:
                    _device.SetDeviceEncoding(Encoding.Unicode);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Locks all controls. Controls are locked while file transfer to the device is in process or when
        /// device is disconnected.
        /// </summary>
        private void LockControls()
        {
            this.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    txtCommand.IsEnabled = false;
                    btnSend.IsEnabled = false;
                    mnuSendFile.IsEnabled = false;
                    mnuReceiveFileEventlog.IsEnabled = false;
                    mnuReceiveFileEventlog1.IsEnabled = false;
                    mnuReceiveFileFixlog0.IsEnabled = false;
                    mnuReceiveFileFixlog1.IsEnabled = false;
                    mnuReceiveFileBlackbox.IsEnabled = false;
                    mnuReceiveFileTracelog.IsEnabled = false;
                    mnuReceiveFileUserconf.IsEnabled = false;
                    mnuReceiveFileSmsbuffer.IsEnabled = false;                    
                    mnuDownloadLogs.IsEnabled = false;
                    Title = "Pelvotra Manager Pocket Client - Disconnected";
                })
                );
        }

        /// <summary>
        /// Unlocks all controls. Controls are unlocked when a device has been connected or file transfer has finished.
        /// </summary>
        private void UnlockControls()
        {            
                this.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    #region Controls

                    // Unlock controls
                    txtCommand.IsEnabled = true;
                    btnSend.IsEnabled = true;
                    mnuSendFile.IsEnabled = true;
                    mnuReceiveFileEventlog.IsEnabled = true;
                    mnuReceiveFileEventlog1.IsEnabled = true;
                    mnuReceiveFileFixlog0.IsEnabled = true;
                    mnuReceiveFileFixlog1.IsEnabled = true;
                    mnuReceiveFileBlackbox.IsEnabled = true;
                    mnuReceiveFileTracelog.IsEnabled = true;
                    mnuReceiveFileUserconf.IsEnabled = true;
                    mnuReceiveFileSmsbuffer.IsEnabled = true;                    
                    mnuDownloadLogs.IsEnabled = true;
                    Title = "Pelvotra Manager Pocket Client - Connected";

                    #endregion
                }));
        }

        /// <summary>
        /// Starts client observer for staying alive observation.
        /// </summary>
        private void StartClientObserver()
        {
            // Only one observer thread is ever started. Later KeepAlive messages do not restart
            // it, because the field is never cleared.
            if (_clientObserver == null)
            {
                _clientObserver = new Thread(ObserveHostAlive);
                _isHostAlive = true;
                _clientObserver.Start();
            }
        }

        /// <summary>
        /// Resets client observer for staying alive observation.
        /// </summary>
        private void ResetClientObserver()
        {
            _aliveCounter = 0;
        }

        /// <summary>
        /// Observes if the server host is still alive. The host is held alive based on messages sent and received
        /// between this client and the server. The loop constantly sends a command message, assumes that the counter increases by one,
        /// and wait for a certain timespan (defined by MAX_WAIT_HOST_ALIVE_QUERY) before exiting. The loop is kept alive
        /// if it receives the keep alive command within this timespan.
        /// </summary>
        private void ObserveHostAlive()
        {
            while (true)
            {
                String message = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.IsHostAlive, "");

                try
                {
                    // If a send fails because the client has been disposed or is null, the process
                    // is aborted immediately.
                    _client.Send(message); 
                }
                catch(ObjectDisposedException)
                {
                    Abort();
                }
                catch (NullReferenceException)
                {
                    Abort();
                }

                // The counter goes up on every ping and is set back to zero by ResetClientObserver. Four
                // pings without a reply, roughly 8 s, abort the process.
                _aliveCounter++;
                Thread.Sleep(MAX_WAIT_HOST_ALIVE_QUERY);

                if(_aliveCounter >= MAX_ALIVE_COUNTER)
                {
                    Abort();
                }                
            }
        }

        /// <summary>
        /// Aborts the application and deinitializes the device by calling the appropriate methods. Once these methods have been called
        /// the application is killed.
        /// </summary>
        private void Abort()
        {
            this.Dispatcher.BeginInvoke(
                            new Action(() =>
                            {
                                DeInitDevice();
                                Close();

                            }));
            // The process is killed right after the close is queued. The queued DeInitDevice and
            // Close may therefore never run.
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Method to perform if the action message is destined for the device level.
        /// </summary>
        /// <param name="message"> Message to be parsed to get the action to be performed.</param>
        private void DoDeviceAction(TMMessage message, int actionValue)
        {
            // Parse message
            DeviceAction action = (DeviceAction)actionValue;

            String filename;
            String request;

            switch (action)
            {
                case DeviceAction.SendCommand:
                    try
                    {
                        if (!String.IsNullOrWhiteSpace(message.GetContentValue("content")))
                        {
                            filename = message.GetContentValue("content");
                            // The command "zsr4" sets up one device removal to be ignored, so that
                            // the resulting disconnect does not tear down the device.
                            if (filename == "zsr4")
                            {
                                _ignoreDeviceDisconnectCount = 1;
                            }
                            _device.SendCommand(filename, true, true);

                            // Display
                            Action actionCaller = delegate() { txtResponse.Text = txtResponse.Text + message.GetContentValue("content") + ">" + Environment.NewLine; };
                            this.Dispatcher.BeginInvoke(actionCaller);
                        }
                    }
                    catch (Exception e)
                    {
                        if (_client.IsConnected)
                        {
                            request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.SendCommandFailed, e.Message);
                            _client.Send(request);
                        }
                    }
                    break;
                case DeviceAction.DownloadFile:
                    try
                    {
                        if (!String.IsNullOrWhiteSpace(message.GetContentValue("content")))
                        {
                            filename = message.GetContentValue("content");
                        }
                    }
                    catch (Exception e)
                    {
                        if (_client.IsConnected)
                        {
                            request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.SendCommandFailed, e.Message);
                            _client.Send(request);
                        }
                    }
                    break;
                case DeviceAction.UploadFile:
                    try
                    {
                        filename = message.GetContentValue("content");
                        SendFile(filename);
                    }
                    catch (Exception e)
                    {
                        if (_client.IsConnected)
                        {
                            request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceUploadFailed, e.Message);
                            _client.Send(request);
                        }
                    }
                    break;
                case DeviceAction.DownloadMultipleFiles:
                    // prepare - Verify queue
                    // hold the client from unplugging the device - untill it receives the deviceReadyForDownload
                    String queueLocation = message.GetContentValue("content");                    
                    StartDownloadQueue(queueLocation);
                    break;                
                case DeviceAction.UploadMultipleFiles:
                    _uploadFilesLocation = message.GetContentValue("content");
                    ProcessPendingFileUpload(_uploadFilesLocation);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Process pending file upload request to the device
        /// </summary>
        /// <param name="uploadFilesLocation"></param>
        private void ProcessPendingFileUpload(String uploadFilesLocation)
        {
            if (File.Exists(uploadFilesLocation))
            {
                // Only the first line of the queue file is used, as the path of the file to
                // upload.
                String beginFilePath = File.ReadLines(uploadFilesLocation).Take(1).First();

                // prepare
                LockControls();

                // hold the client to send the message to server on comming back to normal mode
                _ignoreDeviceDisconnectCount = 2;
                if (_client.IsConnected)
                {
                    String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceReadyForDownload, "");
                    _client.Send(request);
                }

                // send the upload file
                UploadFile(beginFilePath);
            }
        }

        /// <summary>
        /// Process pending file downloads from the device
        /// </summary>
        /// <returns></returns>
        private bool ProcessPendingFileDownload()
        {
            ConnectedPocket dev = (ConnectedPocket)_device;

            String sourcePath = Helper.GetWritablePelvotraManagerFolder();                        
            sourcePath += "\\pocketlogs.dat";

            String destPath = Helper.GetWritablePelvotraManagerFolder();                        
            destPath += "\\pocketlogsdest.dat";

            String fileName = Path.GetFileName(sourcePath);
            String tempFilePath = Helper.GenerateTempFilePath(fileName, _device.SerialNumber);

            String destFileName = Path.GetFileName(destPath);
            String tempDestFilePath = Helper.GenerateTempFilePath(destFileName, _device.SerialNumber);

            // A pending download exists only when both temp files are present. The first line of
            // the destination file is the target location.
            if (File.Exists(tempFilePath) && File.Exists(tempDestFilePath))
            {
                // prepare
                String endFilePath = File.ReadLines(tempDestFilePath).Take(1).First();
                LockControls();

                // hold the client to send the message to server on comming back to normal mode
                _ignoreDeviceDisconnectCount = 2;
                if (_client.IsConnected)
                {
                    String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceReadyForDownload, "");
                    _client.Send(request);
                }

                // Give enough time for CCM to reopen
                Thread.Sleep(4000);

                // The ignore count is set again after the sleep, because removals during the sleep
                // may have decremented it.
                _ignoreDeviceDisconnectCount = 2;
                return dev.GetLogs(endFilePath,tempFilePath);
            }
            return false;
        }

        private void StartDownloadQueue(String location)
        {
            String sourcePath = Helper.GetWritablePelvotraManagerFolder();                        
            sourcePath += "\\pocketlogs.dat";

            String destPath = Helper.GetWritablePelvotraManagerFolder();                        
            destPath += "\\pocketlogsdest.dat";

            ConnectedPocket dev = (ConnectedPocket)_device;
            if (File.Exists(sourcePath))
            {
                String fileName = Path.GetFileName(sourcePath);
                String tempFilePath = Helper.GetTempFilePath(fileName, _device.SerialNumber);

                if (_client.IsConnected)
                {
                    String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceReadyForDownload, "");
                    _client.Send(request);
                }

                VerboseCallback("File download pending", null);
                Thread.Sleep(MAX_WAIT_HOST_ALIVE_QUERY);

                _ignoreDeviceDisconnectCount = 2;
                dev.GetLogs(location,tempFilePath);
                
            }
        }

        private void UploadQueueCallback(IAsyncResult r)
        {
        }

        /// <summary>
        /// Sets EventHandlers for sending and receiving files, as well as for sending commands
        /// and receiving response messages from the device.
        /// </summary>
        private bool InitDevice(string serialNumber)
        {
            ConnectedPocket device = null;

            bool result = true;

            // A device is created only when none exists. A second call keeps the current device
            // and returns true.
            if (_device == null)
            {
                try
                {
                    device = new ConnectedPocket(serialNumber);
                }
                catch (Exception) { result = false; }                
                
                if (result)
                {
                    _device = device;
                    _serialNumber = serialNumber;

                    _device.PortDataArrivedEvent += DataArrived;

                    _device.ReceiveFile += DeviceReadyForDownloadCallback;
                    _device.SendFile += DeviceReadyForUploadCallback;

                    _device.ReceiveFileSucess += DeviceReceiveFileSuccess;
                    _device.SendFileSucess += DeviceSendFileSuccess;
                    _device.SendFileFailed += DeviceSendFileFailed;
                    _device.LanguageFileUploaded += LanguageFileUploaded;
                    _device.ReceiveFileSuccessComplete += DeviceReceiveComplete;
                    _device.SendFileSucessComplete += DeviceSendComplete;
                    _device.BroadcastSendFileProgress += DeviceSendFileProgress;
                    _device.IMEIArrived += DeviceIMEIArrived;

                    _device.VerboseCallback += VerboseCallback;
                    _device.DeviceBusy += DeviceBusy;

                    Title = "Pelvotra Manager Pocket Client";
                }
            }

            return result;
        }

        private void BootLoaderActivated(object sender, EventArgs args)
        {
            // Reserved values
            return;
        }

        private void DeviceIMEIArrived(object sender, EventArgs args)
        {
            // Reserved values
            return;
        }

        private void DeviceReceiveComplete(object sender, EventArgs args)
        {
            if (_client.IsConnected)
            {
                String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceDownloadComplete, "");
                _client.Send(request);
            }
        }

        private void DeviceSendComplete(object sender, EventArgs args)
        {
            if (_client.IsConnected)
            {
                String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceUploadComplete, "");
                _client.Send(request);
            }
        }

        private void DeviceReceiveFileProgress(String filePath)
        {
            // Reserved
        }

        private void ReceiveFileCallback(object filePath)
        {            
            // Reserved
        }
      
        /// <summary>
        /// Calls the actual DeviceTransferprogress callback function.
        /// </summary>
        /// <param name="sender">Parameter received from the caller (device)</param>
        /// <param name="args">Event arguments received from the caller</param>
        private void DeviceSendFileProgress(object filePath, EventArgs args)
        {
            String temp = (String)filePath;
            if (_client.IsConnected)
            {
                DeviceSendFileProgress(temp);
            }
        }

        private void DeviceSendFileProgress(String filePath)
        {
            ConnectedPocket dev = (ConnectedPocket)_device;

            // Give device time to initiate the process - maybe on an event, to start observation
            Thread.Sleep(4000);

            if (dev != null)
            {
                if (dev.IsUploading)
                {
                    // A null field means no counter thread is running. Each worker thread clears
                    // its own field when it finishes.
                    if (_sendFileElapsedCounterThread == null)
                    {
                        _sendFileElapsedCounterThread = new Thread(SendFileElapsedTimeCounterCallback);
                        _sendFileElapsedCounterThread.Start(filePath);
                    }

                    if (_sendFileThread == null)
                    {
                        _sendFileThread = new Thread(SendFileCallback);
                        _sendFileThread.Start(filePath);
                    }
                }                
            }
        }

        private void SendFileElapsedTimeCounterCallback(object filePath)
        {
            String tempPath = (String)filePath;
            System.IO.FileInfo fi = new System.IO.FileInfo(tempPath);
            long fileSize = fi.Length;

            ConnectedPocket dev = (ConnectedPocket)_device;

            // Start the stopwatch and wait until file has finished uploading.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            double tSeconds = 0;
            int sampleRate = 400;
            int idleTime = 4000;
            double deviceUploadSpeed = 0;
            while (dev.IsUploading)
            {
                Thread.Sleep(sampleRate);
            }

            stopWatch.Stop();
            tSeconds = stopWatch.Elapsed.TotalSeconds;

            // Wait a bit for device to wrap up things
            Thread.Sleep(idleTime);

            // Do sampling only if transaction was a success
            if (_lastTransferSuccess && tSeconds > 0)
            {
                // The speed sample is bytes divided by elapsed seconds, measured until IsUploading
                // clears. For example, 240000 bytes in 200 s gives 1200 B/s.
                deviceUploadSpeed = fileSize / tSeconds;

                // Save sampling result
                if (deviceUploadSpeed > 0)
                {
                    Pelvotra.Manager.Pocket.Properties.Settings.Default["DeviceUploadSpeed"] = deviceUploadSpeed;
                    _deviceUploadSpeed = deviceUploadSpeed;
                    // The sampled speed is saved to settings so that it survives restarts, and it
                    // is also kept in the field for the next upload.
                    Pelvotra.Manager.Pocket.Properties.Settings.Default.Save();
                    Pelvotra.Manager.Pocket.Properties.Settings.Default.Reload();
                }                
            }

            // Clearing the field allows DeviceSendFileProgress to start a new counter for the next
            // upload.
            _sendFileElapsedCounterThread = null;
        }

        /// <summary>
        /// Method responsible for obtaining upload file progress and notify this value to server for displaying.
        /// </summary>
        /// <param name="filePath">File path to get size from.</param>
        private void SendFileCallback(object filePath)
        {
            String tempPath = (String)filePath;
            System.IO.FileInfo fi = new System.IO.FileInfo(tempPath);
            long fileSize = fi.Length;

            // Get upload speed and approximate to worst case scenario
            double deviceUploadSpeed = _deviceUploadSpeed;
            double errorMargin = (double)Pelvotra.Manager.Pocket.Properties.Settings.Default["DeviceUploadSpeedErrorMargin"];

            // With no sampled speed, no progress is reported. The thread field is cleared so that
            // a later upload can start a new reporter.
            if (deviceUploadSpeed == 0)
            {
                VerboseCallback("Device upload speed not sampled. No progress will be reported for now.", null);
                VerboseCallback("Please check that the device lights are blinking.", null);
                VerboseCallback("If not, you can disconnect the device and reconnect to retry file transfer.", null);
                
                _sendFileThread = null;                
            }
            else
            {
                // Here the margin is added rather than subtracted. For example, 1000 B/s with a
                // margin of 0.2 gives 1200 B/s for the progress estimate.
                double bestUploadSpeed = deviceUploadSpeed + deviceUploadSpeed * errorMargin;

                ConnectedPocket dev = (ConnectedPocket)_device;

                int realSampleRate = MAX_WAIT_HOST_ALIVE_RESET;
                // sleepTimespan is the number of bytes expected per sample: speed / 1000 times the
                // sample interval in milliseconds. For example, 1200 B/s over 1000 ms gives 1200
                // bytes.
                double sleepTimespan = (bestUploadSpeed / 1000) * realSampleRate;
                // The first report starts at 0.1 rather than 0, because a value of 0 would end the
                // loop before anything was sent.
                double percent = 0.1;

                while (percent > 0 && dev.IsUploading)
                {
                    if (_client.IsConnected)
                    {
                        // We fake progress to get an approximate of what user expects, but the truth is only displayed when transfer
                        // is actually completed.
                        String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceUploadProgress, percent);
                        _client.Send(request);

                        // Each step adds the expected bytes as a percentage of the file size. For
                        // example, 1200 bytes of a 120000-byte file adds 1 percent per second.
                        percent = percent + sleepTimespan * 100 / fileSize;
                        // If the estimate goes past 100 it is set to 0, and the loop condition
                        // percent > 0 then stops reporting.
                        if (percent > 100)
                        {
                            percent = 0;
                        }
                    }
                    Thread.Sleep(realSampleRate);
                }

                _sendFileThread = null;
            }            
        }
      
        /// <summary>
        /// Function called when a file has been received successfully from the device.
        /// </summary>
        private void DeviceReceiveFileSuccess(object sender, EventArgs args)
        {
            if (_client.IsConnected)
            {
                String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceDownloadSucess, "");
                _client.Send(request);
            }
        }

        private void DeviceBusy(object sender, EventArgs args)
        {
            if (_client.IsConnected)
            {                
                String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceBusy, "");
                _client.Send(request);
            }
        }

        private void VerboseCallback(object log, EventArgs args)
        {
            Action ac = null;
            if (_device != null)
            {                
                // The UI update and the host relay both run on the dispatcher thread, so messages
                // reach the host in the order they were logged.
                this.Dispatcher.BeginInvoke(ac = delegate() {
                    String msg = (string)log;
                    txtResponse.Text = txtResponse.Text + msg + Environment.NewLine;
                    txtResponse.ScrollToEnd();
                                        
                    if (_client.IsConnected)
                    {
                        String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.ResponseReceived, msg);
                        _client.Send(request);
                    }                                    
                });                                                         
            }                    
        }

        /// <summary>
        /// Function called when a file has been sent successfully to the device.
        /// </summary>
        private void DeviceSendFileSuccess(object sender, EventArgs args)
        {            
            _lastTransferSuccess = true;
            if (_client.IsConnected)
            {
                String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceUploadSuccess, ""); 
                _client.Send(request);
            }
        }

        /// <summary>
        /// Function called when there has been a problem sending a file to the device.
        /// </summary>
        private void DeviceSendFileFailed(object sender, EventArgs args)
        {
            if (_client.IsConnected)
            {
                if (_client.IsConnected)
                {
                    String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceUploadFailed, ""); 
                    _client.Send(request);
                }
            }
        }

        /// <summary>
        /// Called after a language file has been uploaded to the device
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="args">Event arguments</param>
        private void LanguageFileUploaded(object sender, LanguageFileUploadedEventArgs args)
        {
            String languageFileDir = Path.GetDirectoryName(args.Path);

            try
            {
                // Clean-up - delete the temporarily created language file
                File.Delete(args.Path);
                // The directory is removed only if it is empty. Failures are ignored.
                Directory.Delete(languageFileDir);
            }
            catch (Exception)
            {
                // Don't do anything - it'll get deleted eventually
            }
        }

        /// <summary>
        /// Function called when a file has been received from the device.
        /// </summary>
        private void DataArrived(object sender, PortDataArrivedEventArgs args)
        {
            if (_device != null)
            {
                String request;
                this.Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        // Device data is appended to the UI asynchronously but sent to the host
                        // synchronously, so the host may receive it before it appears on screen.
                        txtResponse.Text += args.Data;
                        txtResponse.ScrollToEnd();
                    })
                    );

                if (_client.IsConnected)
                {
                    request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.ResponseReceived, args.Data);
                    _client.Send(request);
                }
            }            
        }

        /// <summary>
        /// Returns a list (string Array) with the path and filenames of the Pelvotra
        /// devices connected to the computer
        /// </summary>
        /// <returns>A string array of available COM ports.</returns>
        public List<String> EnumerateT23Devices()
        {
            List<String> devArray = new List<String>();
            Guid gClass = new Guid(USB_GUID);
            deviceInfoSet = SetupDiGetClassDevs(ref gClass, IntPtr.Zero, //default parm
                                               IntPtr.Zero, //default parm
                                               DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

            // Prevent endless loop from SetupDiEnumDeviceInterfaces() being successful after all devices had been enumerated
            SP_DEVICE_INTERFACE_DATA spdidInit = new SP_DEVICE_INTERFACE_DATA();
            spdidInit.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));

            // Enumeration stops at the first index for which SetupDiEnumDeviceInfo fails. Each
            // index is then reused as the member index for the interface query.
            for (uint dev = 0; SetupDiEnumDeviceInfo(deviceInfoSet, dev, ref spdidInit); dev++)
            {
                int mDevice = (int)dev;

                // Declarations placed inside the for loop 
                // to match the documentation announced on MSDN http://msdn.microsoft.com/en-us/library/ms791345.aspx
                SP_DEVICE_INTERFACE_DATA spdid = new SP_DEVICE_INTERFACE_DATA();
                bool bResult = false;

                spdid.InterfaceClassGuid = gClass;
                spdid.cbSize = Marshal.SizeOf(spdid);

                bResult = SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero,
                    ref gClass, mDevice, ref spdid);
                int requiredsize = 0;

                if (bResult)
                {
                    bResult = false;

                    // This first call passes no buffer, only to learn requiredsize. It is expected
                    // to fail, and its result is overwritten by the next call.
                    bResult = SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref spdid,
                        IntPtr.Zero, 0, ref requiredsize, IntPtr.Zero);

                    IntPtr detailinterface = Marshal.AllocHGlobal(requiredsize);

                    // cbSize here is the fixed header size of the detail structure, not the full
                    // buffer length. On 32-bit this is 4 plus the size of one character; on 64-bit
                    // it is 8 because of alignment.
                    Marshal.WriteInt32(detailinterface, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize)  : 8);

                    bResult = SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref spdid,
                        detailinterface, requiredsize, ref requiredsize, IntPtr.Zero);

                    if (bResult)
                    {
                        String detailinterfacestr = "";
                        // The device path string starts 4 bytes into the buffer, immediately after
                        // the cbSize field.
                        IntPtr devicePathPointer = new IntPtr(detailinterface.ToInt64() + 4);
                        detailinterfacestr = Marshal.PtrToStringAuto(devicePathPointer);
                        Marshal.FreeHGlobal(detailinterface);

                        // Only paths containing T23_REG_PATH (compared without regard to case) are
                        // collected.
                        if (detailinterfacestr != null && detailinterfacestr.ToUpperInvariant().Contains(T23_REG_PATH.ToUpperInvariant()))
                        {
                            devArray.Add(detailinterfacestr);
                        }
                    }
                }
            }

            // The info set is destroyed after the loop. deviceInfoSet is a field and is
            // overwritten by each enumeration call.
            SetupDiDestroyDeviceInfoList(deviceInfoSet);

            return devArray;
        }

        public List<String> EnumeratePocketDevices()
        {
            List<String> devArray = new List<String>();
            Guid gClass = new Guid(USB_GUID);
            deviceInfoSet = SetupDiGetClassDevs(ref gClass, IntPtr.Zero, //default parm
                                               IntPtr.Zero, //default parm
                                               DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);

            // Prevent endless loop from SetupDiEnumDeviceInterfaces() being successful after all devices had been enumerated
            SP_DEVICE_INTERFACE_DATA spdidInit = new SP_DEVICE_INTERFACE_DATA();
            spdidInit.cbSize = Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));

            for (uint dev = 0; SetupDiEnumDeviceInfo(deviceInfoSet, dev, ref spdidInit); dev++)
            {
                int mDevice = (int)dev;

                // Declarations placed inside the for loop 
                // to match the documentation announced on MSDN http://msdn.microsoft.com/en-us/library/ms791345.aspx
                SP_DEVICE_INTERFACE_DATA spdid = new SP_DEVICE_INTERFACE_DATA();
                bool bResult = false;

                spdid.InterfaceClassGuid = gClass;
                spdid.cbSize = Marshal.SizeOf(spdid);

                bResult = SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero,
                    ref gClass, mDevice, ref spdid);

                int requiredsize = 0;

                if (bResult)
                {
                    bResult = false;

                    // This first call only obtains requiredsize. The buffer is then allocated at
                    // that size and the call repeated to fill it.
                    bResult = SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref spdid,
                        IntPtr.Zero, 0, ref requiredsize, IntPtr.Zero);

                    IntPtr detailinterface = Marshal.AllocHGlobal(requiredsize);

                    // cbSize is set to the fixed header size of the detail structure: 4 plus the
                    // size of one character on 32-bit, and 8 on 64-bit.
                    Marshal.WriteInt32(detailinterface, (IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                    bResult = SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref spdid,
                        detailinterface, requiredsize, ref requiredsize, IntPtr.Zero);

                    if (bResult)
                    {
                        String detailinterfacestr = "";
                        // The device path text begins 4 bytes past the start of the buffer, after
                        // cbSize.
                        IntPtr devicePathPointer = new IntPtr(detailinterface.ToInt64() + 4);
                        detailinterfacestr = Marshal.PtrToStringAuto(devicePathPointer);
                        Marshal.FreeHGlobal(detailinterface);

                        if (detailinterfacestr != null)
                        {
                            // If not a match, return
                            String vidReg = @"VID_?28AB";
                            String pidReg = @"PID_?0220";
                            // Matching here ignores case and allows an optional underscore, so
                            // "vid_28ab" and "VID28AB" both qualify.
                            Regex rgxVid = new Regex(vidReg, RegexOptions.IgnoreCase);
                            Regex rgxPID = new Regex(pidReg, RegexOptions.IgnoreCase);

                            Match vidMatch = rgxVid.Match(detailinterfacestr);
                            Match pidMatch = rgxPID.Match(detailinterfacestr);
                            if (vidMatch.Success && pidMatch.Success)
                            {
                                devArray.Add(detailinterfacestr);
                            }
                        }
                    }
                }
            }

            SetupDiDestroyDeviceInfoList(deviceInfoSet);

            return devArray;
        }

        /// <summary>
        /// Method to be called after a T23 device is connected through USB.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Custom event arguments to get what was changed.</param>
        private void PelvotraDeviceArrived(object sender,EventArgs e)
        {
            ConnectionManagerEventArgs args = (ConnectionManagerEventArgs)e;

            String vidReg = @"VID_?28AB";
            String pidReg = @"PID_?0220";
            // Unlike the enumeration match, these patterns are case sensitive, so only upper-case
            // VID and PID text in the notification path is accepted.
            Regex rgxVid = new Regex(vidReg);
            Regex rgxPID = new Regex(pidReg);

            Match vidMatch = rgxVid.Match(args.DevicePath);
            Match pidMatch = rgxPID.Match(args.DevicePath);

            if (vidMatch.Success && pidMatch.Success)
            {
                // Device is just attempting to charge - we need to discard this event
                if (_ignoreDeviceDisconnectCount > 0)
                {
                    return;
                }
                else
                {
                    // Local reconnect after queue transfer
                    if (_device != null && _device.IsConnected)
                    {
                        _device.Open();
                    }
                    else
                    {
                        String serialNumber = GetPocketSerialNumber(args.DevicePath);
                        InitDevice(serialNumber);
                    }

                    // Controls are unlocked only when a device was created and no pending download
                    // was started. A started download leaves the controls locked.
                    if (_device != null && !ProcessPendingFileDownload())
                    {
                        UnlockControls();
                    }
                }
            }
        }

        /// <summary>
        /// Method to be called after a T23 device is disconnected from the USB port.
        /// </summary>
        /// <param name="sender">Sender of this event.</param>
        /// <param name="e">Custom event arguments to get what was changed.</param>
        private void PelvotraDeviceRemoved(object sender, EventArgs e)
        {
            ConnectionManagerEventArgs args = (ConnectionManagerEventArgs)e;

            String vidReg = @"VID_?28AB";
            String pidReg = @"PID_?0220";
            Regex rgxVid = new Regex(vidReg);
            Regex rgxPID = new Regex(pidReg);

            Match vidMatch = rgxVid.Match(args.DevicePath);
            Match pidMatch = rgxPID.Match(args.DevicePath);

            if (vidMatch.Success && pidMatch.Success)
            {
                // Lock controls until device comes back!                
                LockControls();

                // Each expected removal, for example during a reboot after an upload, consumes one
                // count and keeps the device object. Only once the count reaches zero is the
                // device torn down.
                if (_ignoreDeviceDisconnectCount > 0)
                {
                    _ignoreDeviceDisconnectCount--;
                    return;
                }
                else if (_client.IsConnected)
                {
                    DeInitDevice();
                }
            }
        }

        /// <summary>
        /// Deinitiliazes notification from device.
        /// </summary>
        private void DeInitDevice()
        {
            if (_device != null)
            {
                _device.Dispose();
                _device = null;

                if (_client.IsConnected)
                {                    
                    String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceClientDisconnected, "");
                    _client.Send(request);
                }

                Title = "Pelvotra Manager Pocket Client - Disconnected";
                _client.Disconnect();                
            }
        }

        /// <summary>
        /// Gets COM port string from the device path name.
        /// </summary>
        /// <param name="devicePathName">T23 device path name.</param>
        /// <returns>The COM port of the device.</returns>
        private string GetT23DeviceCOMPort(string devicePathName)
        {
            string localMachineKey = @"HKEY_LOCAL_MACHINE\";
            string path = ConvertToRegistryPath(devicePathName);
            string regPath = localMachineKey + @"System\CurrentControlSet\Enum";
            regPath = regPath + path;
            string port = null;

            if (devicePathName.ToUpperInvariant().Contains(T23_REG_PATH.ToUpperInvariant()))
            {
                // GetValue returns null when the key or value is absent, and calling ToString on
                // that throws.
                port = Microsoft.Win32.Registry.GetValue(regPath, "PortName", null).ToString();
            }

            return port;
        }
        
        /// <summary>
        /// Gets registry path from the device path name.
        /// </summary>
        /// <param name="devicePathName">T23 device path name.</param>
        /// <returns>Registry path as string.</returns>
        private string ConvertToRegistryPath(string devicePathName)
        {
            string USB;
            string ID;
            string Instance;
            // The path is split at its first three '#' separators. For example,
            // "\\?\USB#VID_x&PID_y#123#{guid}" becomes "\USB\VID_x&PID_y\123\Device Parameters".
            string regex = @"^\\\\\?\\(?<USB>.*)#(?<ID>.*)#(?<Instance>.*)#.*$";

            Regex rgx = new Regex(regex);
            Match match = rgx.Match(devicePathName);
            

            USB = match.Groups["USB"].Value;
            ID = match.Groups["ID"].Value;
            Instance = match.Groups["Instance"].Value;

            string result = string.Format(@"\{0}\{1}\{2}\Device Parameters", USB, ID, Instance);

            return result;
        }

        /// <summary>
        /// Sends a file to the device.
        /// </summary>
        /// <param name="filename"> File path to be included in the upload.</param>
        private void SendFile(String filename)
        {
            if (_device != null)
            {
                // Allow time for device to reboot with new firmware
                if (Path.GetExtension(filename).ToUpper().Equals(".LD",StringComparison.OrdinalIgnoreCase) || Path.GetExtension(filename).ToUpper().Equals(".LDB",StringComparison.OrdinalIgnoreCase))
                {
                    _ignoreDeviceDisconnectCount = 4;
                }

                else if (Path.GetExtension(filename).ToUpper().Equals(".ENC", StringComparison.OrdinalIgnoreCase))
                {
                    _ignoreDeviceDisconnectCount = 3;
                }
                else
                {
                    _ignoreDeviceDisconnectCount = 2;
                }

                UploadFile(filename);
            }            
        }

        /// <summary>
        /// Uploads a file to the device, taking theupload speed into consideration.
        /// </summary>
        /// <param name="filename"> File path to be included in the upload.</param>
        private void UploadFile(String filename)
        {
            ConnectedPocket dev = (ConnectedPocket)_device;
            _lastTransferSuccess = false;

            // Get upload speed and approximate to worst case scenario
            double deviceUploadSpeed = _deviceUploadSpeed;
            double errorMargin = _deviceUploadSpeedErrorMargin;
            // Despite its name, bestUploadSpeed here subtracts the margin. For example, 1000 B/s
            // with a margin of 0.2 gives 800 B/s handed to the device.
            double bestUploadSpeed = deviceUploadSpeed - deviceUploadSpeed * errorMargin;

            dev.UploadSpeed = bestUploadSpeed;
            _device.UploadFile(filename);
        }
        #endregion

        #region UI Event Handlers
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                _device.SendCommand(txtCommand.Text, true, true);

                txtResponse.Text = txtResponse.Text + txtCommand.Text + ">" + Environment.NewLine;

                if (_client.IsConnected)
                {

                    String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.SendingCommand, txtCommand.Text);
                    _client.Send(request);
                }
                txtCommand.Text = "";
            }
        }

        private void txtCommand_KeyUp(object sender, KeyEventArgs e)
        {
            if (_device != null)
            {
                if (e.Key == Key.Return)
                {
                    if (!String.IsNullOrEmpty(txtCommand.Text))
                    {
                        if (!ProcessApplicationCommand(txtCommand.Text))
                        {
                            _device.SendCommand(txtCommand.Text, true, true);

                            txtResponse.Text = txtResponse.Text + txtCommand.Text + ">" + Environment.NewLine;

                            if (_client.IsConnected)
                            {

                                String request = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.SendingCommand, txtCommand.Text);
                                _client.Send(request);
                            }
                            txtCommand.Text = "";
                        }
                    }
                }
            }           
        }

        /// <summary>
        /// Process application commands directly, for testing purpouses.
        /// </summary>
        /// <param name="cmd">The entered commands</param>
        /// <returns>True if it's an application command, false otherwise.</returns>
        private bool ProcessApplicationCommand(string cmd)
        {
            if (_device != null)
            {
                switch (cmd)
                {
                    case "SetUTF8Encoding":
                        _device.DeviceEncoding = Encoding.UTF8;
                        return true;
                    case "SetUTF16Encoding":
                        _device.DeviceEncoding = Encoding.Unicode;
                        return true;
                    default:
                        break;
                }
            }
            return false;            
        }

        private void txtResponse_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Moving the caret to the end keeps the newest text in view after every change.
            txtResponse.CaretIndex = txtResponse.Text.Length;
            txtResponse.ScrollToEnd();
        }

        private void mnuSave_Click(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(txtResponse.Text))
            {
                _fbd.Description = "Save log";
                _fbd.RootFolder = Environment.SpecialFolder.Desktop;
                System.Windows.Forms.DialogResult result = _fbd.ShowDialog();

                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    String saveLocation = _fbd.SelectedPath;
                    if (Directory.Exists(saveLocation))
                    {
                        ParameterizedThreadStart pts = new ParameterizedThreadStart(Helper.AppendToFile);
                        // The file name is the current local time, so two saves in the same second
                        // use the same file name.
                        String timeNow = DateTime.Now.ToString("yyyy-MM-dd-H-mm-ss");
                        String fileLocation = saveLocation + "\\" + timeNow + ".txt";

                        Pelvotra.Auxiliary.FileInfo fi = new Pelvotra.Auxiliary.FileInfo(fileLocation, txtResponse.Text);
                        Thread t = new Thread(pts);
                        t.Start(fi);
                    }
                }
            }
        }

        private void mnuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void mnuSendFile_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                _ofd.FileName = "";
                _ofd.DefaultExt = "*.*";
                _ofd.Filter = "All Files | *.*";

                if (_ofd.ShowDialog(this).Value)
                {
                    // Process .cf files for testing
                    if (Path.GetExtension(_ofd.FileName).ToUpper().Equals(".CF",StringComparison.OrdinalIgnoreCase))
                    {
                        _device.LoadConfiguration(_ofd.FileName);
                        return;
                    }

                    // Allow time for device to reboot with new firmware
                    if (Path.GetExtension(_ofd.FileName).ToUpper().Equals(".LD", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(_ofd.FileName).ToUpper().Equals(".LDB", StringComparison.OrdinalIgnoreCase))
                    {
                        _ignoreDeviceDisconnectCount = 4;
                    }
                    else if (Path.GetExtension(_ofd.FileName).ToUpper().Equals(".ENC", StringComparison.OrdinalIgnoreCase))
                    {
                        _ignoreDeviceDisconnectCount = 3;
                    }
                    else
                    {
                        _ignoreDeviceDisconnectCount = 2;
                    }
                    UploadFile(_ofd.FileName);
                }
            }            
        }

        // Event log 41 from the device
        private void mnuReceiveFileEventlog_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _ignoreDeviceDisconnectCount = 2;

                    // 41 is the log identifier passed for the event log. Two removals are ignored
                    // during the download.
                    dev.GetLog(_fbd.SelectedPath, (int)LogType.EVENTLOG);
                }
            }
        }

        // Event log 42 from the device
        private void mnuReceiveFileEventlog1_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.EVENTLOG1);
                }
            }
        }

        // This is the missing reference Log: 151 from the device
        private void mnuReceiveFileFixlog0_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For fewer disconnects. We need to examine why do we get so many from logging                
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.FIXLOG0);
                }
            }
        }

        // This is the missing reference Log: 152 from the device
        private void mnuReceiveFileFixlog1_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For fewer disconnects. We need to examine why do we get so many from logging                
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.FIXLOG1);
                }
            }
        }      

        // Blackbox 50 from the device
        private void mnuReceiveFileBlackbox_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For fewer disconnects. We need to examine why do we get so many from logging                
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.BLACKBOXLOG);
                }
            }
        }

        //New Tracelog Dialog 160
        private void mnuReceiveFileTracelog_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For fewer disconnects. We need to examine why do we get so many from logging                
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.TRACELOG);
                }
            }
        }

        //New Userconf Dialog 62
        private void mnuReceiveFileUserconf_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For fewer disconnects. We need to examine why do we get so many from logging                
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.USERCONF);
                }
            }
        }

        //New SMSbuffer Dialog 2021
        private void mnuReceiveFileSmsbuffer_Click(object sender, RoutedEventArgs e)
        {
            if (_device != null)
            {
                ConnectedPocket dev = (ConnectedPocket)_device;

                if (_fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // For fewer disconnects. We need to examine why do we get so many from logging                
                    _ignoreDeviceDisconnectCount = 2;

                    dev.GetLog(_fbd.SelectedPath, (int)LogType.SMSBUFFER);
                }
            }
        }



        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            List<String> deviceList = this.EnumeratePocketDevices();

            if (deviceList.Count > 0)
            {
                // Only the first matching device is used when more than one is attached.
                String devicePath = deviceList.FirstOrDefault<String>();
                String serialNumber = GetPocketSerialNumber(devicePath);
                InitDevice(serialNumber);

                // As on arrival, controls stay locked while a pending download is in progress.
                if (_device != null && !ProcessPendingFileDownload())
                {
                    UnlockControls();
                }
            }
            else
            {                
                LockControls();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_device != null)
            {
                // This might need to be removed to allow for continual programing
                DeInitDevice();
            }
            
            // The process is killed unconditionally on close, which also ends the observer and
            // worker threads.
            Process.GetCurrentProcess().Kill();
        }        

        #region DeviceEventHandlers        
        private void DeviceReadyForDownloadCallback(object sender, EventArgs args)
        {            
            if (_client.IsConnected)
            {
                string message = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceReadyForDownload, "");
                _client.Send(message);
            }
        }

        private void DeviceReadyForUploadCallback(object sender, EventArgs args)
        {
            if (_client.IsConnected)
            {
                String message = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.DeviceReadyForUpload, "");
                _client.Send(message);
            }
        }
        #endregion

        private void Window_Activated(object sender, EventArgs e)
        {
            if (_client.IsConnected)
            {
                // The serial number is sent as content each time the window is activated.
                String message = TMMessage.CreateMessage("host", _uid, _serialNumber, DestinationLevel.Application, HostAction.ClientActivated, _serialNumber);
                _client.Send(message);
            }
        }

        private void mnuDownloadLogs_Click(object sender, RoutedEventArgs e)
        {
            //Obtain folder browser to allow user to save the file in desired location
            _fbd.Description = "Select the folder to save the files";
            _fbd.RootFolder = Environment.SpecialFolder.Desktop;
            System.Windows.Forms.DialogResult result = _fbd.ShowDialog();

            if (result == System.Windows.Forms.DialogResult.OK)
            {
                String saveLocation = _fbd.SelectedPath;
                if (Directory.Exists(saveLocation))
                {
                    _device.GetLogs(saveLocation);
                }
                else
                {
                    MessageBox.Show(saveLocation + this.Resources["msgbox_DirNotFoundDesc"].ToString(), this.Resources["msgbox_DirNotFoundTitle"].ToString(), MessageBoxButton.OK,MessageBoxImage.Error);
                }
            }
        }

        #endregion      
    }
}
