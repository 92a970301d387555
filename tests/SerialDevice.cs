using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace Pelvotra.Tests
{
    /// <summary>
    /// A device stand-in behind socat on a COMn link in the current folder, where the device classes
    /// and the T23 client open it.
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        private readonly Process _socat;
        private readonly StringBuilder _log = new StringBuilder();

        static SerialDevice()
        {
            // Programs started by a path joined with '\' find their assemblies in the output folder.
            Environment.SetEnvironmentVariable("MONO_PATH", Bin);
        }

        public SerialDevice(string port, string options = "")
        {
            Port = port;
            Store = TestHelpers.NewFolder();
            File.Delete(port);
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,link=" + port + ",raw,echo=0 \"EXEC:mono " + Path.Combine(Bin, "T23Device.exe") + " --store " + Store + " " + options + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            _socat.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _socat.BeginErrorReadLine();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(port), 5000), "no " + port);
        }

        public string Port { get; private set; }

        /// <summary>The folder where the device keeps the files uploaded to it.</summary>
        public string Store { get; private set; }

        /// <summary>What the device told on stderr: each line received, each packet sent again.</summary>
        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public string[] Received
        {
            get { return Log.Split('\n').Where(l => l.StartsWith("received: ")).Select(l => l.Substring(10).TrimEnd('\r')).ToArray(); }
        }

        public void Dispose()
        {
            try
            {
                _socat.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            File.Delete(Port);
        }
    }
}
