/*
 * Integer application status codes: stopped is 0, running 1, not defined 2.
 */
namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class AppStatus
	{
		public const int APPSTATUS_NOTDEFINED = 2;
		public const int APPSTATUS_RUNNING = 1;
		public const int APPSTATUS_STOPPED  = 0; 
}
}
