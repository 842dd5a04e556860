using System;

namespace Smev3Producer.Addin.Adapters
{
    /// <summary>
    /// Класс аргументов при событии прогресса операции с Ftp-сервером 
    /// </summary>
    public class FtpProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Имя файла над которым происходит операция на FTP
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Размер файла
        /// </summary>
        public int FileSize { get; set; }
        /// <summary>
        /// Размер перенесенных данных
        /// </summary>
        public int TransferedSize { get; set; }
        /// <summary>
        /// Процент соотношения перенесенных данных к размеру файла
        /// </summary>
        public int Percent
        {
            get
            {
                // Float division followed by truncation: 512 of 2048 gives 25. When FileSize is 0
                // the division gives NaN or infinity instead of throwing, and the int cast then
                // returns an undefined value.
                return (int)(((float)TransferedSize / FileSize) * 100);
            }
        }
    }
}
