using System.IO;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// A class to automatically handle user inputs in a Console stream.
    /// </summary>
    public class ConsoleAutomator : ConsoleAutomatorBase, IConsoleAutomator
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleAutomator"/> class.
        /// </summary>
        /// <param name="standardInput">The standard input stream writer.</param>
        /// <param name="standardOutput">The standard output stream reader.</param>
        public ConsoleAutomator(StreamWriter standardInput, StreamReader standardOutput)
        {
            StandardInput = standardInput;
            StandardOutput = standardOutput;
        }

        /// <summary>
        /// Basic constructor of ConsoleAutomator which accepts required standard output stream reader.
        /// </summary>
        /// <param name="standardOutput">The standard output stream reader of the console stream.</param>
        public ConsoleAutomator(StreamReader standardOutput)
        {
            // Output-only mode: StandardInput is left null and only the output stream is read.
            StandardInput = null;
            StandardOutput = standardOutput;
        }

        /// <summary>
        /// Starts the automating the Console streams.
        /// </summary>
        public void StartAutomate()
        {
            // The flag is cleared before BeginReadAsync, so reading does not begin in a stopped
            // state left by an earlier stop.
            stopAutomation = false;
            BeginReadAsync();
        }

        /// <summary>
        /// Stops the automating the Console steams.
        /// </summary>
        public void StopAutomation()
        {
            // Stopping is handed to the base class handler; this method does not set
            // stopAutomation itself.
            OnAutomationStopped();
        }
    }
}
