using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// An installed instance of the product: a Windows service whose executable lies in the
    /// Webserver folder of a version folder ("...\3.9.9000\Webserver\...").
    /// </summary>
    public class Instance
    {
        public Version Version { get; set; }
        public ServiceController Service { get; set; }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Version, Service.ServiceName);
        }
    }

    /// <summary>
    /// The installed instances and the one chosen for update. Init lists them; Mode is First when
    /// there is none (or the user installs a new one beside them), Update otherwise.
    /// </summary>
    public class InstanceConfig
    {
        public InstanceConfig()
        {
            Instances = new List<Instance>();
        }

        public List<Instance> Instances { get; private set; }

        public Instance SelectedInstance { get; set; }

        public InstanceMode Mode { get; set; }

        public void Init()
        {
            Instances.Clear();
            foreach (var service in ServiceController.GetServices())
            {
                string exeFile = service.ServiceExeFile();
                if (string.IsNullOrEmpty(exeFile)) continue;
                string webserverDir = Path.GetDirectoryName(exeFile);
                if (!string.Equals(Path.GetFileName(webserverDir), WebserverSetup.INSTALL_FOLDER, StringComparison.OrdinalIgnoreCase)) continue;
                Version version;
                if (Version.TryParse(Path.GetFileName(Path.GetDirectoryName(webserverDir)), out version))
                    Instances.Add(new Instance { Version = version, Service = service });
            }
            Mode = Instances.Count == 0 ? InstanceMode.First : InstanceMode.Update;
        }
    }
}
