/*
 * Prepares an application database on SQL Server or PostgreSQL, chosen by the provider string in
 * the configuration; any other provider value makes the database methods throw
 * NotImplementedException, except TestDatabaseConnection, which reports it as a failed connection.
 * Each public method opens its own connection through OpenConnection and disposes it before
 * returning, so the only state kept between calls is the configuration. ExecuteScripts runs a list
 * of scripts in one transaction, splitting each into batches with SplitScriptText and raising
 * ScriptExecute and ScriptExecuteCompleted around every script.
 */
using System;
using System.Data.SqlClient;
using Npgsql;

using System.Linq;
using System.IO;
using System.Data.Common;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    #region Классы

    /// <summary>
    /// Управление базами данных.
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        #region Создание

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="dbConfig">Настройка базы.</param>
        public DatabaseManager(DatabaseConfig dbConfig)
        {
            // The configuration is required up front because every method reads its Provider and
            // connection settings.
            if (dbConfig == null)
                throw new ArgumentNullException("dbConfig");

            this.dbConfig = dbConfig;
        }

        #endregion

        #region События

        /// <summary>
        /// Событие запуска скрипта на выполнение.
        /// </summary>
        public event EventHandler<ScriptExecuteEventArgs> ScriptExecute;

        /// <summary>
        /// Событие окончания выполнения скрипта.
        /// </summary>
        public event EventHandler<ScriptExecuteEventArgs> ScriptExecuteCompleted;

        /// <summary>
        /// Событие запуска скрипта на выполнение.
        /// </summary>
        private void OnScriptExecute(ScriptExecuteEventArgs args)
        {
            // The null check skips raising when nobody has subscribed, which is also the case
            // after Dispose has cleared the handlers.
            if (ScriptExecute != null)
                ScriptExecute(this, args);
        }

        /// <summary>
        /// Событие окончания выполнения скрипта.
        /// </summary>
        private void OnScriptExecuteCompleted(ScriptExecuteEventArgs args)
        {
            if (ScriptExecuteCompleted != null)
                ScriptExecuteCompleted(this, args);
        }

        #endregion

        #region Выполнение

        /// <summary>
        /// Выполнить скрипт.
        /// </summary>
        /// <param name="scripts">Скрипты.</param>
        public void ExecuteScripts(List<SqlScript> scripts)
        {
            if (scripts == null)
                throw new ArgumentNullException("scripts");

            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                case "MSSQL":
                    // All scripts share one connection to the target database and one transaction,
                    // so a failure in any script also undoes the scripts that ran before it in the
                    // same call; with an empty list an empty transaction is committed.
                    using (DbConnection cn = OpenConnection(dbConfig.Database))
                    using (DbTransaction trans = cn.BeginTransaction())
                    {
                        // Выполнение скриптов
                        foreach (SqlScript script in scripts)
                        {
                            // For file scripts only the file name part of the path is reported,
                            // e.g. a Name of scripts/create.sql is reported as create.sql.
                            string fileName = script.IsFile ?
                                Path.GetFileName(script.Name) : script.Name;

                            // The same args object goes to both events, so a
                            // ScriptExecuteCompleted handler can read the Error set in the catch
                            // block.
                            ScriptExecuteEventArgs args = new ScriptExecuteEventArgs(fileName);
                            OnScriptExecute(args);
                            // Reading the file happens inside the try, so a missing or unreadable
                            // file is reported through args.Error and rolls the transaction back
                            // like a failed command.
                            try
                            {
                                // Чтение скрита из файла
                                if (script.IsFile)
                                    script.ReadFile();

                                // Расщепление скрипта на батчи
                                List<string> batches = SplitScriptText(script.Text);

                                // Выполнение батчей (комманд)
                                foreach (string batch in batches)
                                {
                                    // Every batch is bound to the shared transaction; SqlClient
                                    // rejects a command on a connection with an open local
                                    // transaction unless the command carries that transaction.
                                    using (DbCommand cmd = CreateCommand(
                                        batch, cn, trans))
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                            catch (Exception error) {
                                args.Error = error;
                                // Rollback runs before the rethrow so that none of this call's
                                // scripts stay applied; the rethrow ends the loop, so later
                                // scripts are neither read nor reported.
                                trans.Rollback();
                                throw;
                            }
                            finally { OnScriptExecuteCompleted(args); }
                        }

                        // Commit is reached only when every batch of every script has succeeded.
                        trans.Commit();
                    }
                    break;

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Проверить подключение к серверу БД.
        /// </summary>
        /// <param name="error">Ошибка подключения.</param>
        /// <returns>True - подключение успешно.</returns>
        public bool TestServerConnection(out Exception error)
        {
            // Connects to the server's maintenance database (postgres or master) instead of the
            // configured one, so the check can succeed before CreateDatabase has run; the
            // connection is closed right after opening.
            error = null;
            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    try {
                        using (OpenConnection("postgres")) { return true; }
                    } catch (Exception ex) {
                        error = ex;
                        return false;
                    }

                case "MSSQL":
                    try {
                        using (OpenConnection("master")) { return true; }
                    } catch (Exception ex) {
                        error = ex;
                        return false;
                    }

                // An unknown provider throws instead of returning false, because this switch sits
                // outside the try blocks.
                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        /// <summary>
        /// Проверить подключение к базе данных.
        /// </summary>
        /// <param name="error">Ошибка подключения.</param>
        /// <returns>True - подключение успешно.</returns>
        public bool TestDatabaseConnection(out Exception error)
        {
            // Unlike TestServerConnection, an unknown provider does not escape: the
            // NotImplementedException from OpenConnection is caught and returned through error
            // with false.
            error = null;
            try {
                using (OpenConnection(dbConfig.Database)) { return true; }
            } catch (Exception ex) {
                error = ex;
                return false;
            }
        }

        /// <summary>
        /// Проверить существует ли база данных.
        /// </summary>
        public bool DatabaseExists()
        {
            string cmdText;
            bool exists;

            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    // Names are compared in lower case, so a configured RMS matches an existing
                    // rms; a null Database is replaced by an empty string before binding.
                    cmdText = "SELECT EXISTS(SELECT datname FROM pg_catalog.pg_database WHERE lower(datname) = lower(@name));";
                    using (DbConnection cn = OpenConnection("postgres"))
                    using (DbCommand cmd = CreateCommand(cmdText, cn))
                    {
                        AddParameter(cmd, "@name", dbConfig.Database ?? string.Empty);
                        // EXISTS yields a boolean, which comes back as bool, so the direct cast
                        // holds.
                        exists = (bool)cmd.ExecuteScalar();
                    }
                    break;

                case "MSSQL":
                    // db_id returns NULL for a missing database, so the query always yields one
                    // integer row, 0 or 1, unlike the PostgreSQL branch which yields a bool.
                    cmdText = "IF db_id(@name) IS NULL SELECT 0 ELSE SELECT 1";
                    using (DbConnection cn = OpenConnection("master"))
                    using (DbCommand cmd = CreateCommand(cmdText, cn))
                    {
                        AddParameter(cmd, "@name", dbConfig.Database ?? string.Empty);
                        exists = (int)cmd.ExecuteScalar() == 1;
                    }
                    break;

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }

            return exists;
        }

        /// <summary>
        /// Создать базу данных.
        /// </summary>
        public void CreateDatabase()
        {
            switch(dbConfig.Provider)
            {
                case "POSTGRESQL":
                    // The database is created through the maintenance database, with the
                    // configured login as its owner.
                    using (DbConnection cn = OpenConnection("postgres"))
                    {
                        // Double quotes in the database and owner names are doubled to keep
                        // each a single quoted identifier.
                        string cmdText = string.Format(
                            "CREATE DATABASE \"{0}\" WITH OWNER = \"{1}\"",
                            (dbConfig.Database ?? string.Empty).Replace("\"", "\"\""), (dbConfig.Login ?? string.Empty).Replace("\"", "\"\""));
                        using (DbCommand cmd = CreateCommand(cmdText, cn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    break;

                case "MSSQL":
                    using (DbConnection cn = OpenConnection("master"))
                    {
                        // An identifier cannot be passed as a parameter, so the name is
                        // bracket-quoted with every ] doubled: a name a]b becomes [a]]b].
                        string cmdText = string.Format(
                            "CREATE DATABASE [{0}]", (dbConfig.Database ?? string.Empty).Replace("]", "]]"));
                        using (DbCommand cmd = CreateCommand(cmdText, cn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    break;

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        #endregion

        #region Мутоды закрытые

        /// <summary>
        /// Открыть подключение к базе данных.
        /// </summary>
        /// <param name="database">База данных.</param>
        private DbConnection OpenConnection(string database)
        {
            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    // The configured connection string supplies server and credentials and only
                    // the database is replaced, so the same settings reach either the maintenance
                    // database or the target one.
                    string cnString = dbConfig.ToConnectionString(false);
                    NpgsqlConnectionStringBuilder cnBuilder = 
                            new NpgsqlConnectionStringBuilder(cnString);
                        cnBuilder.Database = database;

                    NpgsqlConnection cn = new NpgsqlConnection(cnBuilder.ToString());
                    // The connection is returned already open and the caller owns it, so every
                    // caller wraps it in using.
                    cn.Open();
                    return cn;

                case "MSSQL":
                    // cnString is declared in the POSTGRESQL section; switch sections share one
                    // scope, so this assignment compiles only while that declaration stays above
                    // it.
                    cnString = dbConfig.ToConnectionString(false);
                    SqlConnectionStringBuilder cnBuilder2 =
                        new SqlConnectionStringBuilder(cnString);
                    cnBuilder2.InitialCatalog = database;

                    SqlConnection cn2 = new SqlConnection(cnBuilder2.ToString());
                    cn2.Open();
                    return cn2;

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        /// <summary>
        /// Создать команду.
        /// </summary>
        /// <param name="cmdText">Текст команды.</param>
        /// <param name="conn">Подключение.</param>
        /// <returns>Команда.</returns>
        private DbCommand CreateCommand(string cmdText, DbConnection conn)
        {
            // The connection must come from OpenConnection with the same provider; otherwise the
            // cast throws InvalidCastException.
            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    return new NpgsqlCommand(cmdText, (NpgsqlConnection)conn);

                case "MSSQL":
                    return new SqlCommand(cmdText, (SqlConnection)conn);

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        /// <summary>
        /// Создать команду.
        /// </summary>
        /// <param name="cmdText">Текст команды.</param>
        /// <param name="conn">Подключение.</param>
        /// <param name="trans">Транзакция.</param>
        /// <returns>Команда.</returns>
        private DbCommand CreateCommand(string cmdText, DbConnection conn, DbTransaction trans)
        {
            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    // A null transaction gives the same command as the two-argument overload.
                    if (trans == null)
                        return new NpgsqlCommand(cmdText, (NpgsqlConnection)conn);
                    else
                        return new NpgsqlCommand(cmdText, (NpgsqlConnection)conn,
                            (NpgsqlTransaction)trans);

                case "MSSQL":
                    if (trans == null)
                        return new SqlCommand(cmdText, (SqlConnection)conn);
                    else
                        return new SqlCommand(cmdText, (SqlConnection)conn,
                            (SqlTransaction)trans);

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        /// <summary>
        /// Добавить параметр в команду.
        /// </summary>
        /// <param name="cmd">Команда.</param>
        /// <param name="name">Имя параметра.</param>
        /// <param name="value">Значение параметра.</param>
        private static void AddParameter(DbCommand cmd, string name, object value)
        {
            // Creating the parameter through the command keeps this provider-neutral; the name
            // carries its @ prefix to match the placeholder in the query text.
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = name;
            param.Value = value;
            cmd.Parameters.Add(param);
        }

        /// <summary>
        /// Разделить скрипт на батчи (комманды).
        /// </summary>
        /// <param name="script">Скрипт.</param>
        /// <returns>Батчи.</returns>
        private List<string> SplitScriptText(string script)
        {

            List<string> batches = new List<string>();

            switch (dbConfig.Provider)
            {
                case "POSTGRESQL":
                    // PostgreSQL scripts are sent whole as one command, with no splitting on
                    // separators.
                    batches.Add(script);
                    return batches;

                case "MSSQL":
                    try
                    {
                        // 1.Удаление начальных пакетов
                        string cmdPattern = "\\s*(GO|Go|gO|go)\\s*\r\n";
                        // The patterns expect CRLF line endings and a line holding only GO in any
                        // letter case; a script with bare LF endings matches nothing and stays one
                        // batch. Only a match at the very start is removed here, one line per
                        // pass.
                        Match m = Regex.Match(script, cmdPattern);
                        while (m.Success && m.Index == 0)
                        {
                            script = script.Remove(0, m.Length);
                            m = Regex.Match(script, cmdPattern);
                        }

                        // 2.Удаление конечных пакетов
                        cmdPattern = "\r\n\\s*(GO|Go|gO|go)\\s*\\z";
                        m = Regex.Match(script, cmdPattern);
                        while (m.Success)
                        {
                            // Substring keeps everything before the match, so trailing GO lines
                            // are cut one per pass until none remains.
                            script = script.Substring(0, m.Index);
                            m = Regex.Match(script, cmdPattern);
                        }

                        // 3.Нарезка пакетов
                        cmdPattern = "\r\n(\\s*(GO|Go|gO|go)\\s*\r\n)+";
                        // Because \s also matches line breaks, blank lines around separators are
                        // absorbed; ExplicitCapture makes the group non-capturing, so Regex.Split
                        // does not insert the GO text into the result. Example: GO, SELECT 1, GO,
                        // blank, GO, SELECT 2, GO on CRLF lines loses its first and last GO in
                        // steps 1 and 2 and splits here into SELECT 1 and SELECT 2.
                        batches = Regex.Split(script, cmdPattern,
                            RegexOptions.Singleline | RegexOptions.ExplicitCapture).ToList();

                        // 4.Обработка каждого пакета
                        for (int i = 0; i < batches.Count; )
                        {
                            // Trimming and dropping empty pieces means a script of only separators
                            // or whitespace yields an empty list, and ExecuteScripts then runs no
                            // command for it; the index advances only when nothing was removed.
                            batches[i] = batches[i].Trim();
                            if (batches[i].Length == 0)
                                batches.RemoveAt(i);
                            else
                                i++;
                        }

                        return batches;
                    }
                    catch (Exception error)
                    {
                        // A null script text reaches here as the ArgumentNullException thrown by
                        // Regex, wrapped like any other splitting failure.
                        throw new InvalidOperationException("Script batch separation error.", error);
                    }

                default:
                    throw new NotImplementedException(dbConfig.Provider);
            }
        }

        #region Реализация IDisposable

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Only the subscriber lists are released, since no connection is held between calls;
            // the explicit implementation makes Dispose reachable only through IDisposable, as in
            // a using block.
            ScriptExecute = null;
            ScriptExecuteCompleted = null;
        }

        #endregion

        #endregion

        #region Данные

        // Конфигурация базы данных.
        private DatabaseConfig dbConfig;

        #endregion
    }

    #endregion
}
