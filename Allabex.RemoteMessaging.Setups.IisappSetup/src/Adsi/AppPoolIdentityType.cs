namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	/// <summary>
	/// Numeric values for the pool identity type; DefaultValue points at NETWORK_SERVICE.
	/// </summary>
	public static class AppPoolIdentityType
	{
		public const string ClassName = "AppPoolIdentityType";
		/// <summary>
		/// Use the Local System account.(not supported on IIS 7.5)
		/// </summary>
		public const int LOCAL_SYSTEM = 0;

		/// <summary>
		/// Use the Local Service account (not supported on IIS 7.5.
		/// </summary>
		public const int LOCAL_SERVICE = 1;

		/// <summary>
		/// Use the Network Service account. NOTE: The worker process credentials are 
		/// shared with any other app pool that uses this account.(not supported on IIS 7.5
		/// </summary>
		public const int NETWORK_SERVICE = 2;

		/// <summary>
		/// Specify a custom Windows account. If you specify this, you must also set the 
		/// AppPoolIdentity property. NOTE: The worker process credentials are 
		/// shared with any other app pool that uses this account.
		/// </summary>
		public const int SPECIFIC_USER = 3;

		/// <summary>
		/// Network service if no value set.
		/// </summary>
		public const int DefaultValue = NETWORK_SERVICE;
	}
}
