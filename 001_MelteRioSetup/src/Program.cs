/*
 * Either runs an automated test mode or opens the installer window. With "--self-test" or
 * "--ui-test" followed by a folder, it returns the chosen test run's code and writes any exception
 * to error.txt there, returning 1; otherwise it shows the window and returns 0.
 */
using System.IO;
using System.Windows;

namespace MelteRio.Setup;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // A test flag without a folder argument falls through to the normal window.
        if (args.Length > 1 && (args[0] == "--self-test" || args[0] == "--ui-test"))
        {
            try
            {
                return args[0] == "--self-test"
                    ? InstallerTests.Run(args[1])
                    : InstallerUiTests.Run(args[1]);
            }
            catch (Exception exception)
            {
                // Creating the folder first lets error.txt be written even if it does not exist
                // yet.
                Directory.CreateDirectory(args[1]);
                File.WriteAllText(Path.Combine(args[1], "error.txt"), exception.ToString());
                return 1;
            }
        }

        // Run returns once the installer window closes.
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        application.Run(new InstallerWindow(
            args.Contains("--preview"),
            args.Contains("--uninstall"),
            null));
        return 0;
    }
}
