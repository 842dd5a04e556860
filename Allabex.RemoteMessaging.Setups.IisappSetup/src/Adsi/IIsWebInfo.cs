/*
 * Holds only the class name and does not derive from DirectoryEntry.
 */
using System.DirectoryServices;

namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public class IIsWebInfo
	{
		public const string ClassName = "IIsWebInfo";
		public IIsWebInfo()
			: base()
		{

		}
	}
}
