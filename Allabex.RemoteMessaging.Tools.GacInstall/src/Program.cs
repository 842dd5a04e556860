/*
 * Command-line tool that adds an assembly file to the global assembly cache or removes it, using
 * the Publish class from System.EnterpriseServices.Internal. Main checks for exactly two arguments
 * and that the file exists, then picks the action from a case-insensitive option. Each outcome
 * waits for Enter before returning, so a console window opened by double-click stays up long
 * enough to read.
 */
using System;
using System.EnterpriseServices.Internal;
using System.IO;

namespace Allabex.RemoteMessaging.Tools.GacInstall
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Both the option and the path are required; any other count prints usage and ends
            // after Enter.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: GacInstall.exe [/[i]nstall] [/[u]ninstall] assembly_path");
                Console.WriteLine("Press [Enter] to exit...");
                Console.ReadLine();
                return;
            }

            // Lower-casing lets forms such as /I or /Install match the case labels below.
            var option = args[0].ToLowerInvariant();
            var assemblyPath = args[1];

            // The file is checked before any cache call, so a bad path never reaches Publish.
            if (!File.Exists(assemblyPath))
            {
                Console.WriteLine("Assembly file \"{0}\" not found.", assemblyPath);
                Console.ReadLine();
                return;
            }

            var gac = new Publish();

            switch (option)
            {
                case "/i":
                case "/install":
                    try
                    {
                        Console.WriteLine("Installing assembly to GAC...");
                        gac.GacInstall(assemblyPath);
                        Console.WriteLine("Install completed.");
                    }
                    catch (Exception ex)
                    {
                        // The full exception is shown in red rather than ending the process, and
                        // the finally block still pauses.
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
                case "/u":
                case "/uninstall":
                    try
                    {
                        Console.WriteLine("Uninstalling assembly...");
                        gac.GacRemove(assemblyPath);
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
                // An unrecognized option lands here, and the program returns at once with no
                // message and no pause.
                default:

                    break;
            }
        }
    }
}
