// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager), which Mono
// does not implement: the services are the keys under
// HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services in Mono's registry.
using System.Linq;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        public string ServiceName { get; private set; }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services"))
            {
                if (services == null) return new ServiceController[0];
                return services.GetSubKeyNames().Select(name => new ServiceController { ServiceName = name }).ToArray();
            }
        }
    }
}
