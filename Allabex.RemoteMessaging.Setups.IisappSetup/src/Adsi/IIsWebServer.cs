using System.DirectoryServices;

namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public class IIsWebServer : DirectoryEntry
	{
		public const string ClassName = "IIsWebServer";

		public IIsWebServer(string machineName, string siteID)
			: base(string.Format("IIS://{0}/W3SVC/{1}", machineName,siteID))
		{

		}

		/// <summary>
		/// Here siteID is an int, while the other constructor takes a string; both format the same
		/// path.
		/// </summary>
		public IIsWebServer(string machineName, string userName, string password,
			AuthenticationTypes authType, int siteID)
			: base(string.Format("IIS://{0}/W3SVC/{1}", machineName, siteID),userName,password,authType)
		{
		}
	}
}
