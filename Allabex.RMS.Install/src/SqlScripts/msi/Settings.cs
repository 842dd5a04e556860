/*
 * Holds static build settings for a Windows Installer package of SQL scripts. These are paths
 * resolved against the process's current directory, the product version, name and identifier, the
 * install folders, and the paths of the output, license, readme and localization files.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace SqlScripts.msi
{
    public class Settings
    {
        /// <summary>
        /// BASE_PATH and WIXSETUP_PATH are two and three levels above the current directory when
        /// the class initializes, so the build must start from the expected folder.
        /// </summary>
        public static string BASE_PATH = Path.GetFullPath(@"..\..\").TrimEnd('\\');
        public static string WIXSETUP_PATH = Path.GetFullPath(@"..\..\..\").TrimEnd('\\');
        public static string SRC_PATH = Environment.CurrentDirectory;
        public static Version PROJECT_VERSION = new Version("3.9.9391");
        public static string PROJECT_NAME = string.Format("Альфасофт Интеграционная шина (Sql Scripts) - {0}", PROJECT_VERSION.ToString());
        public static Guid PROJECT_GUID = new Guid("{10586A46-D2B9-46EC-8B22-CB9C0E192E9F}");
        public static string PROGFILES_DIR = "%ProgramFiles64Folder%";
        public static string PROJECT_DEST_FOLDER = Path.Combine("Remote Messaging Service", @"3.9.9391");
        public static string PROJECT_ROOT_FOLDER = "SqlScripts";
        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.SqlScripts.msi");
        public static string LICENSE_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "License.rtf");
        public static string README_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "readme.txt");
        public static string LOCALIZATION_FILE_PATH = Path.Combine(WIXSETUP_PATH, "wixui_ru-ru.wxl");
    }
}
