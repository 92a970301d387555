namespace Pelvotra.Core
{
    /// <summary>
    /// Marks a connected Pelvotra device (serial or Pocket).
    /// </summary>
    public interface IPelvotraDevice
    {
    }
}
