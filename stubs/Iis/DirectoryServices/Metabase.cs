// Stand-in for the IIS metabase behind the ADSI provider "IIS://": keys, their schema classes and
// properties are kept in a plain XML file, IIS_METABASE or ~/.local/share/IIS/metabase.xml. On
// first use it holds the site "Default Web Site" (ID 1) with its ROOT and the pool DefaultAppPool.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.DirectoryServices
{
    internal static class Metabase
    {
        // ASP.NET 4's ISAPI extension, where the Windows folder points under this runtime.
        internal static readonly string AspnetIsapi = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), @"Microsoft.NET\Framework64\v4.0.30319\aspnet_isapi.dll");

        static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("IIS_METABASE") ?? Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IIS", "metabase.xml");
            }
        }

        internal static XDocument Load()
        {
            if (!File.Exists(FilePath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                Save(XDocument.Parse(string.Format(Default, AspnetIsapi)));
            }
            return XDocument.Load(FilePath);
        }

        // Written beside and swapped in, so another process never reads half a file.
        internal static void Save(XDocument doc)
        {
            string temp = FilePath + "." + Guid.NewGuid().ToString("N");
            doc.Save(temp);
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
        }

        // The key at a path such as "W3SVC/1/ROOT", or null; names ignore case as IIS's do.
        internal static XElement Find(XDocument doc, string keyPath)
        {
            XElement key = doc.Root;
            foreach (string name in keyPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                key = key.Elements("Key").FirstOrDefault(k => string.Equals((string)k.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
                if (key == null) return null;
            }
            return key;
        }

        internal static XElement Get(XDocument doc, string keyPath)
        {
            XElement key = Find(doc, keyPath);
            if (key == null)
                throw new COMException("The metabase path " + keyPath + " is not found.", unchecked((int)0x80070003));
            return key;
        }

        internal static void Read(XElement key, PropertyCollection properties)
        {
            foreach (XElement property in key.Elements("Property"))
            {
                var values = properties[(string)property.Attribute("Name")];
                values.IsList = (bool?)property.Attribute("List") ?? false;
                foreach (XElement value in property.Elements("Value"))
                    values.Values.Add(Convert.ChangeType(value.Value, Type.GetType("System." + (string)value.Attribute("Type")), CultureInfo.InvariantCulture));
            }
        }

        internal static void Write(XElement key, PropertyValueCollection values)
        {
            key.Elements("Property").Where(p => string.Equals((string)p.Attribute("Name"), values.PropertyName, StringComparison.OrdinalIgnoreCase)).Remove();
            if (values.Values.Count == 0) return;
            var property = new XElement("Property", new XAttribute("Name", values.PropertyName));
            if (values.IsList) property.Add(new XAttribute("List", true));
            foreach (object value in values.Values)
                property.Add(new XElement("Value", new XAttribute("Type", value.GetType().Name), Convert.ToString(value, CultureInfo.InvariantCulture)));
            key.Add(property);
        }

        const string Default = @"<Metabase>
  <Key Name='W3SVC' Class='IIsWebService'>
    <Property Name='WebSvcExtRestrictionList' List='true'><Value Type='String'>0,{0},1,ASP.NET v4.0.30319,ASP.NET v4.0.30319</Value></Property>
    <Key Name='1' Class='IIsWebServer'>
      <Property Name='ServerComment'><Value Type='String'>Default Web Site</Value></Property>
      <Property Name='ServerBindings' List='true'><Value Type='String'>:80:</Value></Property>
      <Key Name='ROOT' Class='IIsWebVirtualDir'>
        <Property Name='Path'><Value Type='String'>%SystemDrive%\inetpub\wwwroot</Value></Property>
        <Property Name='AppRoot'><Value Type='String'>/LM/W3SVC/1/ROOT</Value></Property>
        <Property Name='AppPoolId'><Value Type='String'>DefaultAppPool</Value></Property>
      </Key>
    </Key>
    <Key Name='AppPools' Class='IIsApplicationPools'>
      <Key Name='DefaultAppPool' Class='IIsApplicationPool'>
        <Property Name='AppPoolAutoStart'><Value Type='Boolean'>True</Value></Property>
        <Property Name='ManagedRuntimeVersion'><Value Type='String'>v2.0</Value></Property>
        <Property Name='AppPoolState'><Value Type='Int32'>2</Value></Property>
        <Property Name='AppPoolIdentityType'><Value Type='Int32'>2</Value></Property>
        <Property Name='ManagedPipelineMode'><Value Type='Int32'>0</Value></Property>
      </Key>
    </Key>
  </Key>
</Metabase>";
    }
}
