using System.IO;
using System.Linq;
using WixSharp.UI;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// The packages of the product and what the user chose to do with each: Install and Uninstall
    /// are set by the components screen; SetupKind says whether the web part runs as an IIS
    /// application or as the web server service.
    /// </summary>
    public class ComponentsConfig
    {
        public ComponentsConfig()
        {
            RmsSetup = new RmsSetup();
            SqlScriptsSetup = new SqlScriptsSetup();
            IisappSetup = new IisappSetup();
            WakeupSetup = new WakeupSetup();
            WebserverSetup = new WebserverSetup();
            SetupKind = WebserverSetup.IsCurrentlyInstalled ? SetupKind.SVC : SetupKind.IIS;
        }

        public RmsSetup RmsSetup { get; private set; }
        public SqlScriptsSetup SqlScriptsSetup { get; private set; }
        public IisappSetup IisappSetup { get; private set; }
        public WakeupSetup WakeupSetup { get; private set; }
        public WebserverSetup WebserverSetup { get; private set; }

        public SetupKind SetupKind { get; set; }

        public bool HasInstallComponents()
        {
            return new[] { RmsSetup.Install, SqlScriptsSetup.Install, IisappSetup.Install, WakeupSetup.Install, WebserverSetup.Install }.Any(install => install);
        }

        public bool HasUninstallComponents()
        {
            return new[] { RmsSetup.Uninstall, SqlScriptsSetup.Uninstall, IisappSetup.Uninstall, WakeupSetup.Uninstall, WebserverSetup.Uninstall }.Any(uninstall => uninstall);
        }
    }

    /// <summary>
    /// The bus package (its config file RMS\Rms.config), as SqlScriptsSetup.
    /// </summary>
    public class RmsSetup : GenericSetup
    {
        public static string INSTALL_FOLDER = Setup.msi.Settings.PROJECT_ROOT_FOLDER;

        public static string CONFIG_FILE_NAME = Setup.msi.Settings.CONFIG_FILE_NAME;

        public RmsSetup()
            : base(Path.Combine(Program.SETUPS_DIR, Path.GetFileName(Setup.msi.Settings.MSI_FILE_PATH)), true)
        { }

        public bool Install { get; set; }
        public bool Uninstall { get; set; }

        public void StartInstall(DirectoryInfo installDir)
        {
            base.StartInstall(string.Format("INSTALLDIR=\"{0}\"", installDir.FullName));
        }
    }

    /// <summary>
    /// The IIS application setup package, as SqlScriptsSetup.
    /// </summary>
    public class IisappSetup : GenericSetup
    {
        public static string INSTALL_FOLDER = global::IisappSetup.msi.Settings.PROJECT_ROOT_FOLDER;

        public IisappSetup()
            : base(Path.Combine(Program.SETUPS_DIR, Path.GetFileName(global::IisappSetup.msi.Settings.MSI_FILE_PATH)), true)
        { }

        public bool Install { get; set; }
        public bool Uninstall { get; set; }

        public void StartInstall(DirectoryInfo installDir)
        {
            base.StartInstall(string.Format("INSTALLDIR=\"{0}\"", installDir.FullName));
        }
    }

    /// <summary>
    /// The wakeup ping service package, as SqlScriptsSetup.
    /// </summary>
    public class WakeupSetup : GenericSetup
    {
        public static string INSTALL_FOLDER = global::WakeupSetup.msi.Settings.PROJECT_ROOT_FOLDER;

        public WakeupSetup()
            : base(Path.Combine(Program.SETUPS_DIR, Path.GetFileName(global::WakeupSetup.msi.Settings.MSI_FILE_PATH)), true)
        { }

        public bool Install { get; set; }
        public bool Uninstall { get; set; }

        public void StartInstall(DirectoryInfo installDir)
        {
            base.StartInstall(string.Format("INSTALLDIR=\"{0}\"", installDir.FullName));
        }
    }

    /// <summary>
    /// The web server service package, as SqlScriptsSetup.
    /// </summary>
    public class WebserverSetup : GenericSetup
    {
        public static string INSTALL_FOLDER = global::WebserverSetup.msi.Settings.PROJECT_ROOT_FOLDER;

        public WebserverSetup()
            : base(Path.Combine(Program.SETUPS_DIR, Path.GetFileName(global::WebserverSetup.msi.Settings.MSI_FILE_PATH)), true)
        { }

        public bool Install { get; set; }
        public bool Uninstall { get; set; }

        public void StartInstall(DirectoryInfo installDir)
        {
            base.StartInstall(string.Format("INSTALLDIR=\"{0}\"", installDir.FullName));
        }
    }
}
