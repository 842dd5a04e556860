/*
 * Scans one directory for immediate subdirectories whose names end in .Addin and maps each name,
 * without that extension, to its full path. The constructor only stores the path, so Addins stays
 * empty until ScanAddins runs.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Allabex.RMS.Install
{
    public class AddinsConfig
    {
        public AddinsConfig(string dirPath)
        {
            Addins = new Dictionary<string, string>();
            DirPath = dirPath;
        }

        public string DirPath { get; set; }

        public Dictionary<string, string> Addins { get; private set; }

        public int ScanAddins()
        {
            // A missing directory returns 0 and leaves earlier Addins entries in place, because
            // Clear runs only once the directory is found.
            if(Directory.Exists(DirPath))
            {
                string[] dirs = Directory.GetDirectories(DirPath, "*.Addin", SearchOption.TopDirectoryOnly);
                Addins.Clear();

                foreach (string addin_dir in dirs)
                {
                    string name = Path.GetFileNameWithoutExtension(addin_dir);
                    Addins.Add(name, addin_dir);
                }

                return dirs.Count();
            }

            return 0;
        }
    }
}
