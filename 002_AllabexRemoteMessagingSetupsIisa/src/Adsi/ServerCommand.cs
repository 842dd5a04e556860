namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class ServerCommand
	{
		public const string ClassName = "ServerCommand";
		/// <summary>
		/// Values are distinct powers of two: 1, 2, 4 and 8.
		/// </summary>
		public const int StartSite = 1;
		public const int StopSite = 2;
		public const int PauseSite = 4;
		public const int ContinueSite = 8; 
	}
}
