namespace Allabex.RemoteMessaging.Setup
{
    using System.Drawing;
    using System.Windows.Forms;


    /// <summary>
    /// Экран выбора каталога установки: поле каталога и кнопка обзора; "Далее" сохраняет каталог
    /// в InstallConfig.InstallDir.
    /// </summary>
    public class InstallDirForm : StepForm
    {
        private InstallConfig installConfig;
        private TextBox txtInstallDir;


        public InstallDirForm(ViewConfig viewConfig, InstallConfig installConfig)
            : base(viewConfig, "Каталог установки", "Выберите каталог, в который будет установлена программа.")
        {
            this.installConfig = installConfig;
            var body = Body;
            txtInstallDir = new TextBox { Text = installConfig.InstallDir, Location = new Point(body.X, body.Y + 24), Size = new Size(body.Width - 94, 20) };
            var btnBrowse = new Button { Text = "Обзор...", Location = new Point(body.Right - 88, body.Y + 22), Size = new Size(88, 24) };
            btnBrowse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog { Description = "Выберите каталог установки:", SelectedPath = txtInstallDir.Text })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        txtInstallDir.Text = dialog.SelectedPath;
                }
            };
            Controls.AddRange(new Control[] { new Label { Text = "Каталог установки:", Location = new Point(body.X, body.Y), Size = new Size(body.Width, 20) }, txtInstallDir, btnBrowse });
        }

        protected override void OnNext()
        {
            if (string.IsNullOrWhiteSpace(txtInstallDir.Text))
            {
                MessageBox.Show("Укажите каталог установки.", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            installConfig.InstallDir = txtInstallDir.Text.Trim();
            base.OnNext();
        }
    }
}
