/*
 * Registers the Wakeup service with the installer framework. RunInstaller(true) lets InstallHelper
 * find this class, and its constructor adds a service installer built from WakeupService's
 * constants and a process installer for the account.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Allabex.RemoteMessaging.Tools.Wakeup
{
    /// <summary>
    /// Установщик службы.
    /// </summary>
    [RunInstaller(true)]
    public class WakeupInstaller : Installer
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="WakeupInstaller"/>.
        /// </summary>
        public WakeupInstaller()
        {
            // The name must equal WakeupService.ServiceName (NAME) for the registration to match
            // the running service. Automatic start with DelayedAutoStart launches the service
            // shortly after boot rather than immediately.
            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                StartType = ServiceStartMode.Automatic,
                ServiceName = WakeupService.NAME,
                DisplayName = WakeupService.DISPLAY_NAME,
                Description = WakeupService.DESCRIPTION,
                DelayedAutoStart = true
            };

            ServiceProcessInstaller processInstaller = new ServiceProcessInstaller()
            {
                Account = ServiceAccount.LocalSystem // specify running account
            };

            Installers.Add(serviceInstaller);
            Installers.Add(processInstaller);
        }
    }
}
