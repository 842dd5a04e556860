// Stand-in for the collections of System.DirectoryServices over IIS's ADSI provider: the child keys
// of a metabase key, and its properties with their values (see DirectoryEntry.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// The real System.DirectoryServices enum has further members, such as Encryption,
    /// SecureSocketsLayer, ReadonlyServer and FastBind. This stub keeps only None and Secure, so
    /// code naming any other member will not compile against it.
    /// </summary>
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1
    }

    public class DirectoryEntries : IEnumerable
    {
        readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public IEnumerator GetEnumerator()
        {
            return Metabase.Get(Metabase.Load(), parent.KeyPath).Elements("Key")
                .Select(key => new DirectoryEntry("IIS://localhost/" + parent.KeyPath + "/" + (string)key.Attribute("Name")))
                .ToList().GetEnumerator();
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return new DirectoryEntry(parent.KeyPath + "/" + name, schemaClassName);
        }

        public void Remove(DirectoryEntry entry)
        {
            var doc = Metabase.Load();
            Metabase.Get(doc, entry.KeyPath).Remove();
            Metabase.Save(doc);
        }
    }

    public class PropertyCollection : IEnumerable
    {
        readonly List<PropertyValueCollection> all = new List<PropertyValueCollection>();

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                var values = all.FirstOrDefault(p => p.PropertyName.Equals(propertyName, StringComparison.OrdinalIgnoreCase));
                if (values == null) all.Add(values = new PropertyValueCollection(propertyName));
                return values;
            }
        }

        internal List<PropertyValueCollection> Changed
        {
            get { return all.Where(p => p.IsChanged).ToList(); }
        }

        public IEnumerator GetEnumerator()
        {
            return all.Where(p => p.Values.Count > 0).ToList().GetEnumerator();
        }
    }

    public class PropertyValueCollection
    {
        internal readonly List<object> Values = new List<object>();

        internal PropertyValueCollection(string propertyName)
        {
            PropertyName = propertyName;
        }

        public string PropertyName { get; private set; }

        internal bool IsList { get; set; }

        internal bool IsChanged { get; set; }

        // One value reads as itself, several as an array; an array written is a list property.
        public object Value
        {
            get { return Values.Count == 0 ? null : Values.Count == 1 ? Values[0] : Values.ToArray(); }
            set
            {
                Values.Clear();
                IsList = value is object[];
                if (IsList) Values.AddRange((object[])value);
                else if (value != null) Values.Add(value);
                IsChanged = true;
            }
        }
    }
}
