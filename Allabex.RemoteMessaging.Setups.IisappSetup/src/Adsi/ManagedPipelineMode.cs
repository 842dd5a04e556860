/*
 * Pipeline mode codes: integrated is 0 and classic is 1.
 */
namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class ManagedPipelineMode
	{
		public const int Integrated = 0;
		public const int Classic = 1; 
	}
}
