using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;
using WixSharp.UI;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// Removes the packages chosen for removal, then installs the chosen ones with INSTALLDIR set to
    /// the install folder, showing each step and its error; "Далее" is enabled when all ran.
    /// </summary>
    public class InstallForm : StepForm
    {
        private ComponentsConfig componentsConfig;
        private InstallConfig installConfig;
        private ProgressBar progressBar;
        private TextBox txtLog;

        public InstallForm(ViewConfig viewConfig, ComponentsConfig componentsConfig, InstallConfig installConfig)
            : base(viewConfig, "Установка", "Удаление и установка выбранных компонентов.")
        {
            this.componentsConfig = componentsConfig;
            this.installConfig = installConfig;
            var body = Body;
            progressBar = new ProgressBar { Location = new Point(body.X, body.Y), Size = new Size(body.Width, 20) };
            txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(body.X, body.Y + 30), Size = new Size(body.Width, body.Height - 30) };
            Controls.AddRange(new Control[] { progressBar, txtLog });
            btnNext.Enabled = false;
            Shown += (s, e) => Run();
        }

        private async void Run()
        {
            var c = componentsConfig;
            var steps = new (string Title, GenericSetup Setup, bool Install, bool Uninstall, Action<DirectoryInfo> StartInstall)[]
            {
                ("RMS", c.RmsSetup, c.RmsSetup.Install, c.RmsSetup.Uninstall, c.RmsSetup.StartInstall),
                ("SqlScripts", c.SqlScriptsSetup, c.SqlScriptsSetup.Install, c.SqlScriptsSetup.Uninstall, c.SqlScriptsSetup.StartInstall),
                ("Wakeup", c.WakeupSetup, c.WakeupSetup.Install, c.WakeupSetup.Uninstall, c.WakeupSetup.StartInstall),
                ("IisappSetup", c.IisappSetup, c.IisappSetup.Install, c.IisappSetup.Uninstall, c.IisappSetup.StartInstall),
                ("Webserver", c.WebserverSetup, c.WebserverSetup.Install, c.WebserverSetup.Uninstall, c.WebserverSetup.StartInstall),
            };
            var installDir = new DirectoryInfo(installConfig.InstallDir);
            var work = steps.Where(step => step.Uninstall).Select(step => ("Удаление " + step.Title, (Action)(() => step.Setup.StartUninstall())))
                .Concat(steps.Where(step => step.Install).Select(step => ("Установка " + step.Title, (Action)(() => step.StartInstall(installDir)))))
                .ToList();
            btnCancel.Enabled = false;
            progressBar.Maximum = work.Count;
            int errors = 0;
            foreach (var (title, action) in work)
            {
                txtLog.AppendText(title + "... ");
                try
                {
                    await Task.Run(action);
                    txtLog.AppendText("готово" + Environment.NewLine);
                }
                catch (Exception ex)
                {
                    errors++;
                    txtLog.AppendText("ошибка: " + ex.Message + Environment.NewLine);
                }
                progressBar.Value++;
            }
            txtLog.AppendText(errors == 0 ? "Все компоненты обработаны." : string.Format("Ошибок: {0}.", errors));
            btnCancel.Enabled = true;
            btnNext.Enabled = true;
        }
    }
}
