/*
 * Extension methods on ServiceController that check whether a Windows service is registered, read
 * its executable path and description from the registry's Services key, and uninstall it.
 * ServiceExeFile and UninstallService first call ServiceExists and throw InvalidOperationException
 * when it returns false. IsServiceExeFile and UninstallService both rely on ServiceExeFile for the
 * path. Every name match ignores case.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Configuration.Install;
using System.IO;


namespace Allabex.RemoteMessaging.Setup
{
    public static class ServiceExtensions
    {
        public static bool ServiceExists(this ServiceController controller)
        {
            try
            {
                string serviceName = controller.ServiceName;
                // Names are compared under the current culture ignoring case, so a controller
                // named "mysvc" matches a registered "MySvc".
                return ServiceController.GetServices().Any(svc => svc.ServiceName.Equals(serviceName, StringComparison.CurrentCultureIgnoreCase));
            }
            catch
            {
                // Any exception, such as one raised while reading ServiceName or enumerating
                // services, is reported as the service not existing.
                return false;
            }
        }


        public static string ServiceExeFile(this ServiceController controller)
        {
            if (!controller.ServiceExists()) throw new InvalidOperationException(string.Format("Служба \"{0}\" не найдена или не существует.", controller.ServiceName));
            // ищем службу в системном реестре
            string[] serviceKeys;
            // The subkey names are copied into an array, so the Services key is closed before the
            // loop opens each service key.
            using (RegistryKey servicesKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services")) serviceKeys = servicesKey.GetSubKeyNames();
            foreach (string key in serviceKeys)
            {
                if (key.Equals(controller.ServiceName, StringComparison.CurrentCultureIgnoreCase))
                {
                    // служба найдена. От нее получаем исполняемый файл
                    using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + key))
                    foreach (string valueName in serviceKey.GetValueNames())
                    {
                        // A quoted path is taken from between its quotes, without the arguments
                        // that may follow it.
                        if (valueName.Equals("ImagePath", StringComparison.OrdinalIgnoreCase))
                        {
                            string imagePath = (string)serviceKey.GetValue(valueName);
                            // For example, "\"C:\\svc\\a.exe\" -run" splits into "",
                            // "C:\\svc\\a.exe" and " -run", and element 1 is returned. An unquoted
                            // value is returned whole, including any arguments.
                            return imagePath.StartsWith("\"") ? imagePath.Split('"')[1] : imagePath;
                        }
                    }
                }
            }
            // Reached when no subkey matches the name or the matching key has no ImagePath value.
            return null;
        }


        public static bool IsServiceExeFile(this ServiceController controller, string exeFile)
        {
            // ServiceExeFile throws for a missing service, so this method does not return false in
            // that case.
            string foundExeFile = controller.ServiceExeFile();
            if (string.IsNullOrEmpty(foundExeFile)) return false;
            else return foundExeFile.Equals(exeFile, StringComparison.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// Unlike ServiceExeFile, this returns null for a missing service instead of throwing.
        /// </summary>
        public static string ServiceDescription(this ServiceController controller)
        {
            // ищем службу в системном реестре
            string[] serviceKeys;
            using (RegistryKey servicesKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services")) serviceKeys = servicesKey.GetSubKeyNames();
            foreach (string key in serviceKeys)
            {
                if (key.Equals(controller.ServiceName, StringComparison.CurrentCultureIgnoreCase))
                {
                    // служба найдена. От нее получаем описание
                    using (RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + key))
                    foreach (string valueName in serviceKey.GetValueNames())
                    {
                        if (valueName.Equals("Description", StringComparison.OrdinalIgnoreCase))
                            return (string)serviceKey.GetValue(valueName);
                    }
                }
            }
            return null;
        }


        public static void UninstallService(this ServiceController controller)
        {
            if (!controller.ServiceExists()) throw new InvalidOperationException(string.Format("Служба \"{0}\" не найдена или не существует.", controller.ServiceName));
            // ищем службу в системном реестре
            string exeFile = controller.ServiceExeFile();
            // File.Exists returns false for null, so a null result from ServiceExeFile is also
            // reported here.
            if (!File.Exists(exeFile)) throw new FileNotFoundException(string.Format("Исполняемый файл службы \"{0}\" не найден или не существует.", exeFile));


            // The "/u" argument runs the installers in that executable in uninstall mode, the same
            // as InstallUtil does.
            ManagedInstallerClass.InstallHelper(new string[] { "/u", exeFile });
        }
    }
}
