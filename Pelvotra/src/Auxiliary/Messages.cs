using System.Collections.Generic;
using System.Linq;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// The messages that need to be shown from <see cref="CommunicationManager"/>, and <see cref="DeviceManager"/>
    /// 
    /// </summary>
    public static class Messages
    {
        /// <summary>
        /// Returns the message according to the enumeration message.
        /// </summary>
        /// <param name="message">Which message text to return?</param>
        /// <returns>The string message text</returns>
        public static string GetMessage(MessagesText message)
        {
            // TryGetValue is used instead of the indexer, so a missing entry does not throw
            // KeyNotFoundException.
            string str;
            if (_messages.TryGetValue(message, out str))
            {
                return str;
            }
            else
            {
                // Any MessagesText value without an entry in the table below yields null, so
                // callers must handle a null text.
                return null;
            }
        }

        private static Dictionary<MessagesText, string> _messages = new Dictionary<MessagesText, string>()
        {
            { MessagesText.DetectDevice, "Detecting Pelvotra devices"},
            { MessagesText.RefreshDeviceList, "Refreshing device list"}
        };
    }
}
