/*
 * Tests the database setup classes against a live PostgreSQL server. xUnit builds a new instance
 * per test, so each test gets its own randomly named database and temp folder, and Dispose removes
 * both. Scripts are written as files into that folder, and results are read back with one-off
 * scalar queries. The wizard is driven by a timer that closes each step with OK while ShowDialog
 * runs, and the private GO splitter is reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Allabex.RemoteMessaging.Setup;
using Allabex.RemoteMessaging.Setups.DatabaseSetup;
using Npgsql;
using Xunit;

// Runs against the PostgreSQL server named by PGHOST, PGUSER and PGPASSWORD (.ci/run starts it).
public class DatabaseTests : IDisposable
{
    /// <summary>
    /// Guid "N" format is lowercase hex without dashes, so a name such as dbsetup_test_3f2a9c1b
    /// reads the same quoted, as in Dispose, or unquoted.
    /// </summary>
    readonly string database = "dbsetup_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public DatabaseTests()
    {
        Directory.CreateDirectory(dir);
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
        // Connects to the postgres database because PostgreSQL will not drop the database a
        // session is using; IF EXISTS covers tests that never created one.
        using (var cn = new NpgsqlConnection(Config().ToConnectionString(false) + ";Database=postgres"))
        {
            cn.Open();
            // Pooled connections left by Scalar and the manager would keep the test database in
            // use and make the DROP fail, so the pools are emptied first.
            NpgsqlConnection.ClearAllPools();
            new NpgsqlCommand("DROP DATABASE IF EXISTS \"" + database + "\"", cn).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds a new object on each call, so a test can change the password or mode without
    /// affecting later calls.
    /// </summary>
    DatabaseConfig Config()
    {
        return new DatabaseConfig
        {
            Name = "SysDatabase",
            Provider = "POSTGRESQL",
            Server = Environment.GetEnvironmentVariable("PGHOST") ?? "localhost",
            Login = Environment.GetEnvironmentVariable("PGUSER") ?? "rms",
            Password = Environment.GetEnvironmentVariable("PGPASSWORD") ?? "rms",
            Database = database
        };
    }

    /// <summary>
    /// Name holds the full temp path, yet the completion events checked below report only the file
    /// name, e.g. 1_tables.sql.
    /// </summary>
    SqlScript ScriptFile(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return new SqlScript { Name = path, IsFile = true };
    }

    /// <summary>
    /// Opens a fresh connection per query; Npgsql returns count(*) boxed as long and EXISTS as
    /// bool, hence the asserts against 2L and true or false.
    /// </summary>
    object Scalar(string sql)
    {
        using (var cn = new NpgsqlConnection(Config().ToConnectionString(true)))
        {
            cn.Open();
            return new NpgsqlCommand(sql, cn).ExecuteScalar();
        }
    }

    [Fact]
    public void ServerConnectionIsCheckedAndMissingDatabaseIsCreated()
    {
        DatabaseConfig config = Config();
        using (var manager = new DatabaseManager(config))
        {
            Assert.True(manager.TestServerConnection(out Exception error));
            Assert.Null(error);
            Assert.False(manager.DatabaseExists());
            manager.CreateDatabase();
            Assert.True(manager.DatabaseExists());
            Assert.True(manager.TestDatabaseConnection(out error));
        }

        // The wrong password already fails the server check, and the assert relies on the server's
        // error text containing "password".
        config.Password = "wrong";
        using (var manager = new DatabaseManager(config))
        {
            Assert.False(manager.TestServerConnection(out Exception error));
            Assert.Contains("password", error.Message);
        }
    }

    [Fact]
    public void ExecuteScriptsCommitsAllOrRollsBackAll()
    {
        DatabaseConfig config = Config();
        using (var manager = new DatabaseManager(config))
        {
            manager.CreateDatabase();
            var completed = new List<ScriptExecuteEventArgs>();
            manager.ScriptExecuteCompleted += (s, e) => completed.Add(e);

            manager.ExecuteScripts(new List<SqlScript>
            {
                ScriptFile("1_tables.sql", "CREATE TABLE customer (id int PRIMARY KEY, name text);"),
                ScriptFile("2_rows.sql", "INSERT INTO customer VALUES (1, 'a'), (2, 'b');")
            });
            Assert.Equal(2L, Scalar("SELECT count(*) FROM customer"));
            Assert.Equal(new[] { "1_tables.sql", "2_rows.sql" }, completed.Select(e => e.FileName));
            Assert.All(completed, e => Assert.Null(e.Error));

            completed.Clear();
            // The second list mixes an inline script (Text, not a file), a failing file and one
            // after it: the run stops at the failure and throws an exception of unspecified type,
            // and no event is raised for 4_never.sql.
            Assert.ThrowsAny<Exception>(() => manager.ExecuteScripts(new List<SqlScript>
            {
                new SqlScript { Name = "audit", Text = "CREATE TABLE audit (id int); INSERT INTO customer VALUES (3, 'c');" },
                ScriptFile("3_broken.sql", "INSERT INTO no_such_table VALUES (1);"),
                ScriptFile("4_never.sql", "CREATE TABLE never (id int);")
            }));
            Assert.Equal(new[] { "audit", "3_broken.sql" }, completed.Select(e => e.FileName));
            Assert.NotNull(completed[1].Error);
            // The audit table is missing and customer still has 2 rows, so the successful first
            // script was undone along with the failing one: the list is committed or rolled back
            // as a whole.
            Assert.Equal(false, Scalar("SELECT EXISTS (SELECT FROM pg_tables WHERE tablename = 'audit')"));
            Assert.Equal(2L, Scalar("SELECT count(*) FROM customer"));
        }
    }

    [Fact]
    public void MssqlScriptIsSplitIntoBatchesOnGoLines()
    {
        var manager = new DatabaseManager(new DatabaseConfig { Provider = "MSSQL" });
        MethodInfo split = typeof(DatabaseManager).GetMethod("SplitScriptText", BindingFlags.Instance | BindingFlags.NonPublic);
        // The leading GO yields an empty batch that is dropped. "Go" and "  go  " split regardless
        // of case and spaces, and the empty batch between them is dropped. The 'go' inside SELECT
        // is kept because it is not alone on its line, and the final GO closes the second batch.
        string script = "GO\r\nCREATE TABLE t (category int)\r\nGo\r\n  go  \r\n\r\nINSERT t VALUES (1)\r\nSELECT 'go'\r\nGO";

        var batches = (List<string>)split.Invoke(manager, new object[] { script });

        Assert.Equal(new[] { "CREATE TABLE t (category int)", "INSERT t VALUES (1)\r\nSELECT 'go'" }, batches);
        // Reflection wraps the method's own exception, so the InvalidOperationException for null
        // input is found as the inner exception.
        var error = Assert.Throws<TargetInvocationException>(() => split.Invoke(manager, new object[] { null }));
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }

    [Fact]
    public void ConfigIsSavedIntoConfigFileAndOpenedBack()
    {
        string file = Path.Combine(dir, "Rms.config");
        File.WriteAllText(file, "<?xml version=\"1.0\"?>\r\n<configuration>\r\n  <appSettings>\r\n    <add key=\"Administrator\" value=\"admin\" />\r\n  </appSettings>\r\n  <connectionStrings>\r\n    <add name=\"Other\" providerName=\"RMS Wakeup\" connectionString=\"URL=x\" />\r\n  </connectionStrings>\r\n</configuration>\r\n");
        // The semicolon in the password shows that the value survives the connection-string format
        // in the round trip below.
        var mssql = new DatabaseConfig { Name = "Mssql", Provider = "MSSQL", Server = @".\SQLEXPRESS", Database = "RMS", Login = "rms", Password = "p;1" };
        mssql.Save(file);
        DatabaseConfig config = Config();
        config.Save(file);
        config.Database = "other";
        // A second save under the same name replaces the entry. The file ends with one SysDatabase
        // entry holding "other", placed after Other and Mssql.
        config.Save(file);

        DatabaseConfig opened = DatabaseConfig.Open(file, "SysDatabase");
        Assert.Equal(new[] { "POSTGRESQL", config.Server, "other", config.Login, config.Password },
            new[] { opened.Provider, opened.Server, opened.Database, opened.Login, opened.Password });
        opened = DatabaseConfig.Open(file, "Mssql");
        Assert.Equal(new[] { "MSSQL", @".\SQLEXPRESS", "RMS", "rms", "p;1" },
            new[] { opened.Provider, opened.Server, opened.Database, opened.Login, opened.Password });

        XDocument doc = XDocument.Load(file);
        Assert.Equal(new[] { "Other", "Mssql", "SysDatabase" }, doc.Descendants("connectionStrings").Elements("add").Select(a => (string)a.Attribute("name")));
        Assert.Equal("admin", (string)doc.Descendants("appSettings").Elements("add").Single().Attribute("value"));
        Assert.Throws<InvalidOperationException>(() => DatabaseConfig.Open(file, "Missing"));
    }

    /// <summary>
    /// Runs the wizard, closing each step with OK as it appears; returns the steps shown.
    /// </summary>
    List<string> WizardSteps(DatabaseConfig config)
    {
        // A type name is added only when it differs from the last one, so a step seen on several
        // ticks before it closes counts once.
        var shown = new List<string>();
        // This is the Windows Forms timer, whose ticks run on the UI thread inside ShowDialog's
        // modal loop, so the handler may touch forms.
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) =>
        {
            FormBase form = Application.OpenForms.OfType<FormBase>().LastOrDefault(f => f.Visible);
            if (form == null)
                return;
            if (shown.LastOrDefault() != form.GetType().Name)
                shown.Add(form.GetType().Name);
            form.CloseForm(DialogResult.OK, false);
        };
        DialogResult result;
        timer.Start();
        using (var wizard = new DatabaseWizard(new ViewConfig(), config, new InstallConfig { InstallDir = dir }))
            result = wizard.ShowDialog();
        timer.Stop();
        Assert.Equal(DialogResult.OK, result);
        return shown;
    }

    [Fact]
    public void WizardStepsFollowTheMode()
    {
        // The same config object is reused across all three runs, so the script added below is
        // still listed when the wizard runs again.
        DatabaseConfig config = Config();
        config.Mode = DatabaseSetupMode.ModifyConnectionString;
        Assert.Equal(new[] { "Step1Form" }, WizardSteps(config));

        config.Mode = DatabaseSetupMode.CreateDatabase;
        Assert.Equal(new[] { "Step1Form", "Step2Form", "Step3Form" }, WizardSteps(config));

        // With a script listed, Step2Form is skipped and the script is run, as the query for the
        // customer table confirms.
        config.SqlScripts.Add(ScriptFile("1_tables.sql", "CREATE TABLE customer (id int);"));
        Assert.Equal(new[] { "Step1Form", "Step3Form" }, WizardSteps(config));
        Assert.Equal(true, Scalar("SELECT EXISTS (SELECT FROM pg_tables WHERE tablename = 'customer')"));
    }
}
