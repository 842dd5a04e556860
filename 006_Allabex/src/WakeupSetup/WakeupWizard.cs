using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RemoteMessaging.Setups.WakeupSetup
{
    /// <summary>
    /// The pings of the wakeup service: a row each (URL, interval in seconds) to add, change or
    /// remove; "Далее" closes with OK when every URL is absolute and every interval positive.
    /// </summary>
    public class WakeupWizard : StepForm
    {
        private WakeupConfig wakeupConfig;
        private DataGridView grid;

        public WakeupWizard(ViewConfig viewConfig, WakeupConfig wakeupConfig)
            : base(viewConfig, "Служба Wakeup", "Адреса, которые служба периодически вызывает, и интервал вызова в секундах.")
        {
            this.wakeupConfig = wakeupConfig;
            grid = new DataGridView
            {
                Bounds = Body,
                AutoGenerateColumns = true,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                DataSource = wakeupConfig.Wakeups,
            };
            grid.DataError += (s, e) => MessageBox.Show("Неверное значение: " + e.Exception.Message, "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Controls.Add(grid);
        }

        protected override void OnNext()
        {
            grid.EndEdit();
            if (wakeupConfig.Wakeups.Any(w => !Uri.TryCreate(w.Url, UriKind.Absolute, out Uri url) || w.PingInterval <= 0))
            {
                MessageBox.Show("Укажите для каждого вызова полный адрес и интервал больше нуля.", "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            base.OnNext();
        }
    }
}
