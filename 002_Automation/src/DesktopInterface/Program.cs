using System.Configuration;
using System.Windows.Forms;
using Common.Log;

namespace DesktopInterface
{
    internal static class Program
    {
        /// <summary>
        /// The service starts the helper without arguments, so the addresses, the port and the
        /// log name come from the helper's own settings (DesktopInterface.exe.config), named as
        /// in the service's settings. The program runs until the link to the service ends; a
        /// failed connection ends it at once.
        /// </summary>
        [System.STAThread]
        private static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            Log.CreateLog(settings["DesktopInterfaceLogName"]);
            var client = new DesktopInterfaceClient(settings["WssAddress"], settings["WsAddress"],
                settings["InterProgramCommunicationsListeningPort"]);
            if (client.Connect().GetAwaiter().GetResult())
                Application.Run();
        }
    }
}
