using System.Drawing;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// The bus administrator's account: user name and password (kept as its hash), and whether to
    /// open the admin page at the end.
    /// </summary>
    public class AdminForm : StepForm
    {
        private AdminConfig adminConfig;
        private TextBox txtUserName, txtPassword, txtConfirm;
        private CheckBox chbOpenAdminPage;

        public AdminForm(ViewConfig viewConfig, AdminConfig adminConfig)
            : base(viewConfig, "Администратор", "Учетная запись администратора интеграционной шины.")
        {
            this.adminConfig = adminConfig;
            var body = Body;
            txtUserName = AddField("Имя пользователя:", body.Y, adminConfig.UserName);
            txtPassword = AddField("Пароль:", body.Y + 30, "");
            txtConfirm = AddField("Подтверждение пароля:", body.Y + 60, "");
            txtPassword.UseSystemPasswordChar = txtConfirm.UseSystemPasswordChar = true;
            chbOpenAdminPage = new CheckBox { Text = "Открыть страницу администрирования после установки", Location = new Point(body.X, body.Y + 100), Size = new Size(body.Width, 22), Checked = true };
            Controls.Add(chbOpenAdminPage);
        }

        private TextBox AddField(string caption, int y, string text)
        {
            var textBox = new TextBox { Text = text, Location = new Point(Body.X + 160, y), Size = new Size(Body.Width - 160, 20) };
            Controls.Add(new Label { Text = caption, Location = new Point(Body.X, y + 3), Size = new Size(155, 20) });
            Controls.Add(textBox);
            return textBox;
        }

        protected override void OnNext()
        {
            string message = null;
            if (string.IsNullOrWhiteSpace(txtUserName.Text)) message = "Укажите имя пользователя.";
            else if (txtPassword.Text.Length == 0) message = "Укажите пароль.";
            else if (txtPassword.Text != txtConfirm.Text) message = "Пароль и подтверждение не совпадают.";
            if (message != null)
            {
                MessageBox.Show(message, "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            adminConfig.UserName = txtUserName.Text.Trim();
            adminConfig.Password = null;
            adminConfig.PasswordHash = adminConfig.GetPasswordHash(txtPassword.Text);
            adminConfig.OpenAdminPage = chbOpenAdminPage.Checked;
            base.OnNext();
        }
    }
}
