using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Pelvotra.Auxiliary;
using Pelvotra.Core;
using Pelvotra.Manager.UI;
using Pelvotra.MessageProtocol;
using Pelvotra.TCPChannel;
using Xunit;

namespace Pelvotra.Tests
{
    /// <summary>
    /// The whole chain: ClientGateway and Server, TCP, the T23 client process, ConnectedT23, the
    /// serial port and the device stand-in.
    /// </summary>
    public class T23Tests
    {
        /// <summary>
        /// A static field, so every test in the class uses this one server on port 3000.
        /// </summary>
        static readonly Server Manager = StartServer();

        static Server StartServer()
        {
            var server = new Server("127.0.0.1", 3000);
            server.Start();
            return server;
        }

        /// <summary>
        /// Defaults to 30 s rather than the helper's 20 s, because this chain runs through TCP, a
        /// separate client process and the serial link.
        /// </summary>
        static void WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            TestHelpers.WaitFor(condition, milliseconds);
        }

        /// <summary>Runs a device stand-in and a gateway on it, connected to its client.</summary>
        static void WithGateway(string port, Action<SerialDevice, ClientGateway> test, string options = "")
        {
            using (var device = new SerialDevice(port, options))
            {
                var gateway = new ClientGateway(port, Manager);
                try
                {
                    WaitFor(() => gateway.IsConnected);
                    test(device, gateway);
                }
                finally
                {
                    gateway.Dispose();
                }
            }
        }

        static void Send(ClientGateway gateway, string command)
        {
            // Wraps the command in a TMMessage at Device level with the SendCommand action and
            // sends it through the gateway.
            gateway.SendMessage(TMMessage.CreateMessage(gateway.ClientUID, "host", "", DestinationLevel.Device, DeviceAction.SendCommand, command), true, true);
        }

        [Fact]
        public void TheVersionQueryFillsTheDeviceIdentity()
        {
            WithGateway("COM21", (device, gateway) =>
            {
                bool arrived = false;
                gateway.IMEIArrived += (s, e) => arrived = true;
                object lifetimeSender = null;
                // DeviceLifetime is handed the gateway by ref. Its own IMEIArrived event must name
                // that same gateway object as the sender.
                new DeviceLifetime(ref gateway).IMEIArrived += (s, e) => lifetimeSender = s;

                WaitFor(() => arrived);
                WaitFor(() => lifetimeSender != null);
                Assert.Same(gateway, lifetimeSender);
                Assert.Equal("Pelvotra T23", gateway.Name);
                Assert.Equal("6.05B", gateway.Firmware);
                Assert.Equal("356000000000021", gateway.IMEI);
                Assert.Equal("244000000000021", gateway.IMSI);
            }, "--imei 356000000000021");
        }

        [Fact]
        public void ACommandAndItsReplyShowInTheResponse()
        {
            WithGateway("COM22", (device, gateway) =>
            {
                Send(gateway, "STATUS");

                WaitFor(() => (gateway.Response ?? "").Contains("OK: STATUS"));
                // The response starts with the command and '>', followed by the device's reply.
                Assert.StartsWith("STATUS>", gateway.Response);
            });
        }

        [Fact]
        public void UploadsReachTheDeviceAndItsVersion()
        {
            WithGateway("COM23", (device, gateway) =>
            {
                var statuses = new BlockingCollection<Status>();
                gateway.DeviceStatusChanged += (s, e) => statuses.Add(e.State);
                string language = TestHelpers.NewFile("en.LF", string.Join("\r\n", Enumerable.Range(0, 300).Select(i => "TEXT" + i + "=Text " + i)));
                string landmarks = TestHelpers.NewFile("places.LDB", new string('P', 3000));

                gateway.UploadFileT23(language);
                // The landmark upload starts only after the language file has been reported
                // uploaded. Its completion is then counted as the second FileUploaded.
                WaitFor(() => statuses.Contains(Status.FileUploaded));
                gateway.UploadFileT23(landmarks);
                WaitFor(() => statuses.Count(s => s == Status.FileUploaded) == 2);

                Assert.Equal(File.ReadAllBytes(language), File.ReadAllBytes(Path.Combine(device.Store, "en.LF")));
                Assert.Equal(File.ReadAllBytes(landmarks), File.ReadAllBytes(Path.Combine(device.Store, "places.LDB")));
                Send(gateway, "VERSION");
                // After the uploads, a VERSION query reports both file names back into the
                // gateway's properties.
                WaitFor(() => gateway.LanguageFile == "en.LF" && gateway.LocationDirectory == "places.LDB");
            });
        }

