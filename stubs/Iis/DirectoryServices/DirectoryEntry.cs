// Stand-in for System.DirectoryServices.DirectoryEntry over IIS's ADSI provider ("IIS://machine/path"),
// which Mono's DirectoryEntry lacks (it binds LDAP only and has no Invoke). Entries are keys of the
// metabase file (Metabase.cs); Invoke runs the ADSI methods that the IIS setup calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        bool isNew;
        string schemaClassName;
        PropertyCollection properties;

        public DirectoryEntry(string path)
        {
            const string scheme = "IIS://";
            if (!path.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Only IIS:// paths are kept here: " + path);
            // The machine name is dropped: the metabase file is this machine's.
            int slash = path.IndexOf('/', scheme.Length);
            KeyPath = slash < 0 ? string.Empty : path.Substring(slash + 1).Trim('/');
        }

        /// <summary>
        /// The user name, password and authentication type are ignored here, while the real
        /// constructor binds with those credentials.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
            : this(path)
        {
        }

        // An entry made by Children.Add: it exists in the metabase once committed.
        internal DirectoryEntry(string keyPath, string schemaClassName)
        {
            KeyPath = keyPath;
            this.schemaClassName = schemaClassName;
            properties = new PropertyCollection();
            isNew = true;
        }

        internal string KeyPath { get; private set; }

        public string Name
        {
            get { return KeyPath.Substring(KeyPath.LastIndexOf('/') + 1); }
        }

        public string SchemaClassName
        {
            get { Bind(); return schemaClassName; }
        }

        public PropertyCollection Properties
        {
            get { Bind(); return properties; }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        void Bind()
        {
            if (properties != null) return;
            XElement key = Metabase.Get(Metabase.Load(), KeyPath);
            schemaClassName = (string)key.Attribute("Class");
            properties = new PropertyCollection();
            Metabase.Read(key, properties);
        }

        public void CommitChanges()
        {
            Bind();
            XDocument doc = Metabase.Load();
            XElement key;
            if (isNew)
            {
                if (Metabase.Find(doc, KeyPath) != null)
                    throw new COMException("The metabase path " + KeyPath + " already exists.", unchecked((int)0x800700B7));
                int slash = KeyPath.LastIndexOf('/');
                key = new XElement("Key", new XAttribute("Name", Name), new XAttribute("Class", schemaClassName));
                Metabase.Get(doc, slash < 0 ? string.Empty : KeyPath.Substring(0, slash)).Add(key);
            }
            else
                key = Metabase.Get(doc, KeyPath);
            foreach (PropertyValueCollection values in properties.Changed)
                Metabase.Write(key, values);
            Metabase.Save(doc);
            properties.Changed.ForEach(values => values.IsChanged = false);
            isNew = false;
        }

        public object InvokeGet(string propertyName)
        {
            var values = Properties[propertyName];
            return values.IsList ? values.Values.ToArray() : values.Value;
        }

        public object Invoke(string methodName, params object[] args)
        {
            // The real Invoke calls any method of the bound ADSI object by name. This stub knows
            // only the five names below and throws NotSupportedException for every other.
            switch (methodName)
            {
                case "AppCreate3":
                    return AppCreate((int)args[0], (string)args[1], (bool)args[2]);
                case "EnumAppsInPool":
                    return Metabase.Load().Descendants("Key").Select(key => new DirectoryEntry("IIS://localhost/" + PathOf(key)))
                        .Where(entry => string.Equals(entry.Properties["AppPoolId"].Value as string, Name, StringComparison.OrdinalIgnoreCase))
                        .Select(entry => entry.Properties["AppRoot"].Value).Where(root => root != null).ToArray();
                case "ListExtensionFiles":
                    return ExtensionRecords().Select(record => (object)record.Split(',')[1]).ToArray();
                case "DeleteExtensionFileRecord":
                    return SetExtensionRecords(ExtensionRecords().Where(record => !string.Equals(record.Split(',')[1], (string)args[0], StringComparison.OrdinalIgnoreCase)));
                case "AddExtensionFile":
                    // A record reads "allowed,file,deletable,group,description".
                    return SetExtensionRecords(ExtensionRecords().Concat(new[] { string.Format("{0},{1},{2},{3},{4}",
                        (bool)args[1] ? 1 : 0, args[0], (bool)args[3] ? 1 : 0, args[2], args[4]) }));
                default:
                    throw new NotSupportedException("ADSI method " + methodName + " is not kept by the metabase stand-in.");
            }
        }

        // Marks this directory as an application running in the pool; the pool is made only when
        // asked, else it must exist.
        object AppCreate(int appMode, string appPoolName, bool createPool)
        {
            using (var pools = new DirectoryEntry("IIS://localhost/W3SVC/AppPools"))
            {
                if (!pools.Children.Cast<DirectoryEntry>().Any(pool => pool.Name.Equals(appPoolName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!createPool)
                        throw new COMException("The application pool " + appPoolName + " does not exist.", unchecked((int)0x80070490));
                    pools.Children.Add(appPoolName, "IIsApplicationPool").CommitChanges();
                }
            }
            Properties["AppIsolated"].Value = appMode;
            Properties["AppPoolId"].Value = appPoolName;
            Properties["AppRoot"].Value = "/LM/" + KeyPath;
            if (!isNew) CommitChanges();
            return null;
        }

        IEnumerable<string> ExtensionRecords()
        {
            return ((object[])InvokeGet("WebSvcExtRestrictionList") ?? new object[0]).Cast<string>().ToList();
        }

        object SetExtensionRecords(IEnumerable<string> records)
        {
            Properties["WebSvcExtRestrictionList"].Value = records.Cast<object>().ToArray();
            CommitChanges();
            return null;
        }

        static string PathOf(XElement key)
        {
            return string.Join("/", key.AncestorsAndSelf("Key").Reverse().Select(k => (string)k.Attribute("Name")));
        }

        /// <summary>
        /// The body is empty in this stub, as no native object is held; the real Dispose releases
        /// the underlying ADSI object.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
