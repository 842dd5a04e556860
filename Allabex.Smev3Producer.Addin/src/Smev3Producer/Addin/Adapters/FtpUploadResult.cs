using Allabex.RemoteMessaging.Lib;


namespace Smev3Producer.Addin.Adapters
{
    /// <summary>
    /// Представляет параметры результата опреации с файлом на Ftp-сервере
    /// </summary>
    public class FtpUploadResult
    {
        /// <summary>
        /// Катологи куда сохранен файл
        /// </summary>
        public string FtpDir { get; set; }
        /// <summary>
        /// Полный путь к файлу
        /// </summary>
        public string FtpFilePath { get; set; }
        /// <summary>
        /// Хеш байт файла
        /// </summary>
        public byte[] FileHash { get; set; }
    }

   
}
