using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

// To install and run a service, run the .exe with the --install flag. This service does not
// accept any other flags.
// To uninstall the service, use the -- uninstall flag. The service uninstaller does not accept
// other flage
// Any other flags will result in a help message being printed, and no action taken by Windows or
// the service executable.
namespace EllaRen
{
    static class Program
    {
        static void Main(string[] args)
        {
            // if the executable is run on a command line / double click, notify the user on the command lines
            // that a service must be injstalled to run otherwise
            if (Environment.UserInteractive)
            {
                // The arguments are joined without separators, so { "--", "install" } also becomes
                // "--install".
                string option = string.Concat(args);
                switch (option)
                {
                    case "--install":
                        // InstallHelper runs this assembly's installers, including
                        // PCIeServiceInstaller, whose Committed handler sets the recovery actions.
                        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                        break;
                    case "--uninstall":
                        // "/u" makes InstallHelper uninstall instead of install.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        break;
                    default:
                        Console.WriteLine("This is a Windows service that must be installed to run.\n" +
                            "Run with --install to install this service and --uninstall to remove it");
                        break;
                }
            }
            else
            {
                // A non-interactive start means the Service Control Manager launched the process.
                ServiceBase.Run(new ServiceBase[] { new EllaRen() });
            }
        }
    }
}
