/*
 * Starts the setup application: prepares Windows Forms, routes UI-thread exceptions to a yes/no
 * error dialog, builds default configurations for a local SQL Server Express database, runs the
 * database wizard and then shows the finish form with the wizard's dialog result.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Статический класс приложения.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Основная точка входа приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // This must run before any window is created; with CatchException, UI-thread
            // exceptions go to Application_ThreadException instead of ending the program.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;

            // Конфигурация формы диалогов
            ViewConfig viewConfig = new ViewConfig();
            viewConfig.Text = "Database Setup";

            // Конфигурация базы данных
            DatabaseConfig dbConfig = new DatabaseConfig();
            dbConfig.Name = "SysDatabase";
            dbConfig.Provider = "MSSQL";
            dbConfig.Server = @".\SQLEXPRESS";
            dbConfig.Scheme = "[dbo]";
            dbConfig.Database = "RMS";
            dbConfig.Login = "rms";
            dbConfig.Password = "rms";

            // Конфигурация установки
            InstallConfig installConfig = new InstallConfig();
            // The install directory is the process's current working directory, which need not be
            // the executable's folder.
            installConfig.InstallDir = Environment.CurrentDirectory;

            // Процесс создания настроек базы данных
            DialogResult dr;
            using (DatabaseWizard wzDatabase = new DatabaseWizard(viewConfig, dbConfig, installConfig))
            {
                dr = wzDatabase.ShowDialog();
            }

            // Конфигурация завершающей формы установки
            FinishConfig finishConfig = new FinishConfig();
            // The finish form receives whatever the last wizard step returned, OK or a cancel
            // result alike.
            finishConfig.Result = dr;

            // Отображение завершающей формы
            using (FinishForm frm = new FinishForm(viewConfig, finishConfig))
            {
                frm.ShowDialog();
            }
        }

        #region Обработчики событий приложения

        /// <summary>
        /// Обработчик ошибок приложения.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // The full exception text, stack trace included, is shown so the user can decide
            // whether to continue.
            string message = "В процессе установки возникла ошибка:" + Environment.NewLine +
                    e.Exception.ToString() + Environment.NewLine + Environment.NewLine +
                    "Продолжить установку?";
            DialogResult dr = MessageBox.Show(message,
                "Ошибка!", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

            // Answering Yes just returns and the message loop keeps running; No ends it through
            // Application.Exit.
            if (dr == DialogResult.No)
            {
                Application.Exit();
            }
        }

        #endregion
    }
}
