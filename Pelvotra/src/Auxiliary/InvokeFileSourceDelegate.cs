namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// Asks the caller for the path of a file to send to a device.
    /// </summary>
    /// <returns>The chosen file path.</returns>
    public delegate string InvokeFileSourceDelegate();
}
