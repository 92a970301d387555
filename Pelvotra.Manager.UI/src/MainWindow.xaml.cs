using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Pelvotra.Auxiliary;
using Pelvotra.MessageProtocol;
using Pelvotra.TCPChannel;

namespace Pelvotra.Manager.UI
{
    /// <summary>
    /// The Manager's window: follows the plugged devices, runs a ClientGateway for each, and gives
    /// the selected device its actions.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Matches USB devices with this vendor and product id; each backslash is escaped once for
        /// C# and once for WQL, and the trailing % matches the serial number part.
        /// </summary>
        private const string POCKET_DEVICE_QUERY = "SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\VID_28AB&PID_0220\\\\%'";

        /// <summary>
        /// Keys are serial port names or Pocket serial numbers, and both kinds share one key space.
        /// </summary>
        private readonly Dictionary<string, ClientGateway> _gateways = new Dictionary<string, ClientGateway>();
        /// <summary>
        /// Holds the files still to upload for each gateway; an entry exists only while a reload is
        /// running.
        /// </summary>
        private readonly Dictionary<ClientGateway, Queue<string>> _reloadQueues = new Dictionary<ClientGateway, Queue<string>>();
        /// <summary>
        /// DispatcherTimer raises Tick on the UI thread, so every change to these dictionaries
        /// happens on that thread.
        /// </summary>
        private readonly DispatcherTimer _deviceWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private Server _server;
        private DeviceManager _deviceManager;

        public MainWindow()
        {
            InitializeComponent();
        }

