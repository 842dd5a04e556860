/*
 * Uses the same ROOT-relative path as IIsWebDirectory and inherits all of its application methods.
 * Both constructors forward their arguments unchanged, and only the ClassName constant differs.
 */
using System.DirectoryServices;

namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public class IIsWebVirtualDir : IIsWebDirectory
	{
		public const string ClassName = "IIsWebVirtualDir";

		public IIsWebVirtualDir(string machineName, string siteID, string dirName) 
			: base(machineName,siteID,dirName)
		{

		}
		public IIsWebVirtualDir(string machineName, string userName, string password,
			AuthenticationTypes authType, string siteID, string dirName) 
			: base(machineName,userName,password,authType,siteID,dirName)
		{
		}
	}
}
