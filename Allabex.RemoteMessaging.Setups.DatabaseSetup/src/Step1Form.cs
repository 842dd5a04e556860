/*
 * First wizard step: it edits the provider, server, login, password, database and setup mode of
 * the caller's DatabaseConfig. OnFormLoad fills the controls from that object. OnNext checks that
 * the required fields are filled, writes the values back into the same object and tests the
 * connection through a DatabaseManager built from it. The form closes with OK only when that test
 * succeeds; otherwise it shows the error and stays open for another try.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Шаг 1 мастера: подключение к серверу базы данных и режим установки.
    /// </summary>
    public class Step1Form : StepForm
    {
        /// <summary>
        /// The caller's object; OnNext writes into it even when the connection test then fails.
        /// </summary>
        private DatabaseConfig dbConfig;

        private ComboBox cmbProvider;
        private TextBox txtServer;
        private TextBox txtLogin;
        private TextBox txtPassword;
        private TextBox txtDatabase;
        private RadioButton rbCreateDatabase;
        private RadioButton rbModifyConnectionString;
        private ErrorProvider errorProvider;
        private IContainer components;

        public Step1Form(ViewConfig viewConfig, DatabaseConfig dbConfig)
            : base(viewConfig, "Настройка базы данных",
                "Задайте параметры подключения к серверу базы данных и режим установки.")
        {
            InitializeComponent();
            this.dbConfig = dbConfig;
        }

        protected override void OnFormLoad()
        {
            // A provider that is not one of the two list items leaves the drop-down list with no
            // selection, so validation then marks it as empty.
            cmbProvider.SelectedItem = dbConfig.Provider;
            txtServer.Text = dbConfig.Server;
            txtLogin.Text = dbConfig.Login;
            txtPassword.Text = dbConfig.Password;
            txtDatabase.Text = dbConfig.Database;
            // Any Mode other than ModifyConnectionString is shown as creating the database.
            rbModifyConnectionString.Checked = dbConfig.Mode == DatabaseSetupMode.ModifyConnectionString;
            rbCreateDatabase.Checked = !rbModifyConnectionString.Checked;
        }

        protected override void OnNext()
        {
            if (!ValidateControls())
                return;

            // The values must be in dbConfig before the DatabaseManager is built from it below.
            dbConfig.Provider = (string)cmbProvider.SelectedItem;
            dbConfig.Server = txtServer.Text;
            dbConfig.Login = txtLogin.Text;
            dbConfig.Password = txtPassword.Text;
            dbConfig.Database = txtDatabase.Text;
            dbConfig.Mode = rbCreateDatabase.Checked ?
                DatabaseSetupMode.CreateDatabase : DatabaseSetupMode.ModifyConnectionString;

            // Проверка подключения к серверу
            Exception error;
            bool connected;
            // The test runs on the form's own thread, so the form does not respond until it
            // returns.
            Cursor = Cursors.WaitCursor;
            using (DatabaseManager manager = new DatabaseManager(dbConfig))
            {
                // The result says whether the connection worked, and error carries the reason for
                // the message below.
                connected = manager.TestServerConnection(out error);
            }
            Cursor = Cursors.Default;

            // On failure the form stays open, so the user can correct the fields and press Next
            // again.
            if (connected)
                CloseForm(DialogResult.OK, false);
            else
                MessageBox.Show("Не удалось подключиться к серверу:" + Environment.NewLine + error.Message,
                    "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Отмечает пустые поля; true - все поля, кроме пароля, заполнены.
        /// </summary>
        private bool ValidateControls()
        {
            // Clears the marks left by an earlier attempt before the fields are checked again.
            errorProvider.Clear();

            bool hasError = false;
            // The password is not checked, so an empty password is accepted. The loop does not
            // stop at the first empty field, so every empty field is marked at once.
            foreach (Control control in new Control[] { cmbProvider, txtServer, txtLogin, txtDatabase })
            {
                // For the drop-down list Text is empty while nothing is selected.
                if (string.IsNullOrWhiteSpace(control.Text))
                {
                    hasError = true;
                    errorProvider.SetError(control, "Заполните поле");
                }
            }
            return !hasError;
        }

        protected override void Dispose(bool disposing)
        {
            // components owns the ErrorProvider, so disposing it releases that provider too.
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            errorProvider = new ErrorProvider(components);
            cmbProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            cmbProvider.Items.AddRange(new object[] { "MSSQL", "POSTGRESQL" });
            txtServer = new TextBox();
            txtLogin = new TextBox();
            txtPassword = new TextBox { UseSystemPasswordChar = true };
            txtDatabase = new TextBox();
            rbCreateDatabase = new RadioButton { AutoSize = true, Location = new Point(150, 230), Text = "Создать базу данных и выполнить скрипты" };
            rbModifyConnectionString = new RadioButton { AutoSize = true, Location = new Point(150, 253), Text = "Только изменить строку подключения" };

            SuspendLayout();
            AddField( "Провайдер:", cmbProvider, 86);
            AddField( "Сервер:", txtServer, 113);
            AddField( "Имя пользователя:", txtLogin, 140);
            AddField( "Пароль:", txtPassword, 167);
            AddField( "База данных:", txtDatabase, 194);
            Controls.Add(new Label { AutoSize = true, Location = new Point(12, 232), Text = "Режим:" });
            Controls.Add(rbCreateDatabase);
            Controls.Add(rbModifyConnectionString);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Добавить подпись и поле ввода строкой формы.
        /// </summary>
        private void AddField(string text, Control input, int top)
        {
            // The label sits 3 pixels below the input's top to line up with its text; callers
            // space the rows 27 pixels apart.
            Controls.Add(new Label { AutoSize = true, Location = new Point(12, top + 3), Text = text });
            input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            input.Location = new Point(150, top);
            input.Size = new Size(315, 20);
            Controls.Add(input);
        }
    }
}
