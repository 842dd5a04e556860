using System;
using System.IO;

namespace IisappSetup.msi
{
    /// <summary>
    /// Static build settings for the IIS web application package. SRC_PATH is resolved under the
    /// working directory, not two levels above it, and the upgrade GUID differs from the other
    /// packages, so each package upgrades only its own earlier installs. The version matches the
    /// other packages, so all four install into the same versioned folder.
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
        public static string SRC_PATH = Path.Combine(Environment.CurrentDirectory, @"IisappSetup");
                
        /// <summary>
        /// Project version.
        /// </summary>
        public static Version PROJECT_VERSION = new Version("3.9.9391");

        /// <summary>
        /// Name of the current copmilled msi package.
        /// </summary>
        public static string PROJECT_NAME = string.Format("{0} - {1}", "Кейсистемс Интеграционная шина (IIS Application Setup)", PROJECT_VERSION);

        /// <summary>
        /// WiX Upgrade GUID.
        /// </summary>
        public static Guid PROJECT_GUID = new Guid("{7E2456D7-E870-4F2C-8D51-726551C29467}");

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
        public static string PROJECT_ROOT_FOLDER = "IisappSetup";

        /// <summary>
        /// Path to generated msi file.
        /// </summary>
        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.IisappSetup.msi");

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

    }
}
