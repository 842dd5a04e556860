using System.Drawing;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// Earlier installed instances: update the selected one (its settings and licence are carried
    /// over) or install a new instance beside them.
    /// </summary>
    public class InstanceForm : StepForm
    {
        private InstanceConfig instanceConfig;
        private ListBox lstInstances;
        private RadioButton rbUpdate;

        public InstanceForm(ViewConfig viewConfig, InstanceConfig instanceConfig)
            : base(viewConfig, "Установленные экземпляры", "Найдены установленные экземпляры программы.")
        {
            this.instanceConfig = instanceConfig;
            var body = Body;
            lstInstances = new ListBox { Location = new Point(body.X, body.Y), Size = new Size(body.Width, body.Height - 60) };
            lstInstances.Items.AddRange(instanceConfig.Instances.ToArray());
            if (lstInstances.Items.Count > 0) lstInstances.SelectedIndex = 0;
            rbUpdate = new RadioButton { Text = "Обновить выбранный экземпляр", Location = new Point(body.X, body.Bottom - 50), Size = new Size(body.Width, 20), Checked = true };
            var rbNew = new RadioButton { Text = "Установить новый экземпляр", Location = new Point(body.X, body.Bottom - 26), Size = new Size(body.Width, 20) };
            Controls.AddRange(new Control[] { lstInstances, rbUpdate, rbNew });
        }

        protected override void OnNext()
        {
            bool update = rbUpdate.Checked && lstInstances.SelectedItem != null;
            instanceConfig.SelectedInstance = update ? (Instance)lstInstances.SelectedItem : null;
            instanceConfig.Mode = update ? InstanceMode.Update : InstanceMode.First;
            base.OnNext();
        }
    }
}
