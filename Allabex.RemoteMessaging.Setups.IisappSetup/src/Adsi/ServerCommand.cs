namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class ServerCommand
	{
		public const string ClassName = "ServerCommand";
		/// <summary>
		/// Values are ADSI's ServerCommand codes: 1, 2, 3 and 4.
		/// </summary>
		public const int StartSite = 1;
		public const int StopSite = 2;
		public const int PauseSite = 3;
		public const int ContinueSite = 4; 
	}
}
