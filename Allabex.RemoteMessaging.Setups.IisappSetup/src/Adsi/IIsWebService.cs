/*
 * Binds a directory entry to a machine's W3SVC service node and wraps its service-level methods
 * and one property. Calls go through DirectoryEntry.Invoke or InvokeGet by name. Array results
 * come back as object arrays and are cast item by item to strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;

namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public class IIsWebService : DirectoryEntry
	{
		public const string ClassName = "IIsWebService";

		public IIsWebService(string machineName)
			: base(string.Format("IIS://{0}/W3SVC", machineName))
		{

		}
		public IIsWebService(string machineName,string userName, string password, AuthenticationTypes authType)
			: base(string.Format("IIS://{0}/W3SVC",machineName),userName,password,authType)
		{
		
		}
		public int GetCurrentMode()
		{
			return (int)Invoke("GetCurrentMode", new object[] { });
		}
		public string[] WebSvcExtRestrictionList()
		{
			// Reads a property rather than calling a method. If the value is null, Cast throws
			// ArgumentNullException, and an item that is not a string throws when ToArray
			// enumerates it.
			var objs = (object[])InvokeGet("WebSvcExtRestrictionList");
			return objs.Cast<string>().ToArray();
		}
		public string CreateNewSite(string siteName, ServerBinding[] serverBindings, string dirPath, object siteID)
		{
			var list = new List<object>();
			foreach (var binding in serverBindings)
			{
				list.Add(binding.ToString());
			}
			// siteID is passed as given. The method's return value is turned into text, so a null
			// return throws.
			return Invoke("CreateNewSite", new object[] { siteName, list.ToArray(), dirPath, siteID })
				.ToString();

		}
		public string[] ListExtensionFiles()
		{
			var obj = (object[])Invoke("ListExtensionFiles", new object[] { });
			return obj.Cast<string>().ToArray();
		}
		public void EnableExtensionFile(string extPath)
		{
			Invoke("EnableExtensionFile", new object[] { extPath });
		}
		public void DisableExtensionFile(string extPath)
		{
			Invoke("DisableExtensionFile", new object[] { extPath });
		}
		public void DeleteExtensionFileRecord(string extPath)
		{
			Invoke("DeleteExtensionFileRecord", new object[] { extPath });
		}
		public void AddExtensionFile(string extPath, bool access, string groupID,
			bool canDelete, string description)
		{
			Invoke("AddExtensionFile", new object[] { extPath, access, groupID,canDelete,description });
		}
		public void EnableWebServiceExtension(string extGroupID)
		{
			Invoke("EnableWebServiceExtension", new object[] { extGroupID });
		}
	}
}
