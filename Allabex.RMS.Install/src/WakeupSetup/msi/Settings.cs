/*
 * Holds static build settings for a Windows Installer package of the Wakeup service, named by
 * SERVICE_NAME. These are source, output and localization paths, the version, name and identifier,
 * and the destination folders.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace WakeupSetup.msi
{
    public class Settings
    {
        /// <summary>
        /// Static fields initialize in textual order, so BASE_PATH and WIXSETUP_PATH must stay
        /// above MSI_FILE_PATH and LOCALIZATION_FILE_PATH, which are built from them.
        /// </summary>
        public static string BASE_PATH = Path.GetFullPath(@"..\..\").TrimEnd('\\');
        public static string WIXSETUP_PATH = Path.GetFullPath(@"..\..\..\").TrimEnd('\\');
        public static string SRC_PATH = Path.Combine(Environment.CurrentDirectory, "WakeupSetup");
        public static Version PROJECT_VERSION = new Version("3.9.9391");
        public static string SERVICE_NAME = "RMS Wakeup";
        public static string PROJECT_NAME = string.Format("Альфасофт Интеграционная шина (Wakeup) - {0}", PROJECT_VERSION.ToString());
        public static Guid PROJECT_GUID = new Guid("{7281F164-5310-4443-9331-A6BF9FA5EAC2}");
        public static string PROGFILES_DIR = "%ProgramFiles64Folder%";
        /// <summary>
        /// Unlike PROJECT_DEST_FOLDER in the SQL scripts settings, this folder has no version
        /// subfolder.
        /// </summary>
        public static string PROJECT_DEST_FOLDER = "Remote Messaging Service";
        public static string PROJECT_ROOT_FOLDER = "Wakeup";
        public static string MSI_FILE_PATH = Path.Combine(BASE_PATH, "RMS.WakeupSetup.msi");
        public static string LICENSE_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "License.rtf");
        public static string README_FILE_PATH = Path.Combine(Environment.CurrentDirectory, "readme.txt");
        public static string LOCALIZATION_FILE_PATH = Path.Combine(WIXSETUP_PATH, "wixui_ru-ru.wxl");
    }
}
