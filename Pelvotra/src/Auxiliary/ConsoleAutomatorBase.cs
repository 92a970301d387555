using System;
using System.IO;
using System.Threading.Tasks;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Reads a console's standard output without blocking the caller and raises
    /// <see cref="StandardInputRead"/> with each piece read, until automation is stopped.
    /// </summary>
    public abstract class ConsoleAutomatorBase
    {
        private readonly char[] _buffer = new char[4096];

        /// <summary>
        /// Set when automation stops; no further read is begun while it is set.
        /// </summary>
        protected volatile bool stopAutomation;

        /// <summary>
        /// Gets the standard input stream writer of the console.
        /// </summary>
        public StreamWriter StandardInput { get; protected set; }

        /// <summary>
        /// Gets the standard output stream reader of the console.
        /// </summary>
        public StreamReader StandardOutput { get; protected set; }

        /// <summary>
        /// Raised with the text read from the console's standard output.
        /// </summary>
        public event EventHandler<ConsoleInputReadEventArgs> StandardInputRead;

        /// <summary>
        /// Begins one read of the standard output; each completed read begins the next.
        /// </summary>
        protected void BeginReadAsync()
        {
            if (!stopAutomation)
            {
                StandardOutput.ReadAsync(_buffer, 0, _buffer.Length).ContinueWith(ReadHappened);
            }
        }

        /// <summary>
        /// Stops the automation: no further read is begun.
        /// </summary>
        protected virtual void OnAutomationStopped()
        {
            stopAutomation = true;
        }

        private void ReadHappened(Task<int> read)
        {
            // The end of the stream or a failed read ends the automation.
            if (read.IsFaulted || read.Result == 0)
            {
                OnAutomationStopped();
                return;
            }

            if (!stopAutomation && StandardInputRead != null)
            {
                StandardInputRead(this, new ConsoleInputReadEventArgs(new string(_buffer, 0, read.Result)));
            }
            BeginReadAsync();
        }
    }
}
