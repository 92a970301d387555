using System.Windows;

namespace Pelvotra.Manager.UI
{
    /// <summary>
    /// The Pelvotra Manager program.
    /// </summary>
    public partial class App : Application
    {
    }
}
