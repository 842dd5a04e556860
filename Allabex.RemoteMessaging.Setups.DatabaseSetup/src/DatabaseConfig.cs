/*
 * Holds the parts of one named connection string from an XML configuration file and turns them
 * back into a connection string. Open finds the root's connectionStrings/add element with the
 * given name and splits its connectionString with the builder for its providerName.
 * ToConnectionString rebuilds a string from the parts with the same builder. Save writes
 * providerName and the rebuilt string back into that element, creating it if needed. Only "MSSQL"
 * and "POSTGRESQL" are handled; any other provider throws NotImplementedException. Mode and
 * SqlScripts are never read from or written to the file.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using Npgsql;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Конфигурация базы данных: именованная строка подключения файла конфигурации.
    /// </summary>
    public class DatabaseConfig
    {
        #region Создание

        /// <summary>
        /// Конструктор.
        /// </summary>
        public DatabaseConfig()
        {
            // The setter is private, so this list is the only one the object ever has; callers
            // fill and clear it in place.
            SqlScripts = new List<SqlScript>();
        }

        #endregion

        #region Свойства

        /// <summary>
        /// Имя строки подключения.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Провайдер: "MSSQL" или "POSTGRESQL" (providerName строки подключения).
        /// </summary>
        public string Provider { get; set; }

        /// <summary>
        /// Host for PostgreSQL, DataSource for MSSQL.
        /// </summary>
        public string Server { get; set; }

        public string Scheme { get; set; }

        /// <summary>
        /// Left out of the string when ToConnectionString gets false.
        /// </summary>
        public string Database { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Режим установки.
        /// </summary>
        public DatabaseSetupMode Mode { get; set; }

        /// <summary>
        /// Скрипты, выполняемые в базе данных.
        /// </summary>
        public List<SqlScript> SqlScripts { get; private set; }

        #endregion

        #region Методы

        /// <summary>
        /// Строка подключения провайдера.
        /// </summary>
        /// <param name="includeDatabase">False - подключение к серверу, без базы данных.</param>
        public string ToConnectionString(bool includeDatabase)
        {
            // The match is exact and case-sensitive, so "postgresql" or a null Provider goes to
            // the default branch.
            switch (Provider)
            {
                case "POSTGRESQL":
                    NpgsqlConnectionStringBuilder npgsql = new NpgsqlConnectionStringBuilder();
                    npgsql.Host = Server;
                    // With false the string names no database, so it can be used before the
                    // database named in Database exists.
                    if (includeDatabase)
                        npgsql.Database = Database;
                    npgsql.Username = Login;
                    npgsql.Password = Password;
                    return npgsql.ToString();

                case "MSSQL":
                    SqlConnectionStringBuilder mssql = new SqlConnectionStringBuilder();
                    mssql.DataSource = Server;
                    if (includeDatabase)
                        mssql.InitialCatalog = Database;
                    mssql.UserID = Login;
                    mssql.Password = Password;
                    return mssql.ToString();

                default:
                    // The unsupported provider name becomes the exception message.
                    throw new NotImplementedException(Provider);
            }
        }

        /// <summary>
        /// Прочитать строку подключения из файла конфигурации.
        /// </summary>
        /// <param name="configFile">Файл конфигурации.</param>
        /// <param name="name">Имя строки подключения.</param>
        public static DatabaseConfig Open(string configFile, string name)
        {
            // The file is loaded without whitespace options because it is only read here; the
            // first add element with an exactly equal name wins.
            XElement add = FindConnectionString(XDocument.Load(configFile), name);
            if (add == null)
                throw new InvalidOperationException(string.Format(
                    "Строка подключения \"{0}\" не найдена в файле \"{1}\".", name, configFile));

            DatabaseConfig dbConfig = new DatabaseConfig();
            dbConfig.Name = name;
            // A missing attribute casts to null, which the switch below sends to
            // NotImplementedException.
            dbConfig.Provider = (string)add.Attribute("providerName");
            string cnString = (string)add.Attribute("connectionString");
            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    // Only host, database, user and password are kept; other keywords in the
                    // file's string, such as a port, are dropped and do not come back when Save
                    // rebuilds the string.
                    NpgsqlConnectionStringBuilder npgsql = new NpgsqlConnectionStringBuilder(cnString);
                    dbConfig.Server = npgsql.Host;
                    dbConfig.Database = npgsql.Database;
                    dbConfig.Login = npgsql.Username;
                    dbConfig.Password = npgsql.Password;
                    break;

                case "MSSQL":
                    SqlConnectionStringBuilder mssql = new SqlConnectionStringBuilder(cnString);
                    dbConfig.Server = mssql.DataSource;
                    dbConfig.Database = mssql.InitialCatalog;
                    dbConfig.Login = mssql.UserID;
                    dbConfig.Password = mssql.Password;
                    break;

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
            // Mode keeps its default value and SqlScripts stays empty.
            return dbConfig;
        }

        /// <summary>
        /// Записать строку подключения в файл конфигурации, сохранив остальное содержимое.
        /// </summary>
        /// <param name="configFile">Файл конфигурации.</param>
        public void Save(string configFile)
        {
            // PreserveWhitespace keeps the indentation and line breaks of the rest of the file
            // when it is saved back.
            XDocument doc = XDocument.Load(configFile, LoadOptions.PreserveWhitespace);
            // An existing element is updated in place, so attributes other than the two set below
            // stay as they were.
            XElement add = FindConnectionString(doc, Name);
            if (add == null)
            {
                // When a new element is needed it goes into the first connectionStrings section,
                // and a section is created under the root if there is none.
                XElement section = doc.Root.Element("connectionStrings");
                if (section == null)
                    doc.Root.Add(section = new XElement("connectionStrings"));
                section.Add(add = new XElement("add", new XAttribute("name", Name)));
            }
            add.SetAttributeValue("providerName", Provider);
            // The saved string always includes the database.
            add.SetAttributeValue("connectionString", ToConnectionString(true));
            doc.Save(configFile);
        }

        private static XElement FindConnectionString(XDocument doc, string name)
        {
            // Only connectionStrings sections directly under the root are searched, in every such
            // section, with an ordinal name comparison.
            return doc.Root.Elements("connectionStrings").Elements("add")
                .FirstOrDefault(add => (string)add.Attribute("name") == name);
        }

        #endregion
    }
}
