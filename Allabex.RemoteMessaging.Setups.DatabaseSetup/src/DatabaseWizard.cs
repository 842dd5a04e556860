using System;
using System.Windows.Forms;
using System.Data.Common;
using System.Data.SqlClient;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    #region Перечисления

    /// <summary>
    /// Режимы установки баз данных.
    /// </summary>
    public enum DatabaseSetupMode
    {
        /// <summary>
        /// Создать базу данных.
        /// </summary>
        CreateDatabase,

        /// <summary>
        /// Модификация строки подклюбчения.
        /// </summary>
        ModifyConnectionString,

        /// <summary>
        /// Отменить.
        /// </summary>
        None
    }

    #endregion

    #region Классы

    /// <summary>
    /// Мастер установки баз данных.
    /// </summary>
    public class DatabaseWizard : IDisposable
    {
        #region Создание

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="viewConfig">Конфигурация отображения формы.</param>
        /// <param name="dbConfig">Конфигурация настроек базы.</param>
        /// <param name="installConfig">Конфигурация установки.</param>
        public DatabaseWizard(ViewConfig viewConfig, DatabaseConfig dbConfig, InstallConfig installConfig)
        {
            this.viewConfig = viewConfig;
            this.dbConfig = dbConfig;
            this.installConfig = installConfig;
        }

        #endregion

        #region События

        /// <summary>
        /// Событие изменения конфигурации базы данных.
        /// </summary>
        public event EventHandler<DatabaseConfigChangedEventArgs> DatabaseConfigChanged;

        /// <summary>
        /// Событие изменения конфигурации базы данных.
        /// </summary>
        private void OnDatabaseConfigChanged(DatabaseConfigChangedEventArgs args)
        {
            if (DatabaseConfigChanged != null)
                DatabaseConfigChanged(this, args);
        }

        #endregion

        #region Методы

        /// <summary>
        /// Показать диалоги.
        /// </summary>
        public DialogResult ShowDialog()
        {
            DialogResult dr;
            using (Step1Form frm = new Step1Form(viewConfig, dbConfig))
            {
                dr = frm.ShowDialog();
            }

            // The change event is raised only after the first step is confirmed, so subscribers
            // see the settings chosen by the user.
            if (dr == DialogResult.OK)
            {
                // Вызов события
                OnDatabaseConfigChanged(new DatabaseConfigChangedEventArgs(dbConfig));

                // Создание базы данных
                if (dbConfig.Mode == DatabaseSetupMode.CreateDatabase)
                {
                    // The script selection step is skipped when scripts are already set in the
                    // configuration; otherwise it must return OK for the final step to run.
                    if (dbConfig.SqlScripts.Count == 0)
                    {
                        using (Step2Form frm = new Step2Form(viewConfig, dbConfig, installConfig))
                        {
                            dr = frm.ShowDialog();
                        }
                    }

                    // dr still holds the first step's OK when the second step was skipped, so the
                    // execution step runs in either case.
                    if (dr == DialogResult.OK)
                    {
                        using (Step3Form frm = new Step3Form(viewConfig, dbConfig))
                        {
                            dr = frm.ShowDialog();
                        }
                    }
                }
            }

            // In modify-connection-string mode the result of the first step is returned and no
            // database work is done.
            return dr;
        }

        #region реализация IDisposable

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Only the event subscribers are released; the configurations are shared with the
            // caller and are not disposed here.
            DatabaseConfigChanged = null;
        }

        #endregion

        #endregion

        #region Данные

        // Конфигурация отображения формы.
        private ViewConfig viewConfig;

        // Конфигурация настроек базы.
        private DatabaseConfig dbConfig;

        // Конфигурация установки.
        private InstallConfig installConfig;

        #endregion
    }

    #endregion
}