        private ClientGateway SelectedDevice
        {
            get { return lstDevices.SelectedItem as ClientGateway; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // This address and port must match the ones the device client programs connect to.
            _server = new Server("127.0.0.1", 3000);
            _deviceManager = new DeviceManager(ref lstDevices);
            // Subscribing before Start means messages from the very first client already reach the
            // DeviceManager.
            _server.MessageReceivedHandler += _deviceManager.TCPMessageReceived;
            _server.Start();

            _deviceWatch.Tick += (s, args) => FollowPluggedDevices();
            _deviceWatch.Start();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _deviceWatch.Stop();
            foreach (string port in _gateways.Keys.ToList())
            {
                // Each gateway is removed through the DeviceManager before the server stops;
                // _gateways itself is left as it is.
                _deviceManager.RemoveDevice(port);
            }
            _server.Stop();
        }

        /// <summary>
        /// Starts a gateway for each newly plugged device and removes the gone ones.
        /// </summary>
        private void FollowPluggedDevices()
        {
            // Port names and Pocket serial numbers are merged into one list, so a name that
            // appears in both is handled as a single device.
            List<string> plugged = SerialPort.GetPortNames().Concat(GetPocketSerialNumbers()).ToList();
            // ToList takes a snapshot, because the predicate reads _gateways while the loop adds
            // to it.
            foreach (string port in plugged.Where(p => !_gateways.ContainsKey(p)).ToList())
            {
                ClientGateway gateway = new ClientGateway(port, _server);
                // BeginInvoke queues the dialog on the UI thread, whatever thread raised the
                // event.
                gateway.InvokeFirmwareFileDialog += (s, args) => Dispatcher.BeginInvoke(new Action(() => UploadFirmware(gateway)));
                gateway.DeviceStatusChanged += (s, args) => Dispatcher.BeginInvoke(new Action(() => ContinueReload(gateway, args.State)));
                _gateways.Add(port, gateway);
                _deviceManager.AddDevice(port, ref gateway);
            }
            // The keys are copied because the loop removes entries from _gateways.
            foreach (string port in _gateways.Keys.Where(p => !plugged.Contains(p)).ToList())
            {
                // A Pocket re-enumerates during flasher work: its gateway expects that many disconnects.
                if (_gateways[port].IgnoreDeviceDisconnectCount > 0)
                {
                    // For example, with a count of 2, the next two polls that miss the device keep
                    // the gateway and the third removes it.
                    _gateways[port].IgnoreDeviceDisconnectCount--;
                    continue;
                }
                // The reload queue is keyed by the gateway object, so it is dropped before the
                // gateway goes.
                _reloadQueues.Remove(_gateways[port]);
                _gateways.Remove(port);
                _deviceManager.RemoveDevice(port);
            }
        }

        private static IEnumerable<string> GetPocketSerialNumbers()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(POCKET_DEVICE_QUERY))
            {
                // DeviceID ends with the serial number after its last backslash, so
                // USB\VID_28AB&PID_0220\ABC gives ABC. ToList reads the results before the
                // searcher is disposed.
                return searcher.Get().Cast<ManagementObject>().Select(device => ((string)device["DeviceID"]).Split('\\').Last()).ToList();
            }
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            ClientGateway device = SelectedDevice;
            if (device != null && txtCommand.Text.Length > 0)
            {
                // Addressed at Device level to the gateway's client uid, so the client's
                // MessageReceived hands the typed text to SendCommand.
                device.SendMessage(TMMessage.CreateMessage(device.ClientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, txtCommand.Text), true, true);
                txtCommand.Clear();
            }
        }

        private void txtCommand_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Pressing Enter in the command box acts like the Send button.
                btnSend_Click(sender, e);
            }
        }

        private void btnSendFile_Click(object sender, RoutedEventArgs e)
        {
            ClientGateway device = SelectedDevice;
            OpenFileDialog dialog = new OpenFileDialog();
            if (device != null && dialog.ShowDialog(this) == true)
            {
                Upload(device, dialog.FileName);
            }
        }

        private static void Upload(ClientGateway device, string filePath)
        {
            // A file with the configuration extension, compared ignoring case, is loaded as a
            // configuration; any other file is uploaded as it is.
            if (Path.GetExtension(filePath).Equals(Global.EXTENSION_CONFIGURATION, StringComparison.OrdinalIgnoreCase))
            {
                device.LoadConfiguration(filePath);
            }
            else
            {
                device.UploadFile(filePath);
            }
        }

        private void btnGetLogs_Click(object sender, RoutedEventArgs e)
        {
            ClientGateway device = SelectedDevice;
            if (device == null)
            {
                return;
            }
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                if (device.DeviceType == Global.DeviceType.Pocket)
                {
                    // The Pocket client reads the logs to download and their folder from these files.
                    string[] logs = new[] { PocketLogs.PreDownloadCommands }.Concat(PocketLogs.Logs).ToArray();
                    // The same list is written to the Manager's writable folder and to a temp file
                    // keyed by the device port, and the chosen folder goes to a second temp file.
                    File.WriteAllLines(Helper.GetWritablePelvotraManagerFolder() + "\\pocketlogs.dat", logs);
                    File.WriteAllLines(Helper.GenerateTempFilePath("pocketlogs.dat", device.PortName), logs);
                    File.WriteAllLines(Helper.GenerateTempFilePath("pocketlogsdest.dat", device.PortName), new[] { dialog.SelectedPath });
                }
                // The chosen folder is passed to the gateway for every device type, not only for
                // Pocket.
                device.DownloadMultipleFiles(dialog.SelectedPath);
            }
        }

        private void btnReloadFiles_Click(object sender, RoutedEventArgs e)
        {
            ClientGateway device = SelectedDevice;
            if (device == null)
            {
                return;
            }
            ReloadFileDialog dialog = new ReloadFileDialog(device) { Owner = this };
            dialog.OKButtonClicked += (s, args) =>
            {
                // The chosen files go one after another, each when the one before reports success.
                Dictionary<string, string> files = FileReloads.Instance.TakePendingUpload(device.IMEI);
                // Each value may hold several paths separated by '|'. For example,
                // {".cfg":"a.cfg|b.cfg", ".bin":"c.bin"} queues a.cfg, b.cfg, c.bin in the
                // dictionary's enumeration order. With nothing pending, the queue starts empty.
                _reloadQueues[device] = new Queue<string>(files.Values.SelectMany(f => f.Split('|')));
                // A synthetic success status starts the chain, so the first file is dequeued here;
                // an empty queue is removed at once.
                ContinueReload(device, Status.FileUploaded);
            };
            dialog.ShowDialog();
        }

        private void ContinueReload(ClientGateway device, Status status)
        {
            Queue<string> files;
            // Any other status, or a gateway with no reload running, leaves the queue untouched.
            if ((status == Status.FileUploaded || status == Status.ConfigurationLoaded) && _reloadQueues.TryGetValue(device, out files))
            {
                if (files.Count > 0)
                {
                    Upload(device, files.Dequeue());
                }
                else
                {
                    // The queue is removed on the status that follows the last upload, after which
                    // later statuses from this gateway are ignored.
                    _reloadQueues.Remove(device);
                }
            }
        }

        private void btnReflashBootloader_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
            {
                // The firmware is chosen when the device reports bootloader mode (UploadFirmware).
                SelectedDevice.ReflashBootLoader("");
            }
        }

        private void UploadFirmware(ClientGateway device)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Firmware (*.bin;*.fw)|*.bin;*.fw" };
            if (dialog.ShowDialog(this) == true)
            {
                device.UploadFile(dialog.FileName);
            }
        }

        private void btnUTF8_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
            {
                // The value 0 stands for UTF-8, as opposed to 1 for UTF-16.
                SelectedDevice.SetEncoding(0);
            }
        }

        private void btnUTF16_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
            {
                SelectedDevice.SetEncoding(1);
            }
        }

        private void btnShowClient_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedDevice != null)
            {
                SelectedDevice.Show();
            }
        }
    }
}
