using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;
using Allabex.RemoteMessaging.Setups.IisappSetup;
using Allabex.RemoteMessaging.Setups.IisappSetup.Adsi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The IIS application setup over the IIS stand-in: each test has its own metabase file; the folder to
// publish is the current folder, where stubs/Iis/setup.sh has placed the aspnet_regiis stand-in.
public class IisTests
{
    /// <summary>
    /// A static initializer runs once before the class is first used, so setup.sh runs once and
    /// every test shares this folder; if it throws, every test fails with
    /// TypeInitializationException.
    /// </summary>
    static readonly string Folder = SetUp();

    public IisTests()
    {
        // Runs for each test, since xUnit makes a new instance per test, so each test gets a new
        // metabase file name.
        Environment.SetEnvironmentVariable("IIS_METABASE", Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".xml"));
    }

    static string SetUp()
    {
        string folder = Path.Combine(Path.GetTempPath(), "iis-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "BackEnd.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
        // The script path is quoted for spaces, and a nonzero exit code fails the setup.
        var setup = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs/Iis/setup.sh") + "\"")
            { WorkingDirectory = folder, UseShellExecute = false });
        setup.WaitForExit();
        Assert.Equal(0, setup.ExitCode);
        Environment.CurrentDirectory = folder;
        return folder;
    }

    static IisConfig Config(string virtualPath, string appPool)
    {
        IisConfig config = IisConfig.Open(Folder);
        config.VirtualPath = virtualPath;
        config.AppPool = appPool;
        config.DefaultPage = "index.aspx";
        return config;
    }

    /// <summary>
    /// Show rather than ShowDialog, so the test thread keeps running and can click buttons itself.
    /// </summary>
    static IisForm Show(IisConfig config)
    {
        var form = new IisForm(new ViewConfig(), config);
        form.Show();
        return form;
    }

    static T Control<T>(Form form, string name) where T : Control
    {
        // With searchAllChildren set, nested controls are found; Single throws when a name is
        // missing or repeated.
        return (T)form.Controls.Find(name, true).Single();
    }

    static string Error(IisForm form, string name)
    {
        var errors = (ErrorProvider)typeof(IisForm).GetField("errorProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        return errors.GetError(Control<Control>(form, name));
    }

    // Clicks the button, answering each message box that it opens; returns how many it opened.
    static int Click(Form form, string button, DialogResult answer)
    {
        int asked = 0;
        using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
        {
            // Each tick marks every modal form open at that moment with the answer, which closes
            // it, and counts it. The ticks run while the click handler's own modal loop is
            // waiting.
            timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()
                .ForEach(box => { asked++; box.DialogResult = answer; });
            timer.Start();
            // PerformClick runs the handler synchronously, so the count is final when the using
            // block ends the timer.
            Control<Button>(form, button).PerformClick();
        }
        return asked;
    }

    static object Property(string keyPath, string name)
    {
        using (var entry = new DirectoryEntry("IIS://localhost/W3SVC/" + keyPath))
            return entry.Properties[name].Value;
    }

    // aspnet_regiis runs on its own; its script maps come a little later.
    static object[] ScriptMaps(string keyPath)
    {
        // Polls up to 150 times 200 ms, about 30 seconds, and then reads once more, returning null
        // if the maps never came.
        for (int i = 0; i < 150 && Property(keyPath, "ScriptMaps") == null; i++) Thread.Sleep(200);
        return (object[])Property(keyPath, "ScriptMaps");
    }

    [Fact]
    public void NextCreatesPoolAndApplicationInIt()
    {
        IisConfig config = Config("Shop", "Shop Pool");
        var form = Show(config);
        Assert.Equal("7.5", Control<TextBox>(form, "txtIisVersion").Text);
        Assert.Equal("Default Web Site", Control<ComboBox>(form, "cmbWebsite").Text);
        Assert.Contains("DefaultAppPool", Control<ComboBox>(form, "cmbAppPool").Items.Cast<string>());

        // A new pool name opens no question, and the form closes with OK after storing the site id
        // "1" for Default Web Site.
        Assert.Equal(0, Click(form, "btnNext", DialogResult.No));
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("1", config.Website);

        IIS.Curent.CreateAppAndPool(config);

        AppPoolInfo pool = IIS.Curent.GetAppPoolInfos().Single(p => p.Name == "Shop Pool");
        Assert.Equal(AppPoolIdentityType.LOCAL_SYSTEM, pool.IdentityType);
        Assert.Equal(ManagedPipelineMode.Classic, pool.PipelineMode);
        Assert.Equal("v4.0", pool.DotNetVersion);
        // An IdleTimeout of 0 means the new pool is never shut down for idleness.
        Assert.Equal(0, Property("AppPools/Shop Pool", "IdleTimeout"));
        Assert.Equal(new[] { "/LM/W3SVC/1/ROOT/Shop" }, IIS.Curent.EnumAppsInPool("Shop Pool"));
        Assert.Equal(Folder, Property("1/ROOT/Shop", "Path"));
        Assert.Equal("index.aspx", Property("1/ROOT/Shop", "DefaultDoc"));
        using (var w3svc = new IIsWebService("localhost"))
            Assert.StartsWith("1,", w3svc.WebSvcExtRestrictionList().Single(r => r.Contains(@"\v4.0.30319\aspnet_isapi.dll")));
        Assert.Contains(ScriptMaps("1/ROOT/Shop"), map => ((string)map).StartsWith(".aspx,"));
    }

    [Fact]
    public void ExistingPoolIsAskedForAndUsedAsItIs()
    {
        IisConfig config = Config("Shop", "DefaultAppPool");
        var form = Show(config);

        // An existing pool is asked about once per click: No keeps the form open with DialogResult
        // None, and Yes closes it with OK.
        Assert.Equal(1, Click(form, "btnNext", DialogResult.No));
        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Equal(1, Click(form, "btnNext", DialogResult.Yes));
        Assert.Equal(DialogResult.OK, form.DialogResult);

        IIS.Curent.CreateAppAndPool(config);

        AppPoolInfo pool = IIS.Curent.GetAppPoolInfos().Single(p => p.Name == "DefaultAppPool");
        // The existing pool keeps its v2.0 and NETWORK_SERVICE settings rather than taking those
        // given to a new pool, and Contains allows for other apps already in it.
        Assert.Equal("v2.0", pool.DotNetVersion);
        Assert.Equal(AppPoolIdentityType.NETWORK_SERVICE, pool.IdentityType);
        Assert.Contains("/LM/W3SVC/1/ROOT/Shop", IIS.Curent.EnumAppsInPool("DefaultAppPool"));
        Assert.NotNull(ScriptMaps("1/ROOT/Shop"));
    }

    [Fact]
    public void InvalidInputIsFlaggedAndKeepsTheFormOpen()
    {
        IIS.Curent.CreateApp("1", "Taken", Folder, "DefaultAppPool");
        var form = Show(Config("Taken", "Taken Pool"));
        // The name clash is flagged as soon as the form is shown, before any click.
        Assert.Equal("Приложение \"Taken\" уже существует", Error(form, "txtVirtPath"));

        Control<TextBox>(form, "txtVirtPath").Text = " ";
        Control<TextBox>(form, "txtAppPath").Text = Path.Combine(Folder, "missing");
        Click(form, "btnNext", DialogResult.No);

        Assert.Equal(DialogResult.None, form.DialogResult);
        Assert.Equal("Введите имя приложения", Error(form, "txtVirtPath"));
        Assert.Equal("Путь \"" + Path.Combine(Folder, "missing") + "\" не существует.", Error(form, "txtAppPath"));
        // Rejected input creates nothing, not even the pool.
        Assert.False(IIS.Curent.AppPoolExists("Taken Pool"));
        Assert.Throws<DirectoryNotFoundException>(() => IisConfig.Open(Path.Combine(Folder, "missing")));
    }

    [Fact]
    public void SkipClosesWithYesAndLeavesTheConfig()
    {
        IisConfig config = Config("Shop", "Shop Pool");
        var form = Show(config);

        Control<CheckBox>(form, "chbSkipStep").Checked = true;
        Assert.False(Control<TextBox>(form, "txtVirtPath").Enabled);
        Click(form, "btnNext", DialogResult.No);

        // Skipping closes with Yes instead of OK and writes nothing into the config, so Website
        // stays null.
        Assert.Equal(DialogResult.Yes, form.DialogResult);
        Assert.Null(config.Website);
    }

    [Fact]
    public void CancelAsksToConfirm()
    {
        var form = Show(Config("Shop", "Shop Pool"));

        Assert.Equal(1, Click(form, "btnCancel", DialogResult.No));
        Assert.True(form.Visible);
        Assert.Equal(1, Click(form, "btnCancel", DialogResult.Yes));
        Assert.Equal(DialogResult.Cancel, form.DialogResult);
        Assert.False(form.Visible);
    }

    [Fact]
    public void SiteIdIsFoundByItsNameIgnoringCase()
    {
        IisConfig config = IisConfig.Open(Folder);

        Assert.Equal("1", config.GetSiteID("default web site"));
        Assert.Null(config.GetSiteID("Other Site"));
    }

    [Fact]
    public void ScriptMapArgumentsLoseQuotesAndTrailingBackslash()
    {
        IIS.Curent.CreateApp("1", "Quoted", Folder, "DefaultAppPool");

        // The arguments are expected to be cleaned, "\"1\"" to 1 and "Quo\"ted\\" to Quoted, so
        // the maps land at 1/ROOT/Quoted.
        IisConfig.Open(Folder).RegisterScriptMaps("\"1\"", "Quo\"ted\\");

        Assert.NotNull(ScriptMaps("1/ROOT/Quoted"));
    }

    [Fact]
    public void ServerCommandsAreTheAdsiCodes()
    {
        // ADSI's ServerCommand: 1 start, 2 stop, 3 pause, 4 continue.
        Assert.Equal(new[] { 1, 2, 3, 4 }, new[] { ServerCommand.StartSite, ServerCommand.StopSite, ServerCommand.PauseSite, ServerCommand.ContinueSite });
    }
}
