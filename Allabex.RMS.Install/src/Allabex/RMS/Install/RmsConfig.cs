using System.Linq;
using System.Xml.Linq;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// The bus's config file (Rms.config).
    /// </summary>
    public static class RmsConfig
    {
        /// <summary>
        /// Carries the earlier instance's settings into the new config file: each appSettings entry
        /// and connection string of the previous file replaces the one of the same key or name in
        /// the new file, or is added there; entries only the new file has stay.
        /// </summary>
        public static void Merge(string previousConfigFile, string newConfigFile)
        {
            XDocument previous = XDocument.Load(previousConfigFile);
            XDocument merged = XDocument.Load(newConfigFile, LoadOptions.PreserveWhitespace);
            MergeSection(previous, merged, "appSettings", "key");
            MergeSection(previous, merged, "connectionStrings", "name");
            merged.Save(newConfigFile);
        }

        private static void MergeSection(XDocument previous, XDocument merged, string sectionName, string keyName)
        {
            foreach (XElement add in previous.Root.Elements(sectionName).Elements("add"))
            {
                XElement section = merged.Root.Element(sectionName);
                if (section == null)
                    merged.Root.Add(section = new XElement(sectionName));
                XElement existing = section.Elements("add").FirstOrDefault(e => (string)e.Attribute(keyName) == (string)add.Attribute(keyName));
                if (existing != null)
                    existing.ReplaceWith(new XElement(add));
                else
                    section.Add(new XElement(add));
            }
        }
    }
}
