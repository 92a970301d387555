using System;

namespace Pelvotra.Manager.UI
{
    /// <summary>
    /// Configuration-file lines that the Manager handles itself instead of sending them to the
    /// device: lines starting "tm_", such as "tm_echo &lt;text&gt;" and "tm_delay &lt;ms&gt;".
    /// </summary>
    public static class ApplicationCommands
    {
        private const string TM_COMMAND_PREFIX = "tm_";

        /// <summary>
        /// Gets whether the line is a Manager command, that is, starts with "tm_".
        /// </summary>
        public static bool IsValidTMCommand(string command)
        {
            return command != null && command.StartsWith(TM_COMMAND_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// Splits a Manager command into its name and arguments at white space.
        /// </summary>
        public static string[] ProcessCommandParts(string command)
        {
            return command.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
