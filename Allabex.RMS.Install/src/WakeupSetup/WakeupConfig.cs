/*
 * Loads the wakeup service's config file and turns each connectionStrings "add" entry whose
 * providerName is the service name into a Wakeup row in a bindable list. An instance comes only
 * from Open, which builds the file path next to the executable. The list is edited in place, for
 * example by a grid bound to it. Save then replaces every matching entry with one entry per row,
 * naming rows that have no name, and leaves entries of other providers and the rest of the
 * document as they were.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Allabex.RemoteMessaging.Setups.WakeupSetup
{
    /// <summary>
    /// A ping of the wakeup service: the URL it calls and its interval in seconds.
    /// </summary>
    public class Wakeup
    {
        [Browsable(false)]
        public string Name { get; set; }
        [DisplayName("Адрес (URL)")]
        public string Url { get; set; }
        [DisplayName("Интервал, сек")]
        public int PingInterval { get; set; }
    }

    /// <summary>
    /// The pings in the wakeup service's config file (wakeup.exe.config): connection strings whose
    /// providerName is the service name, "URL=...;PingInterval=..." as the service reads them.
    /// </summary>
    public class WakeupConfig
    {
        /// <summary>
        /// Both reading and Save pick the ping entries by this providerName, so entries with any
        /// other provider are never touched.
        /// </summary>
        private static readonly string PROVIDER_NAME = global::WakeupSetup.msi.Settings.SERVICE_NAME;

        private XDocument document;

        private WakeupConfig(string configFile)
        {
            ConfigFile = configFile;
            document = XDocument.Load(configFile);
            Wakeups = new BindingList<Wakeup>();
            foreach (XElement add in Entries())
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = (string)add.Attribute("connectionString") };
                object url, interval;
                builder.TryGetValue("URL", out url);
                builder.TryGetValue("PingInterval", out interval);
                int seconds;
                // A missing or non-numeric interval leaves seconds at 0.
                int.TryParse(interval as string, out seconds);
                Wakeups.Add(new Wakeup { Name = (string)add.Attribute("name"), Url = url as string, PingInterval = seconds });
            }
        }

        public string ConfigFile { get; private set; }

        public BindingList<Wakeup> Wakeups { get; private set; }

        /// <summary>
        /// Opens the config file of the wakeup service's executable.
        /// </summary>
        public static WakeupConfig Open(string wakeupExePath)
        {
            string configFile = wakeupExePath + ".config";
            if (!File.Exists(configFile)) throw new FileNotFoundException(string.Format("Файл конфигурации \"{0}\" не найден.", configFile));
            return new WakeupConfig(configFile);
        }

        public bool WakeupExists(Uri uri)
        {
            // Rows whose Url is not an absolute URI never match, and URLs are compared as Uri
            // objects rather than as text.
            return Wakeups.Any(w => Uri.TryCreate(w.Url, UriKind.Absolute, out Uri url) && url == uri);
        }

        public void AddWakeup(string url, int seconds)
        {
            Wakeups.Add(new Wakeup { Url = url, PingInterval = seconds });
        }

        /// <summary>
        /// Writes the pings back in place of the file's earlier ones; the rest of the file stays.
        /// </summary>
        public void Save()
        {
            XElement section = document.Root.Element("connectionStrings");
            if (section == null)
                document.Root.Add(section = new XElement("connectionStrings"));
            // The old ping entries go first, so each row is written exactly once and rows deleted
            // from the list vanish from the file.
            Entries().Remove();
            foreach (Wakeup wakeup in Wakeups)
            {
                // For example, if Wakeup1 is taken by a remaining entry and Wakeup2 by another
                // row, the new row gets Wakeup3.
                if (string.IsNullOrEmpty(wakeup.Name))
                    wakeup.Name = Enumerable.Range(1, int.MaxValue).Select(i => "Wakeup" + i)
                        .First(name => !section.Elements("add").Any(e => (string)e.Attribute("name") == name) && !Wakeups.Any(w => w.Name == name));
                // Uses the same URL and PingInterval keys that the constructor reads back.
                var builder = new DbConnectionStringBuilder { { "URL", wakeup.Url }, { "PingInterval", wakeup.PingInterval } };
                section.Add(new XElement("add", new XAttribute("name", wakeup.Name), new XAttribute("providerName", PROVIDER_NAME),
                    new XAttribute("connectionString", builder.ConnectionString)));
            }
            document.Save(ConfigFile);
        }

        private System.Collections.Generic.IEnumerable<XElement> Entries()
        {
            // The list is built at once, so callers can remove these elements while holding it.
            return document.Root.Elements("connectionStrings").Elements("add").Where(add => (string)add.Attribute("providerName") == PROVIDER_NAME).ToList();
        }
    }
}
