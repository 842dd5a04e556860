// Stand-in for System.EnterpriseServices.Internal.Publish (GAC publishing), which Mono does not
// implement: it hands the work on to Mono's gacutil.
using System;
using System.Diagnostics;
using System.Reflection;

namespace System.EnterpriseServices.Internal
{
    public class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            Gacutil("-i \"" + AssemblyPath + "\"");
        }

        public void GacRemove(string AssemblyPath)
        {
            Gacutil("-u " + AssemblyName.GetAssemblyName(AssemblyPath).Name);
        }

        private static void Gacutil(string arguments)
        {
            var info = new ProcessStartInfo("gacutil", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("gacutil " + arguments + ": " + output.Trim());
            }
        }
    }
}
