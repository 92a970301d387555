using System;
using System.IO;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// This interface automates console input-output data.
    /// </summary>
    public interface IConsoleAutomator
    {
        /// <summary>
        /// Gets the StandardInput property of the console Process.
        /// </summary>
        StreamWriter StandardInput { get; }
        
        /// <summary>
        /// Event handler for the Console StandardInputRead event.
        /// </summary>
        event EventHandler<ConsoleInputReadEventArgs> StandardInputRead;
    }
}
