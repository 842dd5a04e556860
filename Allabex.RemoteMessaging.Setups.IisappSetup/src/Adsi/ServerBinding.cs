namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public class ServerBinding
	{
		public ServerBinding()
		{ }
		public ServerBinding(string schema, string ipAddress, int port, string hostName)
		{
			Schema = schema;
			IPAddress = ipAddress;
			Port = port;
			Hostname = hostName;
		}
		/// <summary>
		/// Schema such as "http", "https", or "smap". (Optional)
		/// </summary>
		public string Schema { get; set; }
		/// <summary>
		/// IpAddress such as 10.11.12.13. (Optional)
		/// </summary>
		public string IPAddress { get; set; }
		/// <summary>
		/// Port such as 80. (Required)
		/// </summary>
		public int Port { get; set; }
		/// <summary>
		/// Hostname value such as "www.microsoft.com". (Optional)
		/// </summary>
		public string Hostname { get; set; }
		public override string ToString()
		{
			return string.Format("{0}:{1}:{2}", IPAddress, Port, Hostname);
		}
	}
}
