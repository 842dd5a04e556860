// Stand-in for ASP.NET 4's aspnet_regiis.exe: "-s <siteID>/ROOT/<app>" records the ASP.NET script
// maps of that application in the metabase stand-in (IIS_METABASE) instead of IIS.
using System;
using System.DirectoryServices;
using System.Linq;

static class Program
{
    static readonly string[] Extensions = { ".aspx", ".ashx", ".asmx", ".ascx", ".axd", ".asax", ".config", ".compile",
        ".cs", ".csproj", ".cshtm", ".cshtml", ".vb", ".vbproj", ".webinfo" };

    static int Main(string[] args)
    {
        if (args.Length != 2 || args[0] != "-s")
        {
            Console.Error.WriteLine("Usage: aspnet_regiis -s <siteID>/ROOT/<path>");
            return 1;
        }
        try
        {
            using (var app = new DirectoryEntry("IIS://localhost/W3SVC/" + args[1]))
            {
                // A map reads "extension,ISAPI file,flags (script, check path),verbs".
                app.Properties["ScriptMaps"].Value = Extensions
                    .Select(ext => (object)string.Format("{0},{1},5,GET,HEAD,POST,DEBUG", ext, Metabase.AspnetIsapi)).ToArray();
                app.CommitChanges();
            }
            Console.WriteLine("Script maps of W3SVC/" + args[1] + " registered.");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
