/*
 * Integer server state codes from 1 to 7, in the order starting, started, stopping, stopped,
 * pausing, paused, continuing.
 */
namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class ServerState
	{
		public const string ClassName = "ServerState";

		public const int STARTING = 1;
		public const int STARTED = 2;
		public const int STOPPING = 3;
		public const int STOPPED = 4;
		public const int PAUSING = 5;
		public const int PAUSED = 6;
		public const int CONTINUING = 7; 
	}
}
