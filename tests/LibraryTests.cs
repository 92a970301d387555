using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Pelvotra.Auxiliary;
using Pelvotra.Core;
using Pelvotra.MessageProtocol;
using Xunit;

namespace Pelvotra.Tests
{
    public class LibraryTests
    {
        static byte[] Tail(byte device, byte release, byte major, byte minor, char extra, byte year, byte month, byte day)
        {
            return new byte[] { 0, 0, (byte)((device << 4) | release), 0, 0, major, minor, (byte)extra, 0, 0, 0, year, month, day };
        }

        [Fact]
        public void MessageIsBuiltAndParsed()
        {
            string text = TMMessage.CreateMessage("host", "abc", "COM7", DestinationLevel.Device, DeviceAction.UploadFile, "C:\\f.LF");
            var message = new TMMessage(text);

            Assert.Equal("host", message.GetHeaderValue("dUID"));
            Assert.Equal("abc", message.GetHeaderValue("sUID"));
            Assert.Equal("COM7", message.GetHeaderValue("port"));
            Assert.Equal("1", message.GetHeaderValue("destLevel"));
            Assert.Equal(((int)DeviceAction.UploadFile).ToString(), message.GetHeaderValue("action"));
            Assert.Equal("C:\\f.LF", message.GetContentValue("content"));
            Assert.True(message.IsForMe("host"));
            Assert.False(message.IsForMe("other"));
            Assert.True(new TMMessage(TMMessage.CreateMessage("all", "abc", "COM7", 0, 0, "")).IsForMe("anyone"));
        }

        [Fact]
        public void MultipleRootsAreSplitAndACutOffTailIsDropped()
        {
            string one = TMMessage.CreateMessage("a", "b", "1", 0, 1, "x");
            string two = TMMessage.CreateMessage("a", "b", "2", 0, 2, "y");

            var messages = TMMessage.ResolveMultipleRoot(one + two + two.Substring(0, 20));

            Assert.Equal(new[] { one, two }, messages);
            Assert.Null(TMMessage.ResolveMultipleRoot(two.Substring(0, 20)));
        }

        [Fact]
        public void FirmwareTailIsReadFromAFile()
        {
            string file = Path.Combine(TestHelpers.NewFolder(), "fw.BIN");
            File.WriteAllBytes(file, new byte[100].Concat(Tail(3, 2, 6, 5, 'B', 24, 3, 7)).ToArray());

            var info = new FWInfo(file);

            Assert.True(info.IsValidTail());
            Assert.Equal(FWInfo.FWTargetDevice.POCKET, info.TargetDevice);
            Assert.Equal("Public", FWInfo.FWReleaseType.ToString(info.ReleaseType));
            Assert.Equal("6.05B", info.Version.ToString());
            Assert.Equal("24-3-7", info.BuildDate.ToString());
        }

        [Fact]
        public void InvalidFirmwareTailsAreRejected()
        {
            Assert.False(FWInfo.IsValidTail(Tail(4, 2, 6, 5, 'B', 24, 3, 7)));
            Assert.False(FWInfo.IsValidTail(Tail(3, 3, 6, 5, 'B', 24, 3, 7)));
            Assert.False(FWInfo.IsValidTail(Tail(3, 2, 6, 5, 'B', 24, 13, 7)));
            byte[] reserved = Tail(3, 2, 6, 5, 'B', 24, 3, 7);
            reserved[9] = 1;
            Assert.False(FWInfo.IsValidTail(reserved));
            Assert.False(FWInfo.IsValidTail(new byte[13]));
            Assert.False(FWInfo.IsValidTail(Tail(0, 2, 6, 5, 'B', 24, 3, 7)));
            Assert.False(FWInfo.IsValidTail(Tail(3, 0, 6, 5, 'B', 24, 3, 7)));

            var info = new FWInfo(Path.Combine(TestHelpers.NewFolder(), "missing.BIN"));
            Assert.False(info.IsValidTail());
            Assert.Null(info.Version);
            string shortFile = TestHelpers.NewFile("short.BIN", "FW");
            Assert.False(new FWInfo(shortFile).IsValidTail());
            Assert.Equal("FW", File.ReadAllText(Helper.CreateTempFWFile(shortFile)));
        }

