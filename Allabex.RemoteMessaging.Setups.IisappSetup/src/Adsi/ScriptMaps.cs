/*
 * Script map flag bits. The combined flag ORs 0x1 and 0x4 into 0x5, which sets both bits.
 */
namespace Allabex.RemoteMessaging.Setups.IisappSetup.Adsi
{
	public static class ScriptMaps
	{
		public const string ClassName = "ScriptMaps";
		public const int MD_SCRIPTMAPFLAG_SCRIPT = 0x00000001;
		public const int MD_SCRIPTMAPFLAG_CHECK_PATH_INFO = 0x00000004;
		public const int MD_SCRIPTMAPFLAG = (MD_SCRIPTMAPFLAG_SCRIPT | MD_SCRIPTMAPFLAG_CHECK_PATH_INFO); 
	}
}
