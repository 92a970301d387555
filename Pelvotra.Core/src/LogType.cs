namespace Pelvotra.Core
{
    /// <summary>
    /// The Pocket log types, valued as the codes <see cref="ConnectedPocket.GetDownloadLogParam"/> handles.
    /// </summary>
    public enum LogType
    {
        EVENTLOG = 41,
        EVENTLOG1 = 42,
        FIXLOG0 = 151,
        FIXLOG1 = 152,
        BLACKBOXLOG = 50,
        TRACELOG = 160,
        USERCONF = 62,
        SMSBUFFER = 2021
    }
}
