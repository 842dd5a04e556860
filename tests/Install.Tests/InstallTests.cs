/*
 * Runs the installer's parts against a private temporary folder. The constructor creates a Setups
 * folder there and points Program.SETUPS_DIR at it, so the packages the tests build as zip files
 * are the ones the setups read. Dispose uninstalls the three setups and deletes the folder. The
 * tests cover the components form turning ticks into install and uninstall flags, the licence
 * form's Next button, and adding a ping entry to the wakeup configuration. They also cover finding
 * an earlier instance from a service registry key and merging its settings, and saving an
 * administrator with a salted password hash.
 */
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Allabex.RemoteMessaging.Setup;
using Allabex.RemoteMessaging.Setups.WakeupSetup;
using Allabex.RemoteMessaging.Tools.Wakeup;
using Allabex.RMS.Install;
using Microsoft.Win32;
using Program = Allabex.RMS.Install.Program;
using RmsSetup = Allabex.RMS.Install.RmsSetup;
using Xunit;

public class InstallTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, and each instance gets a folder name from a fresh
    /// GUID, so tests never share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "install-tests-" + Guid.NewGuid().ToString("N"));

    public InstallTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "Setups"));
        // The field is static, so it must be set before a test builds any setup, and it keeps
        // pointing at the latest instance's folder.
        Program.SETUPS_DIR = Path.Combine(dir, "Setups");
    }

    public void Dispose()
    {
        // All three setups are uninstalled even if a test installed none of them, so whatever a
        // test did install is gone before the next test. The cast gives the array one element type
        // for the three setup types.
        foreach (var setup in new[] { (WixSharp.UI.GenericSetup)new RmsSetup(), new Allabex.RMS.Install.WakeupSetup(), new Allabex.RMS.Install.WebserverSetup() })
            setup.StartUninstall();
        // The recursive delete also removes the packages, extracted files and configs a test
        // wrote.
        Directory.Delete(dir, true);
    }

    // A package as GenericSetup installs it: a zip of the package's root folder.
    void MakePackage(string msiName, string entry, string text)
    {
        // The archive is opened in Create mode, so each msiName is built at most once per test
        // folder.
        using (var zip = ZipFile.Open(Path.Combine(dir, "Setups", msiName), ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write(text);
    }

    [Fact]
    public void ComponentsFormInstallsTickedAndRemovesUntickedInstalledPackages()
    {
        // Each package holds a single entry whose path starts with the package's root folder: RMS,
        // Wakeup or Webserver.
        MakePackage("RMS.msi", "RMS/Rms.config", "<configuration />");
        MakePackage("RMS.WakeupSetup.msi", "Wakeup/wakeup.exe.config", "<configuration />");
        MakePackage("RMS.WebserverSetup.msi", "Webserver/readme.txt", "");
        // Only the RMS package gets installed, so the form should open with RMS ticked and the
        // other two packages unticked.
        new RmsSetup().StartInstall(new DirectoryInfo(dir));

        var config = new ComponentsConfig();
        Assert.False(config.HasInstallComponents());
        Assert.False(config.HasUninstallComponents());
        using (var form = new ComponentsForm(new ViewConfig(), config))
        {
            // Boxes are keyed by the first word of their text, so ToDictionary would throw if two
            // boxes shared a first word.
            var boxes = form.Controls.OfType<CheckBox>().ToDictionary(box => box.Text.Split(' ')[0]);
            Assert.True(boxes["Интеграционная"].Checked);
            // Unticking an installed package should become an uninstall request, and ticking a
            // package that isn't installed should become an install request.
            boxes["Интеграционная"].Checked = false;
            boxes["Служба"].Checked = true;
            // The web server package can be ticked only for the service kind.
            Assert.False(boxes["Веб-сервер"].Enabled);
            // Choosing the service kind is what enables the web server box, so this radio button
            // has to be set before that box is ticked.
            form.Controls.OfType<RadioButton>().Single(rb => rb.Text == "Служба веб-сервера").Checked = true;
            boxes["Веб-сервер"].Checked = true;
            // OnNext is non-public, so reflection calls it in place of a click, and this call
            // writes the ticks back into config.
            typeof(ComponentsForm).GetMethod("OnNext", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        }
        // RMS was installed and then unticked, giving Uninstall true and Install false. Wakeup and
        // Webserver were ticked, IIS app and SQL scripts were left alone, and the kind comes from
        // the radio button as SVC.
        Assert.True(config.RmsSetup.Uninstall);
        Assert.False(config.RmsSetup.Install);
        Assert.True(config.WakeupSetup.Install);
        Assert.True(config.WebserverSetup.Install);
        Assert.False(config.IisappSetup.Install || config.SqlScriptsSetup.Install);
        Assert.Equal(SetupKind.SVC, config.SetupKind);
        Assert.True(config.HasInstallComponents());
        Assert.True(config.HasUninstallComponents());
    }

    [Fact]
    public void LicenseNeedsAcceptanceBeforeNext()
    {
        // The form reads its terms from an RTF file, so a minimal RTF document is written first.
        string file = Path.Combine(dir, "License.rtf");
        File.WriteAllText(file, @"{\rtf1\ansi Terms.\par}");
        using (var form = new LicenseForm(new ViewConfig(), new LicenseConfig { LicenseFileName = file }))
        {
            // Next starts disabled and is enabled by the radio button whose text begins with the
            // acceptance words.
            var next = form.Controls.OfType<Button>().Single(b => b.Text == "Далее >");
            Assert.False(next.Enabled);
            form.Controls.OfType<RadioButton>().Single(rb => rb.Text.StartsWith("Я принимаю")).Checked = true;
            Assert.True(next.Enabled);
        }
    }

    [Fact]
    public void WakeupConfigAddsPingThatTheServiceReadsAndKeepsOtherEntries()
    {
        // WakeupConfig.Open is given the executable path and works on the .config beside it, so
        // only the .config file needs to exist.
        string exe = Path.Combine(dir, "wakeup.exe");
        // The file holds one entry with the wakeup provider name and one database entry, which the
        // edit must leave unchanged.
        File.WriteAllText(exe + ".config",
            "<configuration><connectionStrings>" +
            "<add name=\"RMS\" providerName=\"RMS Wakeup\" connectionString=\"URL=http://localhost:8080/;PingInterval=30\" />" +
            "<add name=\"Db\" providerName=\"MSSQL\" connectionString=\"Data Source=x\" />" +
            "</connectionStrings></configuration>");

        var wakeup = WakeupConfig.Open(exe);
        // The URL already in the file is found by Uri comparison.
        Assert.True(wakeup.WakeupExists(new Uri("http://localhost:8080/")));
        var uri = new Uri("http://localhost/RMS/service.ashx/local/Wakeup");
        Assert.False(wakeup.WakeupExists(uri));
        // 180 is stored as the new entry's ping interval and is read back below as PingInterval.
        wakeup.AddWakeup(uri.ToString(), 180);
        wakeup.Save();

        // Reopening from disk shows that Save wrote the new entry.
        Assert.True(WakeupConfig.Open(exe).WakeupExists(uri));
        // The file is read with the standard configuration API, and connection strings are
        // filtered by WakeupService.NAME. The count of 2 therefore also requires the first entry's
        // provider name to match that constant.
        var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = exe + ".config" }, ConfigurationUserLevel.None);
        var pings = config.ConnectionStrings.ConnectionStrings.Cast<ConnectionStringSettings>()
            .Where(cs => cs.ProviderName == WakeupService.NAME).Select(cs => PingArgs.Parse(cs.ConnectionString)).ToList();
        Assert.Equal(2, pings.Count);
        // The added entry follows the existing one.
        Assert.Equal(uri, pings[1].Url);
        Assert.Equal(180, pings[1].PingInterval);
        Assert.Equal("Data Source=x", config.ConnectionStrings.ConnectionStrings["Db"].ConnectionString);
        // Opening a config for an executable that has no config file throws FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => WakeupConfig.Open(Path.Combine(dir, "none.exe")));
    }

    [Fact]
    public void EarlierInstanceRegisteredAsServiceIsFoundAndItsSettingsMerged()
    {
        // An earlier instance: a service whose executable lies in <folder>\<version>\Webserver (Mono's
        // registry gives key names in lower case).
        string service = "rmstest" + Guid.NewGuid().ToString("N"), key = @"SYSTEM\CurrentControlSet\Services\" + service;
        // The earlier instance's config lies at dir\3.9.1000\INSTALL_FOLDER\CONFIG_FILE_NAME,
        // while the current config lies directly in dir.
        string previous = Path.Combine(dir, "3.9.1000", RmsSetup.INSTALL_FOLDER, RmsSetup.CONFIG_FILE_NAME), current = Path.Combine(dir, "Rms.config");
        Directory.CreateDirectory(Path.GetDirectoryName(previous));
        // ImagePath points at webserver.exe inside the version folder, which is where Init is
        // expected to find the instance and its version.
        using (var serviceKey = Registry.LocalMachine.CreateSubKey(key))
            serviceKey.SetValue("ImagePath", Path.Combine(dir, "3.9.1000", Allabex.RMS.Install.WebserverSetup.INSTALL_FOLDER, "webserver.exe"));
        var instances = new InstanceConfig();
        try
        {
            // Init runs while the key exists. The finally block deletes the key even if Init
            // throws, so no test service stays registered under LocalMachine.
            instances.Init();
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(key);
        }
        var instance = instances.Instances.Single(i => i.Service.ServiceName == service);
        // The version comes from the folder name: "3.9.1000" gives Version(3, 9, 1000).
        Assert.Equal(new Version(3, 9, 1000), instance.Version);
        // Finding an earlier instance puts the installer into Update mode.
        Assert.Equal(InstanceMode.Update, instances.Mode);

        File.WriteAllText(previous,
            "<configuration><appSettings><add key=\"Administrator\" value=\"UserName=old\" /><add key=\"Old\" value=\"1\" /></appSettings>" +
            "<connectionStrings><add name=\"SysDatabase\" providerName=\"POSTGRESQL\" connectionString=\"Host=db\" /></connectionStrings></configuration>");
        File.WriteAllText(current,
            "<configuration><appSettings><add key=\"Administrator\" value=\"\" /><add key=\"New\" value=\"2\" /></appSettings></configuration>");

        // Merge writes into current. The empty Administrator value takes the earlier
        // "UserName=old", Old exists only in the earlier file and is added, New is kept, and the
        // earlier connection string is carried over.
        RmsConfig.Merge(previous, current);

        var root = XDocument.Load(current).Root;
        var settings = root.Element("appSettings").Elements("add").ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
        Assert.Equal("UserName=old", settings["Administrator"]);
        Assert.Equal("1", settings["Old"]);
        Assert.Equal("2", settings["New"]);
        Assert.Equal("Host=db", (string)root.Element("connectionStrings").Element("add").Attribute("connectionString"));
    }

    [Fact]
    public void AdministratorSavedIntoShippedRmsConfigReadBack()
    {
        string file = Path.Combine(dir, "Rms.config");
        // The test starts from the Rms.config shipped beside the test assembly, so saving works on
        // the real file's layout.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Rms.config"), file);

        var admin = AdminConfig.Open(file);
        admin.UserName = "admin";
        admin.PasswordHash = admin.GetPasswordHash("secret");
        admin.Save(file);

        var readAdmin = AdminConfig.Open(file);
        Assert.Equal("admin", readAdmin.UserName);
        Assert.Equal(admin.PasswordHash, readAdmin.PasswordHash);

        // The hash is salted (the same password hashes differently) and the salt it carries gives
        // the key again from the password.
        Assert.NotEqual(admin.GetPasswordHash("secret"), readAdmin.PasswordHash);
        // The stored value is Base64 of a 16-byte salt followed by a 32-byte key. PBKDF2 (RFC
        // 2898) with 10000 iterations over "secret" and that salt must give the same 32 bytes.
        byte[] stored = Convert.FromBase64String(readAdmin.PasswordHash);
        using (var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes("secret", stored.Take(16).ToArray(), 10000))
            Assert.Equal(stored.Skip(16), pbkdf2.GetBytes(32));
    }
}