        [Fact]
        public void TempFirmwareFileLosesAValidTailOnly()
        {
            string folder = TestHelpers.NewFolder();
            byte[] body = Enumerable.Range(0, 10000).Select(i => (byte)(i % 251 + 1)).ToArray();
            string withTail = Path.Combine(folder, "a.BIN");
            File.WriteAllBytes(withTail, body.Concat(Tail(1, 1, 1, 2, 'A', 24, 1, 1)).ToArray());
            string withoutTail = Path.Combine(folder, "b.BIN");
            File.WriteAllBytes(withoutTail, body);

            Assert.Equal(body, File.ReadAllBytes(Helper.CreateTempFWFile(withTail)));
            Assert.Equal(body, File.ReadAllBytes(Helper.CreateTempFWFile(withoutTail)));
        }

        [Fact]
        public void TempLanguageFileDropsCommentLines()
        {
            string file = Path.Combine(TestHelpers.NewFolder(), "en.LF");
            File.WriteAllLines(file, new[] { "// header", "HELLO=Hello", "  // indented", "BYE=Bye // note", "END=End" });

            Assert.Equal(new[] { "HELLO=Hello", "END=End" }, File.ReadAllLines(Helper.CreateTempLanguageFile(file)));
        }

        [Fact]
        public void StatusMessagesGiveTextAndDuration()
        {
            var messages = new StatusMessages();
            var changed = new System.Collections.Generic.List<string>();
            messages.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            messages.State = Status.FileUploaded;

            Assert.Equal("File uploaded to device", messages.Message);
            Assert.Equal(new[] { "Message", "State" }, changed);
            Assert.Equal(5000, messages.GetDisplayDuration(Status.FileUploaded));
            Assert.Equal(15000, messages.GetDisplayDuration(Status.NewlyConnected));
            Assert.Equal(0, messages.GetDisplayDuration(Status.CannotProcessApplicationCommand));
            Assert.Equal("Cannot process application command. Verify correct syntax.", messages.GetMessage(Status.CannotProcessApplicationCommand));
        }

        [Fact]
        public void TimeoutCounterFiresOnceAndResetRestartsIt()
        {
            int fired = 0;
            var counter = new TimeoutCounter(600, () => Interlocked.Increment(ref fired));
            counter.Start();
            Thread.Sleep(400);
            counter.Reset();
            Thread.Sleep(400);
            Assert.Equal(0, fired);
            Thread.Sleep(800);
            Assert.Equal(1, fired);
            Assert.True(counter.Timeout);
            Thread.Sleep(800);
            Assert.Equal(1, fired);
            counter.Reset();
            Assert.False(counter.Timeout);
        }

        [Fact]
        public void ACounterWithoutATimerIsFinalizedQuietly()
        {
            var counter = new TimeoutCounter(0, null);
            GC.SuppressFinalize(counter);

            typeof(TimeoutCounter).GetMethod("Finalize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(counter, null);
        }

        [Fact]
        public void ConsoleAutomatorRaisesWhatAProcessPrintsAndStops()
        {
            var start = new ProcessStartInfo("sh", "-c \"echo first; sleep 1; echo second\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                string read = "";
                var automator = new ConsoleAutomator(process.StandardOutput);
                automator.StandardInputRead += (s, e) => { lock (automator) read += e.Input; };
                automator.StartAutomate();
                SpinWait.SpinUntil(() => read.Contains("first"), 5000);
                automator.StopAutomation();
                process.WaitForExit();
                Thread.Sleep(300);

                Assert.Equal("first\n", read);
            }
        }
    }
}
