/*
 * Binds a directory entry to a folder under a site's ROOT node in the IIS metabase and exposes
 * that folder's application methods. Each wrapper passes its arguments to DirectoryEntry.Invoke
 * under the same method name and adds no checks of its own, so any failure comes back as whatever
 * Invoke throws.
 */
using System.DirectoryServices;

namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public class IIsWebDirectory :DirectoryEntry
	{
		public const string ClassName = "IIsWebDirectory";

		public IIsWebDirectory(string machineName, string siteID, string dirName)
			: base(string.Format("IIS://{0}/W3SVC/{1}/ROOT/{2}", machineName,siteID,dirName))
		{

		}
		/// <summary>
		/// Builds the same path, but binds with the given user name, password and authentication
		/// flags.
		/// </summary>
		public IIsWebDirectory(string machineName,string userName, string password,
			AuthenticationTypes authType, string siteID, string dirName)
			: base(string.Format("IIS://{0}/W3SVC/{1}/ROOT/{2}", machineName,siteID,dirName),userName,password,authType)
		{
		}
		public void AppCreate(bool inProc)
		{
			Invoke("AppCreate", new object[] { inProc });
		}
		/// <summary>
		/// appMode is passed through as a raw integer.
		/// </summary>
		public void AppCreate2(int appMode)
		{
			Invoke("AppCreate2", new object[] { appMode });
		}
		/// <summary>
		/// The pool name and the create flag are passed through unchanged, in that order after the
		/// mode.
		/// </summary>
		public void AppCreate3(int appMode, string appPoolName, bool createPool)
		{
			Invoke("AppCreate3", new object[] { appMode, appPoolName, createPool });
		}
		public void AppDelete()
		{
			Invoke("AppDelete", new object[] { });
		}
		public void AppDeleteRecursive()
		{
			Invoke("AppDeleteRecursive", new object[] { });
		}
		public void AppDisable()
		{
			Invoke("AppDisable", new object[] { });
		}
		public void AppDisableRecursive()
		{
			Invoke("AppDisableRecursive", new object[] { });
		}
		public void AppEnable()
		{
			Invoke("AppEnable", new object[] { });
		}
		public void AppEnableRecursive()
		{
			Invoke("AppEnableRecursive", new object[] { });
		}
		public int AppGetStatus()
		{
			// Unboxes the returned object, so a null result throws NullReferenceException and a
			// non-int result throws InvalidCastException.
			return (int)Invoke("AppGetStatus", new object[] { });
		}
		public int AppGetStatus2()
		{
			return (int)Invoke("AppGetStatus2", new object[] { });
		}
		public void AppUnLoad()
		{
			Invoke("AppUnLoad", new object[] { });
		}
		public void AppUnloadRecursive()
		{
			Invoke("AppUnloadRecursive", new object[] { });
		}
	}
}
