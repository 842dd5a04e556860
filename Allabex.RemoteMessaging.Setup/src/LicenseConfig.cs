 namespace Allabex.RemoteMessaging.Setup
{
    using System.IO;


    /// <summary>
    /// Класс конфигураци содержащий настройки для окна лицензионного соглашения.
    /// </summary>
    public class LicenseConfig
    {
        public LicenseConfig()
        {
            // A relative name is resolved against the current working directory.
            LicenseFileName = "License.rtf";
        }

        /// <summary>
        /// Полное имя файла лицензионного соглашения.
        /// </summary>
        public string LicenseFileName { get; set; }

        /// <summary>
        /// Чтение файла с лицензионным соглашением.
        /// </summary>
        /// <returns>Текст лицензии.</returns>
        public string ReadLicenseFile()
        {
            // Throws if the file is missing or unreadable; the whole file is read as text.
            return File.ReadAllText(LicenseFileName);
        }
    }
}