        [Fact]
        public void AFirmwareUploadIsFollowedByTheUpgrade()
        {
            WithGateway("COM24", (device, gateway) =>
            {
                string firmware = TestHelpers.NewFile("fw.BIN", new string('F', 2000));

                gateway.UploadFileT23(firmware);

                WaitFor(() => device.Received.Contains("FW, upgrade"));
                // Exactly two FW commands reach the device, the upload and then the upgrade, in
                // that order.
                Assert.Equal(new[] { "FW, upload", "FW, upgrade" }, device.Received.Where(r => r.StartsWith("FW")));
                Assert.Equal(File.ReadAllBytes(firmware), File.ReadAllBytes(Path.Combine(device.Store, "fw.BIN")));
            });
        }

        [Fact]
        public void AConfigurationIsSentLineByLineWithManagerCommandsKept()
        {
            WithGateway("COM25", (device, gateway) =>
            {
                var statuses = new BlockingCollection<Status>();
                gateway.DeviceStatusChanged += (s, e) => statuses.Add(e.State);
                // Traced: "// setup" and the empty line are skipped, and "tm_echo applying" is
                // handled by the gateway itself. Only the three device lines go out.
                string configuration = TestHelpers.NewFile("setup.CF", "// setup\r\nAPN,internet\r\ntm_echo applying\r\n\r\nINTERVAL,60\r\nLU,ALL\r\n");

                gateway.LoadConfiguration(configuration);

                WaitFor(() => statuses.Contains(Status.ConfigurationLoaded));
                // Version queries are filtered out, because the gateway sends these on its own, as
                // the identity test shows.
                Assert.Equal(new[] { "APN,internet", "INTERVAL,60", "LU,ALL" }, device.Received.Where(r => !r.Equals("version", StringComparison.OrdinalIgnoreCase)));
                // The tm_echo text appears in the gateway's response, followed by a newline.
                Assert.Contains("applying" + Environment.NewLine, gateway.Response);
                File.WriteAllText(configuration, "");
            });
        }

        [Fact]
        public void LogsAreDownloadedNamedWithTheImeiAndDate()
        {
            WithGateway("COM26", (device, gateway) =>
            {
                var statuses = new BlockingCollection<Status>();
                gateway.DeviceStatusChanged += (s, e) => statuses.Add(e.State);
                string folder = TestHelpers.NewFolder();

                gateway.DownloadMultipleFiles(folder);

                WaitFor(() => device.Received.Contains("log, download"), 60000);
                // Three DeviceLogsSaved states mean all three logs have been written.
                WaitFor(() => statuses.Count(s => s == Status.DeviceLogsSaved) == 3);
                string date = DateTime.Now.ToString("yyyy-MM-dd_");
                // Sorting the names puts AppLog, DumLog and GPSLog in that order, which the
                // assertions below rely on.
                string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                // On failure, the message lists the file names that were actually found.
                Assert.True(3 == files.Length, string.Join(", ", files));
                Assert.StartsWith("AppLog_356000000000026_" + date, files[0]);
                Assert.StartsWith("DumLog_356000000000026_" + date, files[1]);
                Assert.StartsWith("GPSLog_356000000000026_" + date, files[2]);
                Assert.EndsWith(".nmea", files[2]);
                Assert.Contains("SYSTEMSTATUS,ALL", File.ReadAllText(Path.Combine(folder, files[2])));
                Assert.Contains("gprslog, download", device.Received);
            }, "--imei 356000000000026");
        }

