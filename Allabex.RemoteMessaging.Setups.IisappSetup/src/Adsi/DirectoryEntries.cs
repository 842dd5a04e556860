using System.DirectoryServices;
using System.Linq;

namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi {
    public static class AppIsolated {

        public const string ClassName = "AppIsolated";

        public const int IN_PROCESS = 0;
        public const int OUT_OF_PROCESS = 1;
        public const int POOLED_PROCESS = 2;

        public static readonly int DefaultValue = POOLED_PROCESS;
    }

    public class IIsApplicationPool : DirectoryEntry {

        public const string ClassName = "IIsApplicationPool";

        public IIsApplicationPool(string machineName, string appPoolName)
            : base(string.Format("IIS://{0}/W3SVC/AppPools/{1}", machineName, appPoolName)) {
        }

        public IIsApplicationPool(string machineName, string userName, string password, AuthenticationTypes authType, string appPoolName)
            : base(string.Format("IIS://{0}/W3SVC/AppPools/{1}", machineName, appPoolName), userName, password, authType) {
        }

        public string[] EnumAppsInPool() {

            // Calls the pool's EnumAppsInPool ADSI method, which yields an object array;
            // Cast<string> throws if any element is not a string.
            object[] apps = (object[])this.Invoke("EnumAppsInPool");

            return apps.Cast<string>().ToArray();
        }
    }

    public class IIsApplicationPools : DirectoryEntry {

        public const string ClassName = "IIsApplicationPools";

        public IIsApplicationPools(string machineName)
            : base(string.Format("IIS://{0}/W3SVC/AppPools", machineName)) {
        }

        public IIsApplicationPools(string machineName, string userName, string password, AuthenticationTypes authType)
            : base(string.Format("IIS://{0}/W3SVC/AppPools", machineName), userName, password, authType) {
        }
    }

    public class IIsRoot: DirectoryEntry {

        public const string ClassName = "IIsWebVirtualDir";

        public IIsRoot(string machineName, string siteID)
            : base(string.Format("IIS://{0}/W3SVC/{1}/ROOT", machineName, siteID)) {
        }

        public IIsRoot(string machineName, string userName, string password, AuthenticationTypes authType, string siteID)
            : base(string.Format("IIS://{0}/W3SVC/{1}/ROOT", machineName, siteID), userName, password, authType) {
        }
    }
}
