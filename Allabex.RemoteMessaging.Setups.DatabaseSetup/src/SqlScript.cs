using System;
using System.IO;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Скрипт SQL: файл или текст.
    /// </summary>
    public class SqlScript
    {
        /// <summary>
        /// Путь к файлу скрипта, если IsFile, иначе имя скрипта.
        /// </summary>
        public string Name { get; set; }

        public bool IsFile { get; set; }

        /// <summary>
        /// Текст скрипта.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Прочитать текст скрипта из файла.
        /// </summary>
        public void ReadFile()
        {
            Text = File.ReadAllText(Name);
        }
    }

    /// <summary>
    /// Аргументы событий выполнения скрипта.
    /// </summary>
    public class ScriptExecuteEventArgs : EventArgs
    {
        public ScriptExecuteEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }

        /// <summary>
        /// Ошибка выполнения; null - скрипт выполнен.
        /// </summary>
        public Exception Error { get; set; }
    }

    /// <summary>
    /// Аргументы события изменения конфигурации базы данных.
    /// </summary>
    public class DatabaseConfigChangedEventArgs : EventArgs
    {
        public DatabaseConfigChangedEventArgs(DatabaseConfig dbConfig)
        {
            DatabaseConfig = dbConfig;
        }

        public DatabaseConfig DatabaseConfig { get; private set; }
    }
}
