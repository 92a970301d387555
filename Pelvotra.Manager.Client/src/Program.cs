/*
 * Bridges one T23 device on a serial port to the Manager over a local TCP connection. Main opens
 * the device named by the first argument, starts the serial pump, and forwards each device event
 * to the Manager through SendToManager with a matching HostAction. It then connects and announces
 * its port. Messages from the Manager arrive in MessageReceived on the TCP reader thread, which
 * keeps only those addressed to this client's uid and turns them into device calls or application
 * actions. Main then polls until KillProcess sets _exit or the connection drops, and closes both
 * ends.
 */
using System;
using System.Text;
using System.Threading;
using Pelvotra.Auxiliary;
using Pelvotra.Core;
using Pelvotra.MessageProtocol;
using Pelvotra.TCPChannel;

namespace Pelvotra.Manager.Client
{
    /// <summary>
    /// The T23 client: drives the T23 on the serial port given and relays between it and the
    /// Manager over TCP on 127.0.0.1:3000. The Manager's ClientGateway starts it.
    /// </summary>
    public static class Program
    {
        private const string SERVER_IP = "127.0.0.1";
        private const int SERVER_PORT = 3000;

        private static readonly ManualResetEvent _exit = new ManualResetEvent(false);
        /// <summary>
        /// A new GUID for each process identifies this client: it is the sender id on every message
        /// sent, and MessageReceived drops any message whose IsForMe check fails against it.
        /// </summary>
        private static readonly string _uid = Guid.NewGuid().ToString();
        private static string _port;
        private static ConnectedT23 _device;
        private static Pelvotra.TCPChannel.Client _client;

        public static int Main(string[] args)
        {
            // The first argument is the serial port name, and it also tags every message this
            // client sends.
            _port = args[0];
            try
            {
                _device = new ConnectedT23(_port);
            }
            catch (Exception ex)
            {
                Helper.LogErrorEvent(ex);
                // A nonzero exit code reports that the device object could not be created, before
                // any connection to the Manager is made.
                return 1;
            }
            SerialDataReceivedPump.Start(_device.Port);

            _device.PortDataArrivedEvent += (s, e) =>
            {
                // Only text that arrives while the device is in Command mode is relayed as a
                // response; text arriving in any other mode is not forwarded.
                if (_device.CurrentMode == ConnectedPelvotraDeviceBase.Mode.Command)
                {
                    SendToManager(HostAction.ResponseReceived, e.Data);
                }
            };
            _device.SendFile += (s, e) => SendToManager(HostAction.DeviceReadyForUpload, "");
            _device.ReceiveFile += (s, e) => SendToManager(HostAction.DeviceReadyForDownload, "");
            // Progress events carry no value, so the current percentage is read from the device
            // each time the event fires.
            _device.BroadcastSendFileProgress += (s, e) => SendToManager(HostAction.DeviceUploadProgress, _device.SendPercentage);
            _device.BroadcastReceiveFileProgress += (s, e) => SendToManager(HostAction.DeviceDownloadProgress, _device.ReceivePercentage);
            _device.SendFileSucess += (s, e) => SendToManager(HostAction.DeviceUploadSuccess, "");
            // A finished firmware upload is reported to the Manager as an ordinary upload success.
            _device.FWFileUploaded += (s, e) => SendToManager(HostAction.DeviceUploadSuccess, "");
            _device.ReceiveFileSucess += (s, e) => SendToManager(HostAction.DeviceDownloadSucess, "");
            _device.BootLoaderCallback += (s, e) => SendToManager(HostAction.BootLoaderActivated, "");
            // The detected device type is sent as its integer value.
            _device.DeviceTypeDetected += (s, e) => SendToManager(HostAction.SetHostDeviceType, (int)e.DeviceType);

            _client = new Pelvotra.TCPChannel.Client();
            _client.MessageReceivedHandler += MessageReceived;
            // SendToManager checks IsConnected, so device events raised before this point are
            // dropped rather than queued.
            _client.Connect(SERVER_IP, SERVER_PORT);
            // The first message after connecting gives the port name as its content.
            SendToManager(HostAction.NewDeviceClientConnected, _port);

            // The client ends on the Manager's KillProcess or when the connection to it closes.
            while (!_exit.WaitOne(500) && _client.IsConnected)
            {
            }
            // Closing the TCP client also ends its reader thread, and IsConnected stays false from
            // then on.
            _client.Disconnect();
            _device.Dispose();
            return 0;
        }

        private static void SendToManager(HostAction action, object content)
        {
            // Device events raised before Connect, or after the Manager has closed the connection,
            // are dropped without error.
            if (_client != null && _client.IsConnected)
            {
                // Each message carries this client's uid and port and is sent at Application level
                // with the given action and content.
                _client.Send(TMMessage.CreateMessage("host", _uid, _port, DestinationLevel.Application, action, content));
            }
        }

        private static void MessageReceived(string text)
        {
            // This runs on the TCP reader thread, so the device calls below run on that thread
            // too.
            TMMessage message = new TMMessage(text);
            if (!message.IsForMe(_uid))
            {
                return;
            }
            int action = Convert.ToInt32(message.GetHeaderValue("action"));
            string content = message.GetContentValue("content");
            try
            {
                // Device-level messages become device operations and every other level is treated
                // as application-level; actions missing from both switches are ignored.
                if (Convert.ToInt32(message.GetHeaderValue("destLevel")) == (int)DestinationLevel.Device)
                {
                    switch ((DeviceAction)action)
                    {
                        case DeviceAction.SendCommand:
                            _device.SendCommand(content, true, true);
                            break;
                        case DeviceAction.UploadFile:
                            _device.UploadFile(content);
                            break;
                        case DeviceAction.DownloadMultipleFiles:
                            _device.GetLogs(content);
                            break;
                    }
                }
                else
                {
                    switch ((ApplicationAction)action)
                    {
                        case ApplicationAction.SetDeviceConnectionEncoding:
                            // Content "1" selects UTF-16 (Encoding.Unicode); any other content,
                            // including null, selects UTF-8.
                            _device.SetDeviceEncoding(content == "1" ? Encoding.Unicode : Encoding.UTF8);
                            break;
                        case ApplicationAction.KillProcess:
                            // Once _exit is set, Main's WaitOne returns true, so the loop ends and
                            // cleanup runs.
                            _exit.Set();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed device or encoding call is logged, and the reader thread goes on with
                // later messages.
                Helper.LogErrorEvent(ex);
            }
        }
    }
}
