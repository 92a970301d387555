using System.Windows;

namespace Pelvotra.Manager.Pocket
{
    /// <summary>
    /// The Pocket client program: keeps the command-line arguments for the main window.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The command-line arguments: VID_28AB PID_0220 and the serial number when the Manager
        /// starts the client, none when it is started by hand.
        /// </summary>
        public static string[] mArgs;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            mArgs = e.Args;
        }
    }
}
