using System;
using System.IO;

namespace Allabex.RMS.Setup.msi
{
    /// <summary>
    /// Static build settings for the main service package. The paths are taken from the working
    /// directory when the class is first touched, so every relative path here depends on where the
    /// build runs from. The version string has three parts, so the Revision part is -1 and ToString
    /// gives "3.9.9391".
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
        public static string PROJECT_NAME = string.Format("{0} - {1}", "Кейсистемс Интеграционная шина (Application)", PROJECT_VERSION);

        /// <summary>
        /// WiX Upgrade GUID.
        /// </summary>
        public static Guid PROJECT_GUID = new Guid("{89964555-2CE5-48E1-A08C-77FFFB21172B}");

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
        public static string PROJECT_ROOT_FOLDER = "RMS";

        /// <summary>
        /// Name of the main .config file.
        /// </summary>
        public static string CONFIG_FILE_NAME = "Rms.config";

                              

        /// <summary>
        /// Path to generated msi file.
        /// </summary>
        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.msi");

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
