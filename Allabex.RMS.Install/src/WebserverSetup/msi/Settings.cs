/*
 * Holds the installer build settings: version strings, product name and GUID, install folder
 * names, and paths to the MSI output, license, readme and Russian localization file. The paths are
 * resolved against the current working directory when the class is first used.
 */
using System;
using System.IO;

public class Versions {
    public const string BASE_VERSION = "3.9";
    /// <summary>
    /// Concatenation gives "3.9.9391", which Version parses as major 3, minor 9, build 9391.
    /// </summary>
    public const string ASM_VERSION = BASE_VERSION + ".9391";
}

namespace WebserverSetup.msi
{
    public class Settings
    {
        /// <summary>
        /// Resolves two levels above the working directory and strips the trailing backslash that
        /// the "..\" form leaves.
        /// </summary>
        public static string BASE_PATH = Path.GetFullPath(@"..\..\").TrimEnd('\\');
        public static string WIXSETUP_PATH = Path.GetFullPath(@"..\..\..\").TrimEnd('\\');
        public static string SRC_PATH = Path.Combine(Environment.CurrentDirectory, @"WebserverSetup");
        public static Version PROJECT_VERSION = new Version(Versions.ASM_VERSION);

        public static string PROJECT_NAME = string.Format("Примерсофт Интеграционная шина (Webserver) - {0}", Versions.ASM_VERSION);

        public static Guid PROJECT_GUID = new Guid("{B9270C4F-FC55-409F-874D-579C375742B6}");

        public static string PROGFILES_DIR = "%ProgramFiles64Folder%";
        /// <summary>
        /// Yields "Remote Messaging Service\3.9.9391", so each version gets its own folder.
        /// </summary>
        public static string PROJECT_DEST_FOLDER = Path.Combine(@"Remote Messaging Service", Versions.ASM_VERSION);
        public static string PROJECT_ROOT_FOLDER = @"Webserver";

        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.WebserverSetup.msi");
        public static string LICENSE_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "License.rtf");
        public static string README_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "readme.txt");

        public static string LOCALIZATION_FILE_PATH = Path.Combine(WIXSETUP_PATH, "wixui_ru-ru.wxl");
    }
}
