using System;
using System.Collections.Generic;
using System.IO;

namespace GacSetup.msi
{
    /// <summary>
    /// Static build settings for the shared assemblies package. ReferenceAssemblies holds paths
    /// relative to the source tree, and each entry should name an existing assembly. The upgrade
    /// GUID must stay unique among the packages and stay the same across releases of this package,
    /// or installs would stop upgrading in place.
    /// </summary>
    public class Settings
    {
        // ============================   Constant params   ============================ // 

        /// <summary>
        /// Base installer location.
        /// </summary>
        public static string BASE_PATH = Path.GetFullPath(@"..\..\").TrimEnd('\\');

        /// <summary>
        /// Wix installer files location.
        /// </summary>
        public static string WIXSETUP_PATH = Path.GetFullPath(@"..\..\..\").TrimEnd('\\');

        /// <summary>
        /// Source location like SVN working directory.
        /// </summary>
        public static string SRC_PATH = Path.GetFullPath(Path.Combine(@"..\..\..\..\", "Allabex.RMS"));
                
        /// <summary>
        /// Project version.
        /// </summary>
        public static Version PROJECT_VERSION = new Version("3.9.9391");

        /// <summary>
        /// Name of the current copmilled msi package.
        /// </summary>
        public static string PROJECT_NAME = string.Format("{0} - {1}", "Кейсистемс Интеграционная шина (GAC Assemblies)", PROJECT_VERSION);

        /// <summary>
        /// WiX Upgrade GUID.
        /// </summary>
        public static Guid PROJECT_GUID = new Guid("{097518FE-FAF3-4AD6-A7D0-4D7B1FC9E2D2}");

        /// <summary>
        /// Program files setup location.
        /// </summary>
        public static string PROGFILES_DIR = @"%ProgramFiles64Folder%";

        /// <summary>
        /// Destination folder in programme files directory.
        /// </summary>
        public static string PROJECT_DEST_FOLDER = Path.Combine("Remote Messaging Service", PROJECT_VERSION.ToString());

        /// <summary>
        /// Project root folder.
        /// </summary>
        public static string PROJECT_ROOT_FOLDER = "GAC Assemblies";

        /// <summary>
        /// Path to generated msi file.
        /// </summary>
        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.GacSetup.msi");

        /// <summary>
        /// Path to a license file.
        /// </summary>
        public static string LICENSE_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "License.rtf");

        /// <summary>
        /// Path to a readme file.
        /// </summary>
        public static string README_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "readme.txt");

        /// <summary>
        /// Path to localization file.
        /// </summary>
        public static string LOCALIZATION_FILE_PATH = Path.Combine(WIXSETUP_PATH, "wixui_ru-ru.wxl");

        // ============================ Configurable Properties ============================ // 

        /// <summary>
        /// Gac assemblies.
        /// </summary>
        public static List<string> ReferenceAssemblies = new List<string>
        {
            @"Allabex.RemoteMessaging.Hosting\Allabex.RemoteMessaging.Hosting_v1.2.dll",
        };

    }
}
