namespace Pelvotra.MessageProtocol
{
    /// <summary>
    /// This enum describes the possible connection levels for TMSP messages.
    /// </summary>
    public enum DestinationLevel
    {
        /// <summary>
        /// This is an application level message that is passed to host application.
        /// </summary>
        Application,
        /// <summary>
        /// This is a message that is to be sent to the device client.
        /// </summary>
        Device
    }
}
