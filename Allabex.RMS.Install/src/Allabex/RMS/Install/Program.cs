/*
 * Runs a Windows Forms installation wizard as a chain of modal dialogs, each shown only while
 * every earlier dialog ended with OK or Yes. Before the wizard, it checks the installed .NET
 * Framework release and runs a bundled runtime installer if it is older than 4.6.1. Config objects
 * filled by earlier dialogs feed later ones: chosen components decide which database, IIS, wake-up
 * and admin steps appear, and the install directory fixes where config, licence and add-in files
 * go. Afterwards it writes or removes a desktop admin shortcut and copies add-ins, and a finish
 * dialog always closes the run with the last dialog result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;
using WixSharp.UI;
using System.IO;
using Allabex.RMS.Setup.msi;
using Allabex.RemoteMessaging.Setups.IisappSetup;
using Allabex.RemoteMessaging.Setups.WakeupSetup;
using Allabex.RemoteMessaging.Setups.DatabaseSetup;
using File = System.IO.File;

namespace Allabex.RMS.Install
{
    public static class Program
    {
        /// <summary>
        /// Relative folder, resolved against the process's current directory, that holds the
        /// bundled runtime installer and the MSI packages such as the one SqlScriptsSetup wraps.
        /// </summary>
        public static string SETUPS_DIR = "Setups";

        /// <summary>
        /// Program Files folder as the running process sees it; it is the base of the default
        /// install directory offered in the install-folder dialog.
        /// </summary>
        public static string PROGFILES_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        public static string PROJECT_DEST_FOLDER = Settings.PROJECT_DEST_FOLDER;

        /// <summary>
        /// Window caption with the project version, passed to every dialog through the shared
        /// ViewConfig.
        /// </summary>
        public static string PROJECT_TITLE = string.Format("Кейсистемс Интеграционная шина - {0}", Settings.PROJECT_VERSION);

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException makes Windows Forms hand UI-thread exceptions to
            // Application_ThreadException, which lets the user choose to go on or quit.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            // Exceptions from tasks nobody awaits, such as the admin-page launch below, are marked
            // observed so they do not escalate.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => e.SetObserved();

            // Each config stays null until its step is reached; later steps test some of them for
            // null to tell whether a step ran.
            LicenseConfig licenseConfig = null;
            ComponentsConfig componentsConfig = null;
            InstallConfig installConfig = null;
            DatabaseConfig databaseConfig = null;
            IisConfig iisConfig = null;
            WakeupConfig wakeupConfig = null;
            AdminConfig adminConfig = null;
            InstanceConfig instanceConfig = null;


            var setupVer = Settings.PROJECT_VERSION;
            var viewConfig = new ViewConfig { Text = Program.PROJECT_TITLE };
            // One result variable is threaded through all steps: a skipped dialog leaves the
            // previous OK in place, so the chain continues.
            DialogResult result;

            //Net4.6.1 required
            string ndpSubkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
            // Reads the 32-bit view of HKLM; if the key or its Release value is absent, the check
            // is skipped and no runtime installer is started.
            using (var ndpKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey(ndpSubkey))
            {
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    // Release is stored as a registry DWORD, so it is unboxed straight to int
                    // before mapping to a version.
                    Version ndpVersion = DotNetVersion((int)ndpKey.GetValue("Release"));
                    if (ndpVersion < new Version("4.6.1"))
                    {
                        // The runtime installer is started from the Setups folder and the wizard
                        // blocks until it exits, whatever its outcome.
                        string ndpSetup = Path.Combine(SETUPS_DIR, "NDP461-KB3102436-x86-x64-AllOS-ENU.exe");
                        using (var proc = System.Diagnostics.Process.Start(ndpSetup))
                        {
                            proc.WaitForExit();
                        }
                    }
                }
            }

            var readmeConfig = new ReadmeConfig { };
            using (var readmeForm = new ReadmeForm(viewConfig, readmeConfig))
                result = readmeForm.ShowDialog();

            if (Continue(result))
            {
                licenseConfig = new LicenseConfig { };
                using (var licenseForm = new LicenseForm(viewConfig, licenseConfig))
                    result = licenseForm.ShowDialog();

                if (Continue(result))
                {
                    instanceConfig = new InstanceConfig();
                    instanceConfig.Init();
                    // The instance dialog appears only if earlier installations exist and none has
                    // this setup's version; otherwise result still holds the licence dialog's OK.
                    if (instanceConfig.Instances.Count > 0 && !instanceConfig.Instances.Select(inst => inst.Version).Contains(setupVer))
                    {
                        using (var instanceForm = new InstanceForm(viewConfig, instanceConfig))
                            result = instanceForm.ShowDialog();
                    }
                    if (Continue(result))
                    {
                        componentsConfig = new ComponentsConfig { };
                        using (var componentsForm = new ComponentsForm(viewConfig, componentsConfig))
                            result = componentsForm.ShowDialog();

                        if (Continue(result))
                        {
                            installConfig = new InstallConfig { InstallDir = Path.Combine(PROGFILES_DIR, PROJECT_DEST_FOLDER) };
                            using (var installDirForm = new InstallDirForm(viewConfig, installConfig))
                                result = installDirForm.ShowDialog();

                            if (Continue(result))
                            {
                                // The install dialog runs only when some component is chosen for
                                // install or removal; with nothing to do, the previous OK carries
                                // on.
                                if (componentsConfig.HasInstallComponents() || componentsConfig.HasUninstallComponents())
                                {
                                    using (var installForm = new InstallForm(viewConfig, componentsConfig, installConfig))
                                        result = installForm.ShowDialog();
                                }
                                if (Continue(result))
                                {
                                    // Path of the installed RMS config file; the database, admin
                                    // and merge steps all read or write this one file.
                                    string rmsConfigFile = Path.Combine(installConfig.InstallDir, RmsSetup.INSTALL_FOLDER, RmsSetup.CONFIG_FILE_NAME);
                                    if (componentsConfig.RmsSetup.IsCurrentlyInstalled)
                                    {
                                        if (instanceConfig.SelectedInstance != null)
                                        {
                                            // Directory of the selected instance's service
                                            // executable, with a trailing backslash removed so the
                                            // string replacements below act on a clean path.
                                            var servicePath = Path.GetDirectoryName(instanceConfig.SelectedInstance.Service.ServiceExeFile()).TrimEnd('\\');
                                            try
                                            {
                                                // The earlier config folder is derived by swapping
                                                // the web-server folder name for the RMS folder name
                                                // in the service path, then merged into the new
                                                // config file.
                                                string prevConfPath = servicePath.Replace(WebserverSetup.INSTALL_FOLDER, RmsSetup.INSTALL_FOLDER);
                                                string prevConfigFile = Path.Combine(prevConfPath, RmsSetup.CONFIG_FILE_NAME);
                                                RmsConfig.Merge(prevConfigFile, rmsConfigFile);
                                            }
                                            catch (Exception ex)
                                            {
                                                // Failures are rethrown with a user-facing message
                                                // and the original exception as inner exception.
                                                throw new InvalidOperationException("Ошибка переноса конфигурации.", ex);
                                            }
                                            try
                                            {
                                                // The earlier licence path is made by replacing the
                                                // web-server folder name in the service path with
                                                // the licence file name; it is copied over any
                                                // existing licence only if that file exists.
                                                string prevLicFile = servicePath.Replace(WebserverSetup.INSTALL_FOLDER, "rms.lic");
                                                string licFile = Path.Combine(installConfig.InstallDir, "rms.lic");
                                                if (File.Exists(prevLicFile))
                                                    File.Copy(prevLicFile, licFile, true);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new InvalidOperationException("Ошибка копирования файла лицензий.", ex);
                                            }
                                        }
                                    }
                                    if (componentsConfig.SqlScriptsSetup.IsCurrentlyInstalled)
                                    {
                                        // Built-in defaults; they are used as they stand when RMS
                                        // is not being installed or its config file is missing and
                                        // the user chose to continue.
                                        databaseConfig = new DatabaseConfig
                                        {
                                            Name = "SysDatabase",
                                            Provider = "MSSQL", //MsSql
                                            Server = @".\SQLEXPRESS", //Server\Instance
                                            Scheme = "[dbo]", //dbo
                                            Database = "RMS",
                                            Login = "rms",
                                            Password = "rms"
                                        };
                                        if (componentsConfig.RmsSetup.IsCurrentlyInstalled)
                                        {
                                            if (File.Exists(rmsConfigFile))
                                            {
                                                // Settings already in the config file replace the
                                                // defaults; the create-database mode is chosen when
                                                // upgrading a selected instance or when this is the
                                                // first instance.
                                                databaseConfig = DatabaseConfig.Open(rmsConfigFile, databaseConfig.Name);
                                                if (instanceConfig.SelectedInstance != null)
                                                    databaseConfig.Mode = DatabaseSetupMode.CreateDatabase;
                                                else if (instanceConfig.Mode == InstanceMode.First)
                                                    databaseConfig.Mode = DatabaseSetupMode.CreateDatabase;
                                            }
                                            else
                                            {
                                                var message = string.Format("Файл конфигурации \"{0}\"", rmsConfigFile) +
                                                            Environment.NewLine + "не найден. Продолжить установку?";
                                                // Yes here keeps the chain going with the defaults;
                                                // No ends it because Continue rejects No.
                                                result = MessageBox.Show(message, "Ошибка!", MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                                            }
                                        }
                                        if (Continue(result))
                                        {
                                            using (var databaseWizard = new DatabaseWizard(viewConfig, databaseConfig, installConfig))
                                            {
                                                // The database settings are written back only when
                                                // the wizard ends with OK.
                                                result = databaseWizard.ShowDialog();
                                                if (result == DialogResult.OK)
                                                    databaseConfig.Save(rmsConfigFile);
                                            }
                                        }
                                    }
                                    if (Continue(result))
                                    {
                                        // Set only after CreateAppAndPool returns, so the wake-up
                                        // step knows iisConfig holds a live application and pool.
                                        bool poolCreated = false;
                                        string rmsFolder = Path.Combine(installConfig.InstallDir, RmsSetup.INSTALL_FOLDER);
                                        if (componentsConfig.RmsSetup.IsCurrentlyInstalled && componentsConfig.IisappSetup.IsCurrentlyInstalled)
                                        {
                                            // Settings are loaded from the RMS folder, then
                                            // virtual path, pool and default page are overwritten
                                            // before the user sees the dialog.
                                            iisConfig = IisConfig.Open(rmsFolder);
                                            iisConfig.VirtualPath = "RMS";
                                            iisConfig.AppPool = "RMS Pool";
                                            iisConfig.DefaultPage = "admin.ashx";
                                            using (var iisForm = new IisForm(viewConfig, iisConfig))
                                            {
                                                result = iisForm.ShowDialog();
                                                if (result == DialogResult.OK)
                                                {
                                                    IIS.Curent.CreateAppAndPool(iisConfig);
                                                    poolCreated = true;
                                                }
                                            }
                                        }
                                        if (Continue(result))
                                        {
                                            if (componentsConfig.WakeupSetup.IsCurrentlyInstalled)
                                            {
                                                string wakeupExeFile = Path.Combine(installConfig.InstallDir, WakeupSetup.INSTALL_FOLDER, "wakeup.exe");
                                                wakeupConfig = WakeupConfig.Open(wakeupExeFile);
                                                // The wake-up ping is added only when the IIS
                                                // application and pool were created in this run, so
                                                // it points at the same scheme, port and virtual
                                                // path; it repeats every 180 seconds and is not
                                                // added twice.
                                                if (poolCreated)
                                                {
                                                    // Example: with the default virtual path "RMS" the
                                                    // path becomes "RMS/service.ashx/local/Wakeup"; a
                                                    // trailing slash, as in "RMS/", is trimmed first to
                                                    // avoid a double slash.
                                                    UriBuilder uri = new UriBuilder("http://localhost/");
                                                    uri.Scheme = iisConfig.HttpScheme;
                                                    uri.Port = iisConfig.HttpPort;
                                                    uri.Path = string.Format("{0}/service.ashx/local/Wakeup", iisConfig.VirtualPath.TrimEnd('/'));
                                                    if (!wakeupConfig.WakeupExists(uri.Uri))
                                                        wakeupConfig.AddWakeup(uri.ToString(), 180);
                                                }
                                                using (var wakeupWizard = new WakeupWizard(viewConfig, wakeupConfig))
                                                {
                                                    // Wake-up settings, including any ping added above,
                                                    // are saved only on OK.
                                                    result = wakeupWizard.ShowDialog();
                                                    if (result == DialogResult.OK)
                                                        wakeupConfig.Save();
                                                }
                                            }
                                        }
                                        if (Continue(result))
                                        {
                                            if (componentsConfig.RmsSetup.IsCurrentlyInstalled)
                                            {
                                                // Admin settings are read from and saved to the same
                                                // RMS config file the database step wrote.
                                                adminConfig = AdminConfig.Open(rmsConfigFile);
                                                using (var adminForm = new AdminForm(viewConfig, adminConfig))
                                                {
                                                    result = adminForm.ShowDialog();
                                                    if (result == DialogResult.OK)
                                                        adminConfig.Save(rmsConfigFile);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Post-install work runs only if the whole dialog chain succeeded; it writes a
            // shortcut when RMS is installed and removes a leftover one otherwise.
            if (Continue(result))
            {
                if (componentsConfig.RmsSetup.IsCurrentlyInstalled)
                {
                    UriBuilder uri = null;
                    // The shortcut target depends on hosting: under IIS it uses the configured
                    // scheme, port and virtual path; as a service it uses plain HTTP on port 8181.
                    // Any other kind produces no shortcut.
                    switch (componentsConfig.SetupKind)
                    {
                        case SetupKind.IIS:
                            if (componentsConfig.IisappSetup.IsCurrentlyInstalled && iisConfig != null)
                            {
                                uri = new UriBuilder();
                                uri.Scheme = iisConfig.HttpScheme;
                                uri.Port = iisConfig.HttpPort;
                                // Both slash kinds are trimmed, so a virtual path of "RMS/" or
                                // "RMS\" gives "RMS/admin.ashx".
                                uri.Path = iisConfig.VirtualPath.TrimEnd('/', '\\') + "/admin.ashx";
                            }
                            break;
                        case SetupKind.SVC:
                            if (componentsConfig.WebserverSetup.IsCurrentlyInstalled)
                            {
                                uri = new UriBuilder();
                                uri.Scheme = "http";
                                uri.Port = 8181;
                                uri.Path = "admin.ashx";
                            }
                            break;
                    }
                    if (uri != null)
                    {
                        var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                        string urlFile = Path.Combine(desktopFolder, string.Format("RMS Administrator {0}.url", Settings.PROJECT_VERSION));
                        // Written in the INI-style internet-shortcut format, a section header
                        // followed by a URL entry, which Windows opens in the default browser.
                        string content = "[InternetShortcut]" + Environment.NewLine + "URL=" + uri.ToString();
                        System.IO.File.WriteAllText(urlFile, content);
                    }

                    if (adminConfig != null && adminConfig.OpenAdminPage)
                    {
                        // The admin page is opened on a background task so add-in installation
                        // proceeds at once; any failure to start the browser is swallowed.
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                Process.Start(uri.ToString());
                            }
                            catch { }
                        });
                    }

                    try
                    {
                        // Add-ins are taken from an ADDINS folder beside the installer executable,
                        // not from the current directory.
                        string addinsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ADDINS");
                        var addinsConfig = new AddinsConfig(addinsFolder);
                        addinsConfig.ScanAddins();
                        using (var addinForm = new AddinsForm(viewConfig, addinsConfig))
                            result = addinForm.ShowDialog();
                        // The add-in dialog's result also becomes the result handed to the finish
                        // dialog.
                        if (Continue(result))
                        {
                            string instAddinsFolder = Path.Combine(installConfig.InstallDir, "ADDINS");
                            if (!Directory.Exists(instAddinsFolder))
                                Directory.CreateDirectory(instAddinsFolder);
                            // Each add-in folder is copied recursively into InstallDir\ADDINS
                            // under its own folder name, overwriting existing files.
                            foreach (var addinKey in addinsConfig.Addins.Keys)
                            {
                                var addinFolder = addinsConfig.Addins[addinKey];
                                var instAddinFolder = Path.Combine(instAddinsFolder, Path.GetFileName(addinFolder));
                                foreach (var addinFile in Directory.GetFiles(addinFolder, "*.*", SearchOption.AllDirectories))
                                {
                                    // Example: for add-in folder "C:\Setup\ADDINS\Foo" and file
                                    // "C:\Setup\ADDINS\Foo\bin\a.dll", the relative name is
                                    // "bin\a.dll" and the target is
                                    // InstallDir\ADDINS\Foo\bin\a.dll.
                                    var fileName = addinFile.Replace(addinFolder, "").Trim('\\', '/');
                                    var instAddinFile = Path.Combine(instAddinFolder, fileName);
                                    string instAddinFileDir = Path.GetDirectoryName(instAddinFile);
                                    if (!Directory.Exists(instAddinFileDir))
                                        Directory.CreateDirectory(instAddinFileDir);
                                    File.Copy(addinFile, instAddinFile, true);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while scanning or copying add-ins is rethrown with a
                        // user-facing message and the original as inner exception.
                        throw new InvalidOperationException("Ошибка установки дополнений.", ex);
                    }
                }
                else
                {
                    // Without RMS, a shortcut for this version left by an earlier run is deleted;
                    // a missing one is ignored.
                    var desktopFolder = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string urlFile = Path.Combine(desktopFolder, string.Format("RMS Administrator {0}.url", Settings.PROJECT_VERSION));
                    if (File.Exists(urlFile))
                        File.Delete(urlFile);
                }
            }

            // The finish dialog is shown on every path, including cancel, and gets the last result
            // to report the outcome.
            var finishConfig = new FinishConfig { Result = result };
            using (var finishForm = new FinishForm(viewConfig, finishConfig))
                finishForm.ShowDialog();
        }


        /// <summary>
        /// Maps a registry Release value to the highest listed framework version whose threshold it
        /// reaches, checking from highest down. Example: 394300 is below 394802 but at least
        /// 394254, so it yields 4.6.1; 393295 yields 4.6, which triggers the runtime installer in
        /// Main.
        /// </summary>
        private static Version DotNetVersion(int releaseKey)
        {
            if (releaseKey >= 528040) return new Version("4.8");
            if (releaseKey >= 461808) return new Version("4.7.2");
            if (releaseKey >= 461308) return new Version("4.7.1");
            if (releaseKey >= 460798) return new Version("4.7");
            if (releaseKey >= 394802) return new Version("4.6.2");
            if (releaseKey >= 394254) return new Version("4.6.1");
            if (releaseKey >= 393295) return new Version("4.6");
            if (releaseKey >= 379893) return new Version("4.5.2");
            if (releaseKey >= 378675) return new Version("4.5.1");
            if (releaseKey >= 378389) return new Version("4.5");
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return null;
        }

        /// <summary>
        /// OK and Yes continue the wizard; Cancel, No, None and every other result stop it.
        /// </summary>
        private static bool Continue(DialogResult dialogResult)
        {
            return dialogResult == DialogResult.OK || dialogResult == DialogResult.Yes;
        }

        /// <summary>
        /// Shows the full exception text and asks whether to continue; Yes just returns so the
        /// current dialog keeps running, No calls Application.Exit to close open forms.
        /// </summary>
        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            var message = "В процессе установки возникла ошибка:" + Environment.NewLine + e.Exception.ToString() +
                        Environment.NewLine + Environment.NewLine + "Продолжить установку?";
            var result = MessageBox.Show(message, "Ошибка!", MessageBoxButtons.YesNo, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
            if (result == DialogResult.No)
            {
                Application.Exit();
            }
        }
    }

    /// <summary>
    /// Wraps the SQL scripts MSI, found in the Setups folder under the file name from that
    /// package's settings, so it can be installed to a chosen folder.
    /// </summary>
    public class SqlScriptsSetup : GenericSetup
    {
        /// <summary>
        /// Folder name taken from the SQL scripts package's settings, as the other setups expose
        /// their own INSTALL_FOLDER.
        /// </summary>
        public static string INSTALL_FOLDER = SqlScripts.msi.Settings.PROJECT_ROOT_FOLDER;

        public SqlScriptsSetup()
            : base(Path.Combine(Program.SETUPS_DIR, Path.GetFileName(SqlScripts.msi.Settings.MSI_FILE_PATH)), true)
        { }

        /// <summary>
        /// Plain flags with no behaviour here; nothing in this class reads them.
        /// </summary>
        public bool Install { get; set; }
        public bool Uninstall { get; set; }

        public void StartInstall(DirectoryInfo installDir)
        {
            // Passes the full path as the INSTALLDIR property, quoted so a path with spaces stays
            // one value.
            base.StartInstall(string.Format("INSTALLDIR=\"{0}\"", installDir.FullName));
        }
    }
}
