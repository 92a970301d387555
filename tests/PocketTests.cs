using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelvotra.Auxiliary;
using Pelvotra.Core;
using Xunit;

namespace Pelvotra.Tests
{
    public class PocketTests
    {
        static PocketTests()
        {
            // The flasher stand-in is found on PATH, as the vendor's flasher is.
            Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the suffix is 10000000 to 99999998 and the
        /// serial always has ten digits, for example "1012345678".
        /// </summary>
        readonly string _serial = "10" + new Random().Next(10000000, 99999999);
        /// <summary>
        /// A concurrent queue lets the callback add messages from the device's threads while
        /// WaitFor reads it on the test thread.
        /// </summary>
        readonly ConcurrentQueue<string> _verbose = new ConcurrentQueue<string>();
        readonly ConnectedPocket _device;

        public PocketTests()
        {
            _device = new ConnectedPocket(_serial);
            // The first callback argument is cast to string, and tests match whole messages
            // against it with Contains.
            _device.VerboseCallback += (text, args) => _verbose.Enqueue((string)text);
        }

        string[] DeviceEvents()
        {
            return File.ReadAllLines(Path.Combine(PocketDevice.Folder(_serial), "events.log"));
        }

        [Fact]
        public void ACommandGetsItsReply()
        {
            string reply = null;
            // The reply is caught from the data event. The test thread then polls until this
            // handler has set it.
            _device.PortDataArrivedEvent += (s, e) => reply = e.Data;

            _device.SendCommand("VERSION", true, true);

            TestHelpers.WaitFor(() => reply != null, 5000);
            Assert.Contains("IMEI: " + PocketDevice.Imei(_serial), reply);
        }

        [Fact]
        public void AFailedConnectIsReportedAndNotKeptOpen()
        {
            // An empty serial gives a device whose connection cannot open.
            var device = new ConnectedPocket("");
            var verbose = new ConcurrentQueue<string>();
            device.VerboseCallback += (text, args) => verbose.Enqueue((string)text);

            device.SendCommand("VERSION", true, true);
            // Sending twice shows that the failed connection is not kept: the second send tries
            // again and reports again, so the message is counted 2 times rather than once.
            device.SendCommand("VERSION", true, true);

            Assert.Equal(2, verbose.Count(text => text == "Cannot open connection. Try again later."));
        }

        [Fact]
        public void FirmwareUploadIsWrittenAndProgrammingStarts()
        {
            string firmware = TestHelpers.NewFile("fw.ENC", "firmware image");
            bool sent = false;
            _device.SendFileSucess += (s, e) => sent = true;

            _device.UploadFile(firmware);

            TestHelpers.WaitFor(() => sent);
            Assert.Equal("firmware image", File.ReadAllText(PocketDevice.MemoryFile(_serial, "70200000")));
            TestHelpers.WaitFor(() => _verbose.Contains("Programming firmware."), 10000);
            Assert.Equal("zof", DeviceEvents().Last());
        }

        [Fact]
        public void LandmarkUploadIsWrittenThenItsHeader()
        {
            // The flasher's time limit grows with the file: 20000 bytes get 15 s.
            string landmarks = TestHelpers.NewFile("lm.LDB", new string('L', 20000));
            bool sent = false;
            _device.SendFileSucess += (s, e) => sent = true;

            _device.UploadFile(landmarks);

            TestHelpers.WaitFor(() => sent);
            // The 20000 'L' characters land unchanged in the memory file keyed "70580032".
            Assert.Equal(new string('L', 20000), File.ReadAllText(PocketDevice.MemoryFile(_serial, "70580032")));
            // The header is checked only after "Landmark upload done.". The 20 s wait covers the
            // 15 s limit the flasher sets for this size.
            TestHelpers.WaitFor(() => _verbose.Contains("Landmark upload done."), 20000);
            // The header file must hold exactly 0x32 (50) zero bytes.
            Assert.Equal(new byte[0x32], File.ReadAllBytes(PocketDevice.MemoryFile(_serial, "70580000")));
        }

        [Fact]
        public void AnUploadOfAMissingFileFails()
        {
            bool failed = false;
            _device.SendFileFailed += (s, e) => failed = true;

            // The file name includes the serial, so this path exists for no other test. The
            // failure comes back through SendFileFailed, not as an exception.
            _device.UploadFile(Path.Combine(Path.GetTempPath(), "missing-" + _serial + ".ENC"));

            TestHelpers.WaitFor(() => failed);
            Assert.Contains("Failed to upload firmware.", _verbose);
        }

        [Fact]
        public void LogsAreReadIntoTheFolder()
        {
            string folder = TestHelpers.NewFolder();
            int received = 0;
            _device.ReceiveFileSucess += (s, e) => Interlocked.Increment(ref received);
            // Seeds the device's event log. The log fetched with type 41 must come back as exactly
            // these bytes in eventlog.evb.
            File.AppendAllText(Path.Combine(PocketDevice.Folder(_serial), "events.log"), "STATUS\n");

            _device.GetLog(folder, 41);
            // Each GetLog waits for its own success event before the next one starts, so that the
            // two downloads do not overlap.
            TestHelpers.WaitFor(() => received == 1);
            _device.GetLog(folder, (int)LogType.TRACELOG);
            TestHelpers.WaitFor(() => received == 2);

            Assert.Equal("STATUS\n", File.ReadAllText(Path.Combine(folder, "eventlog.evb")));
            Assert.Equal("r " + _serial + "\n", File.ReadAllText(Path.Combine(folder, "tracelog.txt")));
        }

        [Fact]
        public void TheDownloadQueueRunsCommandsThenOneLogACall()
        {
            string folder = TestHelpers.NewFolder();
            int received = 0;
            _device.ReceiveFileSucess += (s, e) => Interlocked.Increment(ref received);

            // "predownloadcommands" sends seven commands. Only one log is then fetched per call,
            // so this call yields a single ReceiveFileSucess.
            _device.GetLogs(folder, new[] { "predownloadcommands", "eventlog", "userconf" });

            TestHelpers.WaitFor(() => received == 1, 60000);
            Assert.Equal(new[] { "VERSION", "STATUS", "SETTINGS", "LU,ALL", "STATUS,CONTACT", "PARAM,SHOW", "SYSREG,SHOW" }, DeviceEvents());
            Assert.True(File.Exists(Path.Combine(folder, "eventlog.evb")));
            // This is the per-serial list file that GetLogs(folder, list) reads the remaining log
            // names from.
            string list = Helper.GenerateTempFilePath("pocketlogs.dat", _serial);

            // Returns true while a log is still queued, and fetches the next one, here userconf
            // into userconf.usr.
            Assert.True(_device.GetLogs(folder, list));
            TestHelpers.WaitFor(() => received == 2);
            Assert.True(File.Exists(Path.Combine(folder, "userconf.usr")));

            // With the queue empty it returns false and reports "All logs download done".
            Assert.False(_device.GetLogs(folder, list));
            Assert.Contains("All logs download done", _verbose);
        }

        [Fact]
        public void LogsAreDownloadedWithNoVerboseListener()
        {
            // A second device on the same serial with no VerboseCallback subscriber must still
            // finish its download.
            var device = new ConnectedPocket(_serial);
            int received = 0;
            device.ReceiveFileSucess += (s, e) => Interlocked.Increment(ref received);

            device.GetLogs(TestHelpers.NewFolder(), new[] { "predownloadcommands", "eventlog" });

            TestHelpers.WaitFor(() => received == 1, 60000);
            // Seven lines means the seven pre-download commands all went through.
            Assert.Equal(7, DeviceEvents().Length);
        }

        [Fact]
        public void ConfigurationLinesAreSentInOrder()
        {
            // Traced: "// settings" and the empty line are skipped, and "NAME,pocket // note" is
            // dropped whole because it contains "//". The other three lines are sent in file
            // order.
            string configuration = TestHelpers.NewFile("setup.CF", "// settings\nAPN,internet\n\nINTERVAL,60\nNAME,pocket // note\nLU,ALL\n");
            bool sent = false;
            _device.SendFileSucess += (s, e) => sent = true;

            _device.LoadConfiguration(configuration);

            TestHelpers.WaitFor(() => sent);
            Assert.Equal(new[] { "APN,internet", "INTERVAL,60", "LU,ALL" }, DeviceEvents());
            // Once the send has succeeded, the device must no longer report itself busy.
            Assert.False(_device.IsBusy);
        }

        [Fact]
        public void ADisposedDeviceSurvivesACollection()
        {
            // With trackResurrection true, an object still waiting for its finalizer counts as
            // alive. IsAlive being false after one collection therefore shows that Dispose left
            // nothing to finalize.
            WeakReference disposed = DisposeADevice(_serial);

            // The test host swallows a finalizer's exception; nothing may be left for a finalizer.
            GC.Collect();
            Assert.False(disposed.IsAlive);
            // Lets any finalizers queued by the collection run inside this test.
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// NoInlining keeps the device's only strong reference in a frame that has returned, so the
        /// JIT cannot keep it alive into the test method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static WeakReference DisposeADevice(string serial)
        {
            var device = new ConnectedPocket(serial);
            device.Dispose();
            return new WeakReference(device, true);
        }
    }
}
