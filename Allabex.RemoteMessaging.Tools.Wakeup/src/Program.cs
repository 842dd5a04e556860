/*
 * With no command-line arguments the process runs WakeupService under the service control manager;
 * with an argument it acts as a console tool that installs or uninstalls that service through the
 * framework's managed installer. The install and uninstall branches follow the same pattern: a
 * progress message, the call to InstallHelper, any exception printed in red, and a pause for Enter
 * in a finally block. Any other first argument prints a usage line and waits for Enter.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;

namespace Allabex.RemoteMessaging.Tools.Wakeup
{
    /// <summary>
    /// Класс, содержащий точку входа в приложение.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Точка входа в приложение.
        /// </summary>
        /// <param name="args">Аргументы запуска.</param>
        static void Main(string[] args)
        {
            // An empty argument list selects service mode, and any argument at all selects console
            // mode.
            if (args.Length == 0)
            {
                // running as service
                WakeupService service = new WakeupService();
                // Run blocks here until the service stops.
                ServiceBase.Run(service);
            }
            else
            {
                // Lower-casing the switch makes "/I", "/Install" and "/install" all match.
                switch (args[0].ToLower())
                {
                    case "/i":
                    case "/install":
                        {
                            try
                            {
                                Console.WriteLine($"Installing \"{WakeupService.NAME}\"...");
                                // The assembly named by EXE_FILE is scanned for installer classes
                                // marked RunInstaller(true), so WakeupInstaller does the actual
                                // registration.
                                ManagedInstallerClass.InstallHelper(new string[] { WakeupService.EXE_FILE });
                                Console.WriteLine("Install completed.");
                            }
                            catch (Exception ex)
                            {
                                // The colour is reset straight after the error so that later
                                // console output prints in the normal colour.
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine(ex);
                                Console.ResetColor();
                            }
                            finally
                            {
                                // The pause sits in finally so the window waits for Enter on both
                                // success and failure, and the result can still be read.
                                Console.WriteLine();
                                Console.WriteLine("Press [Enter] to exit...");
                                Console.ReadLine();
                            }
                            break;
                        }

                    case "/u":
                    case "/uninstall":
                        {
                            try
                            {
                                Console.WriteLine($"Uninstalling \"{WakeupService.NAME}\"...");
                                // The leading "/u" switches InstallHelper from install to
                                // uninstall for the same assembly.
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", WakeupService.EXE_FILE });
                                Console.WriteLine("Uninstall completed.");
                            }
                            catch (Exception ex)
                            {
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.WriteLine(ex);
                                Console.ResetColor();
                            }
                            finally
                            {
                                Console.WriteLine();
                                Console.WriteLine("Press [Enter] to exit...");
                                Console.ReadLine();
                            }
                            break;
                        }

                    default:
                        // The usage line shows both short and long forms, because "[i]" and "[u]"
                        // mark the optional letters.
                        Console.WriteLine(WakeupService.EXE_FILE + " [/[i]nstall] [/[u]ninstall]");
                        Console.ReadLine();
                        break;
                }
            }
        }
    }
}
