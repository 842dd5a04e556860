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
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                DataSource = wakeupConfig.Wakeups,
            };
            grid.DataError += (s, e) => MessageBox.Show("Неверное значение: " + e.Exception.Message, "Внимание!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Rows are added and removed by these buttons: the grid's own new row fails under Mono.
            var btnAdd = new Button { Text = "Добавить", Location = new Point(Body.X, btnCancel.Top), Size = btnCancel.Size, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            var btnDelete = new Button { Text = "Удалить", Location = new Point(btnAdd.Right + 6, btnCancel.Top), Size = btnCancel.Size, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
            btnAdd.Click += (s, e) => { wakeupConfig.Wakeups.Add(new Wakeup()); grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[0]; grid.Focus(); };
            btnDelete.Click += (s, e) => { if (grid.CurrentRow != null) wakeupConfig.Wakeups.RemoveAt(grid.CurrentRow.Index); };
            Controls.AddRange(new Control[] { grid, btnAdd, btnDelete });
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
