using System;
using System.IO;

namespace DatabaseSetup.msi
{
    /// <summary>
    /// Static build settings for the database package. Paths are resolved once from the working
    /// directory when the class is first used. PROJECT_DEST_FOLDER comes out as "Remote Messaging
    /// Service\3.9.9391", so a version change moves the install target. The MSI name keeps the
    /// packages from overwriting each other's output.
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
        public static string SRC_PATH = Path.Combine(Environment.CurrentDirectory, @"DatabaseSetup");
                
        /// <summary>
        /// Project version.
        /// </summary>
        public static Version PROJECT_VERSION = new Version("3.9.9391");

        /// <summary>
        /// Name of the current copmilled msi package.
        /// </summary>
        public static string PROJECT_NAME = string.Format("{0} - {1}", "Кейсистемс Интеграционная шина (Database Setup)", PROJECT_VERSION);

        /// <summary>
        /// WiX Upgrade GUID.
        /// </summary>
        public static Guid PROJECT_GUID = new Guid("{854DAA58-7C86-408C-BBE1-C1B76DA41291}");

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
        public static string PROJECT_ROOT_FOLDER = "DatabaseSetup";

        /// <summary>
        /// Path to generated msi file.
        /// </summary>
        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.DatabaseSetup.msi");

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
