/*
 * Holds the installation directory as a settable string, which stays null until assigned.
 */
namespace Allabex.RemoteMessaging.Setup
{
    public class InstallConfig
    {
        public InstallConfig()
        {
        }

        public string InstallDir
        {
            get;
            set;
        }
    }
}
