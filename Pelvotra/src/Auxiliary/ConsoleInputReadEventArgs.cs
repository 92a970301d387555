using System;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Console Input Read Event Arguments.
    /// </summary>
    public class ConsoleInputReadEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleInputReadEventArgs"/> class.
        /// </summary>
        /// <param name="input">The input.</param>
        public ConsoleInputReadEventArgs(string input)
        {
            // The setter is private, so the input is fixed once the arguments are built. A null
            // input is stored as given.
            Input = input;
        }

        /// <summary>
        /// Gets or sets the input.
        /// </summary>
        /// <value>
        /// The input.
        /// </value>
        public string Input { get; private set; }
    }
}
