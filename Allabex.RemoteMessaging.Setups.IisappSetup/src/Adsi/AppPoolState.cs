/*
 * Integer codes for an application pool's run state, counting from 1 in the order starting,
 * started, stopping, stopped.
 */
namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class AppPoolState
	{
		public const string ClassName = "AppPoolState";
		public const int MD_APPPOOL_STATE_STARTING = 1;
		public const int MD_APPPOOL_STATE_STARTED = 2;
		public const int MD_APPPOOL_STATE_STOPPING = 3;
		public const int MD_APPPOOL_STATE_STOPPED = 4; 
	}
}
