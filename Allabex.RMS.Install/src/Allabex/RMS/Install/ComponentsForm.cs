using System;
using System.Drawing;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;
using WixSharp.UI;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// Choice of the components: a ticked package that is not installed is to be installed, an
    /// installed one left unticked is to be removed. The kind (IIS application or web server
    /// service) decides which of the two web packages can be ticked.
    /// </summary>
    public class ComponentsForm : StepForm
    {
        private ComponentsConfig componentsConfig;
        private CheckBox chbRms, chbSqlScripts, chbWakeup, chbIisapp, chbWebserver;
        private RadioButton rbIis, rbSvc;

        public ComponentsForm(ViewConfig viewConfig, ComponentsConfig componentsConfig)
            : base(viewConfig, "Компоненты", "Отметьте компоненты для установки; снятая отметка удаляет установленный компонент.")
        {
            this.componentsConfig = componentsConfig;
            var body = Body;
            int y = body.Y;
            chbRms = AddComponent("Интеграционная шина (RMS)", componentsConfig.RmsSetup, ref y);
            chbSqlScripts = AddComponent("Скрипты базы данных", componentsConfig.SqlScriptsSetup, ref y);
            chbWakeup = AddComponent("Служба Wakeup (Ping)", componentsConfig.WakeupSetup, ref y);
            rbIis = new RadioButton { Text = "Приложение IIS", Location = new Point(body.X, y + 10), Size = new Size(200, 20), Checked = componentsConfig.SetupKind == SetupKind.IIS };
            rbSvc = new RadioButton { Text = "Служба веб-сервера", Location = new Point(body.X + 230, y + 10), Size = new Size(200, 20), Checked = componentsConfig.SetupKind == SetupKind.SVC };
            Controls.AddRange(new Control[] { rbIis, rbSvc });
            y += 36;
            chbIisapp = AddComponent("Установка приложения IIS", componentsConfig.IisappSetup, ref y);
            chbWebserver = AddComponent("Веб-сервер", componentsConfig.WebserverSetup, ref y);
            rbIis.CheckedChanged += (s, e) => OnKindChanged();
            OnKindChanged();
        }

        private CheckBox AddComponent(string title, GenericSetup setup, ref int y)
        {
            bool installed = setup.IsCurrentlyInstalled;
            var checkBox = new CheckBox { Text = title + (installed ? " (установлен)" : ""), Checked = installed, Location = new Point(Body.X, y), Size = new Size(Body.Width, 22) };
            Controls.Add(checkBox);
            y += 26;
            return checkBox;
        }

        private void OnKindChanged()
        {
            chbIisapp.Enabled = rbIis.Checked;
            chbWebserver.Enabled = rbSvc.Checked;
            if (!chbIisapp.Enabled) chbIisapp.Checked = false;
            if (!chbWebserver.Enabled) chbWebserver.Checked = false;
        }

        protected override void OnNext()
        {
            var c = componentsConfig;
            c.SetupKind = rbIis.Checked ? SetupKind.IIS : SetupKind.SVC;
            c.RmsSetup.Install = Choose(chbRms, c.RmsSetup, out bool uninstall); c.RmsSetup.Uninstall = uninstall;
            c.SqlScriptsSetup.Install = Choose(chbSqlScripts, c.SqlScriptsSetup, out uninstall); c.SqlScriptsSetup.Uninstall = uninstall;
            c.WakeupSetup.Install = Choose(chbWakeup, c.WakeupSetup, out uninstall); c.WakeupSetup.Uninstall = uninstall;
            c.IisappSetup.Install = Choose(chbIisapp, c.IisappSetup, out uninstall); c.IisappSetup.Uninstall = uninstall;
            c.WebserverSetup.Install = Choose(chbWebserver, c.WebserverSetup, out uninstall); c.WebserverSetup.Uninstall = uninstall;
            base.OnNext();
        }

        /// <summary>
        /// Install when ticked and not installed; uninstall when installed and unticked.
        /// </summary>
        private static bool Choose(CheckBox checkBox, GenericSetup setup, out bool uninstall)
        {
            bool installed = setup.IsCurrentlyInstalled;
            uninstall = installed && !checkBox.Checked;
            return !installed && checkBox.Checked;
        }
    }
}