        [Fact]
        public void AfterALanguageUploadGetLogsWritesEveryLog()
        {
            WithGateway("COM29", (device, gateway) =>
            {
                var statuses = new BlockingCollection<Status>();
                gateway.DeviceStatusChanged += (s, e) => statuses.Add(e.State);
                // A language upload comes first, to show that a later log download is not
                // disturbed by it.
                gateway.UploadFileT23(TestHelpers.NewFile("fr.LF", "TEXT0=Texte 0"));
                WaitFor(() => (gateway.Response ?? "").Contains("File Transfer Succesful!"));
                string folder = TestHelpers.NewFolder();

                gateway.DownloadMultipleFiles(folder);

                // All three logs are still saved after the upload.
                WaitFor(() => statuses.Count(s => s == Status.DeviceLogsSaved) == 3, 60000);
                Assert.Equal(3, Directory.GetFiles(folder).Length);
            });
        }

        [Fact]
        public void ReflashingTheBootloaderAsksForTheFirmware()
        {
            WithGateway("COM27", (device, gateway) =>
            {
                bool asked = false;
                gateway.InvokeFirmwareFileDialog += (s, e) => asked = true;

                // Given an empty path, the gateway enters bootloader mode and raises
                // InvokeFirmwareFileDialog to ask for a firmware file.
                gateway.ReflashBootLoader("");

                WaitFor(() => gateway.IsBootLoaderMode);
                WaitFor(() => asked);
                Assert.Equal(Global.DeviceType.T23, gateway.DeviceType);
            });
        }

        [Fact]
        public void ACorruptedPacketIsRefusedAndSentAgain()
        {
            using (var device = new SerialDevice("COM28", "--corrupt"))
            using (var t23 = new ConnectedT23("COM28"))
            {
                SerialDataReceivedPump.Start(t23.Port);
                string folder = TestHelpers.NewFolder();
                bool received = false;
                t23.ReceiveFileSucess += (s, e) => received = true;

                t23.SendCommand("gpslog, download", true, true);
                // GetLog is called only once the device has switched to Receive mode after the
                // download command.
                WaitFor(() => t23.CurrentMode == ConnectedPelvotraDeviceBase.Mode.Receive, 5000);
                t23.GetLog(folder);

                WaitFor(() => received);
                Assert.Contains("NAK: packet 1 sent again", device.Log);
                // The resent packet completes the file, whose content is the command echoed back
                // with CRLF.
                Assert.Equal("gpslog, download\r\n", File.ReadAllText(Path.Combine(folder, "GPSLog.nmea")));
            }
        }

        [Fact]
        public void APacketAfterOtherBytesWritesItsPayloadOnly()
        {
            // Traced: five zero bytes, then 0x01 at index 5, two zero bytes, ten 'A' bytes at
            // indexes 8 to 17, and zeros to the end. GetWriteSize from offset 5 must return 10,
            // the payload alone.
            byte[] buffer = new byte[200];
            buffer[5] = 0x01;
            for (int i = 0; i < 10; i++) buffer[5 + 3 + i] = (byte)'A';

            object size = typeof(ConnectedT23).GetMethod("GetWriteSize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { buffer, 5 });

            Assert.Equal(10, size);
        }

        [Fact]
        public void ManagerCommandsInAConfigurationAreHandledByTheGateway()
        {
            var gateway = new ClientGateway("COM99", Manager);
            try
            {
                Assert.True(gateway.ProcessApplicationCommand("tm_echo hello there"));
                Assert.Contains("hello there", gateway.Response);
                Assert.True(gateway.ProcessApplicationCommand("tm_delay 50"));
                Assert.NotEqual(Status.CannotProcessApplicationCommand, gateway.DeviceStatus);
                // A non-manager line returns false, so it would be sent to the device instead.
                Assert.False(gateway.ProcessApplicationCommand("STATUS"));

                // A non-numeric delay is still taken as a manager command and returns true, but it
                // sets the CannotProcessApplicationCommand status.
                Assert.True(gateway.ProcessApplicationCommand("tm_delay soon"));
                Assert.Equal(Status.CannotProcessApplicationCommand, gateway.DeviceStatus);
            }
            finally
            {
                gateway.Dispose();
            }
        }
    }
}
