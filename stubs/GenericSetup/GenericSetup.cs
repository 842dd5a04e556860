// Stand-in for WixSharp's WixSharp.UI.GenericSetup over Windows Installer, which these machines
// lack. A package is a zip archive: StartInstall extracts it into the INSTALLDIR property and
// records the files it wrote; StartUninstall removes those files and the record;
// IsCurrentlyInstalled reads the record. Records are kept per package file under the user's
// local application data folder ("GenericSetup").
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace WixSharp.UI
{
    public class GenericSetup
    {
        public GenericSetup(string msiFile, bool enableLoging)
        {
            MsiFile = Path.GetFullPath(msiFile);
        }

        public string MsiFile { get; private set; }

        public bool IsCurrentlyInstalled
        {
            get { return File.Exists(RecordFile); }
        }

        /// <summary>
        /// msiParams: properties as for msiexec, e.g. INSTALLDIR="C:\Program Files\App".
        /// </summary>
        public void StartInstall(string msiParams)
        {
            var match = Regex.Match(msiParams ?? "", "INSTALLDIR=(\"[^\"]*\"|\\S+)");
            if (!match.Success) throw new ArgumentException("INSTALLDIR is not set.", "msiParams");
            string installDir = Path.GetFullPath(match.Groups[1].Value.Trim('"'));
            if (IsCurrentlyInstalled) StartUninstall();

            using (var archive = ZipFile.OpenRead(MsiFile))
            {
                var written = new System.Collections.Generic.List<string>();
                foreach (var entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    string target = Path.Combine(installDir, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (name.EndsWith("/")) { written.Add(target); continue; }
                    entry.ExtractToFile(target, true);
                    written.Add(target);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(RecordFile));
                File.WriteAllLines(RecordFile, written);
            }
        }

        public void StartUninstall()
        {
            if (!IsCurrentlyInstalled) return;
            var written = File.ReadAllLines(RecordFile);
            foreach (var file in written.Where(f => !f.EndsWith("/")))
                if (File.Exists(file)) File.Delete(file);
            // Folders that the package made and that are empty now go too, deepest first.
            foreach (var dir in written.Select(f => Path.GetDirectoryName(f.TrimEnd('/'))).Concat(written.Where(f => f.EndsWith("/")).Select(f => f.TrimEnd('/')))
                         .Distinct().OrderByDescending(d => d.Length))
                if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
            File.Delete(RecordFile);
        }

        private string RecordFile
        {
            get
            {
                string name = Regex.Replace(MsiFile, "[^A-Za-z0-9.]+", "_").Trim('_');
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GenericSetup", name + ".files");
            }
        }
    }
}
