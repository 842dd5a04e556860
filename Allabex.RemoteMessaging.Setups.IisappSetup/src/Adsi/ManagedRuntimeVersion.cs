/*
 * Managed runtime version strings, written as v followed by major.minor.
 */
namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class ManagedRuntimeVersion
	{
		public const string v20 = "v2.0";
		public const string v40 = "v4.0"; 
	}
}
