/*
 * Calls the GAC install tool's Main in-process with the console captured and checks its messages.
 * It uses the sn, mcs and gacutil command-line tools to build a signed probe assembly and to look
 * it up in the global assembly cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class GacInstallTests
{
    /// <summary>
    /// Runs a tool in dir and returns its standard output. The output is read to the end before
    /// WaitForExit, so a full pipe can't stall the child.
    /// </summary>
    static string Run(string file, string arguments, string dir)
    {
        var info = new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = dir,
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        using (var process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    static string Main(params string[] args)
    {
        var output = new StringWriter();
        Console.SetOut(output);
        // A single newline on standard input lets one line read from the console return at once
        // instead of waiting.
        Console.SetIn(new StringReader("\n"));
        try { Allabex.RemoteMessaging.Tools.GacInstall.Program.Main(args); }
        finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
        return output.ToString();
    }

    [Fact]
    public void InstallsIntoTheGacAndRemovesAgain()
    {
        string dir = Path.Combine(Path.GetTempPath(), "gac-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "a.cs"), "public class GacProbe {}");
        // Only strong-named assemblies can go into the GAC, so a key is made and the probe is
        // compiled with it.
        Run("sn", "-q -k key.snk", dir);
        Run("mcs", "-t:library -keyfile:key.snk -out:GacInstallProbe.dll a.cs", dir);
        string dll = Path.Combine(dir, "GacInstallProbe.dll");

        Assert.Contains("Install completed.", Main("/I", dll));
        // gacutil -l lists the assembly by name with its version once it is installed.
        Assert.Contains("GacInstallProbe, Version", Run("gacutil", "-l GacInstallProbe", dir));

        Assert.Contains("Uninstall completed.", Main("/uninstall", dll));
        Assert.DoesNotContain("GacInstallProbe, Version", Run("gacutil", "-l GacInstallProbe", dir));
    }

    [Fact]
    public void MissingFileAndWrongArgumentCountGiveTheProgramsMessages()
    {
        Assert.Contains("Usage: GacInstall.exe", Main("/i"));
        Assert.Contains("not found", Main("/i", "/nonexistent/x.dll"));
    }
}
