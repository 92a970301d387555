using System;
using System.IO;
using Pelvotra.Core;
using Xunit;

namespace Pelvotra.Tests
{
    /// <summary>
    /// ConnectedT22 on a device stand-in, with the loader stand-ins in flashtool/ under the working folder.
    /// </summary>
    public class T22Tests
    {
        static void WithT22(string port, Action<SerialDevice, ConnectedT22> test)
        {
            // The loaders are started as flashtool/..., relative to the working folder.
            Environment.CurrentDirectory = SerialDevice.Bin;
            using (var device = new SerialDevice(port))
            using (var t22 = new ConnectedT22(port))
            {
                // Started before the body runs, because every test waits for replies to appear in
                // t22.Response.
                SerialDataReceivedPump.Start(t22.Port);
                test(device, t22);
            }
        }

        [Fact]
        public void ACommandGoesWithItsPrefixAndItsReplyIsShown()
        {
            WithT22("COM31", (device, t22) =>
            {
                // The device receives "VER" with the "$PFST," prefix added.
                t22.SendCommand("VER", false, false);

                TestHelpers.WaitFor(() => (t22.Response ?? "").Contains("$PFST,VER,OK"), 5000);
                // The response shows the command followed by '>' before the device's reply.
                Assert.StartsWith("VER>", t22.Response);
                Assert.Equal(new[] { "$PFST,VER" }, device.Received);
            });
        }

        [Fact]
        public void FilesAreLoadedWithTheLoadersAndThePortReopens()
        {
            WithT22("COM32", (device, t22) =>
            {
                string firmware = TestHelpers.NewFile("fw.bin", "firmware");
                string language = TestHelpers.NewFile("en.LF", "language");

                t22.UploadFile(firmware);
                // The second upload starts only after the first has cleared IsBusy.
                TestHelpers.WaitFor(() => !t22.IsBusy, 10000);
                t22.UploadFile(language);
                // Splitting on the marker gives 3 pieces when it occurs twice, so this waits for
                // both loads to succeed.
                TestHelpers.WaitFor(() => !t22.IsBusy && t22.Response.Split(new[] { "Loading Successful!" }, StringSplitOptions.None).Length == 3, 10000);

                // The port is open again after the loaders have run.
                Assert.True(t22.Port.IsOpen);
                Assert.Equal("firmware", File.ReadAllText(Path.Combine("flashtool", "COM32", "fw.bin")));
                Assert.Equal("language", File.ReadAllText(Path.Combine("flashtool", "COM32", "en.LF")));
                // A command after both loads must still get a reply, which shows that the reopened
                // port works.
                t22.SendCommand("STATUS", true, true);
                TestHelpers.WaitFor(() => t22.Response.Contains("$PFST,STATUS,OK"), 5000);
            });
        }

        [Fact]
        public void AMissingFileOrLoaderFailsAndAnUnknownKindIsRefused()
        {
            WithT22("COM33", (device, t22) =>
            {
                // A missing .FLS file reaches the loader, which fails with exit code 2, and this
                // shows in the response.
                t22.UploadFile(Path.Combine(Path.GetTempPath(), "missing.FLS"));

                TestHelpers.WaitFor(() => (t22.Response ?? "").Contains("Loading Failed!"), 10000);
                Assert.Contains("Exit Code: 2", t22.Response);
                // An unknown extension is refused at once with an exception, before any loader
                // runs.
                Assert.Throws<ArgumentException>(() => t22.UploadFile(TestHelpers.NewFile("notes.txt", "")));

                // The next upload waits until the port has reopened after the failed load.
                TestHelpers.WaitFor(() => t22.Port.IsOpen, 5000);
                string loader = Path.Combine("flashtool", "t22loader.exe");
                // Moves the loader aside so the next upload finds no loader. The finally block
                // puts it back for the other tests.
                File.Move(loader, loader + ".away");
                try
                {
                    t22.UploadFile(TestHelpers.NewFile("en.LF", "language"));
                }
                finally
                {
                    File.Move(loader + ".away", loader);
                }
                // A missing loader fails at once: the device is not busy afterwards and the port
                // stays open.
                Assert.False(t22.IsBusy);
                Assert.True(t22.Port.IsOpen);
                // The occurrence count is pieces minus one, so 2 here: one failure for the missing
                // file and one for the missing loader.
                Assert.Equal(2, t22.Response.Split(new[] { "Loading Failed!" }, StringSplitOptions.None).Length - 1);
            });
        }

        [Fact]
        public void AConfigurationSendsEveryLineOneAfterEachReplyAndEndsNotBusy()
        {
            WithT22("COM34", (device, t22) =>
            {
                // The empty and whitespace-only lines are skipped. Each of the other lines is sent
                // with the prefix.
                t22.LoadConfiguration(TestHelpers.NewFile("setup.CF", "\r\n  \r\nAPN,internet\r\nINTERVAL,60\r\nLU,ALL\r\n"));

                TestHelpers.WaitFor(() => !t22.IsBusy, 5000);
                Assert.Equal(new[] { "$PFST,APN,internet", "$PFST,INTERVAL,60", "$PFST,LU,ALL" }, device.Received);
                // The response ends with the last line's reply, so IsBusy clears only after that
                // reply has arrived.
                Assert.EndsWith("$PFST,LU,ALL,OK\r\n", t22.Response);
            });
        }
    }
}
