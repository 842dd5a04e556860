/*
 * Third wizard step: it creates the database if needed and runs the chosen scripts on a background
 * thread while the form shows progress. Execute runs a DatabaseManager on that thread and posts
 * every status text and script event to the form's thread with BeginInvoke. OnScriptExecute adds a
 * row for a script, and OnScriptExecuteCompleted updates the last row and advances the bar.
 * OnCompleted ends the run and enables the buttons again. Until then the Cancel and Next buttons
 * are disabled and closing is refused.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Шаг 3 мастера: создание базы данных и выполнение скриптов с отображением хода работы.
    /// </summary>
    public class Step3Form : StepForm
    {
        private DatabaseConfig dbConfig;
        // True while the database work runs; the form does not close until it ends.
        private bool executing;

        private Label lblStatus;
        private ProgressBar progressBar;
        private ListView lvScripts;
        private TextBox txtError;

        public Step3Form(ViewConfig viewConfig, DatabaseConfig dbConfig)
            : base(viewConfig, "Установка базы данных", "Создание базы данных и выполнение скриптов.")
        {
            InitializeComponent();
            this.dbConfig = dbConfig;
        }

        protected override void OnFormLoad()
        {
            // One bar step for each script.
            progressBar.Maximum = dbConfig.SqlScripts.Count;
            btnCancel.Enabled = false;
            btnNext.Enabled = false;
            // Set before the thread starts so that closing is refused from the start. The thread
            // is a background thread, so it does not keep the process running on exit.
            executing = true;

            // Работа идет в отдельном потоке, события передаются в поток формы
            new Thread(Execute) { IsBackground = true }.Start();
        }

        private void Execute()
        {
            try
            {
                // The manager is built, used and disposed on the worker thread.
                using (DatabaseManager manager = new DatabaseManager(dbConfig))
                {
                    // The events come on the worker thread; BeginInvoke queues each handler on the
                    // form's thread without waiting, and queued calls run in the order they were
                    // posted.
                    manager.ScriptExecute += (s, e) => BeginInvoke(new Action(() => OnScriptExecute(e)));
                    manager.ScriptExecuteCompleted += (s, e) => BeginInvoke(new Action(() => OnScriptExecuteCompleted(e)));

                    ShowStatus("Проверка базы данных...");
                    // The database is created only when missing; an existing one is kept and the
                    // scripts run against it.
                    if (!manager.DatabaseExists())
                    {
                        ShowStatus(string.Format("Создание базы данных \"{0}\"...", dbConfig.Database));
                        manager.CreateDatabase();
                    }

                    ShowStatus("Выполнение скриптов...");
                    manager.ExecuteScripts(dbConfig.SqlScripts);
                }
                // Posted after the manager is disposed and after every event was queued, so the
                // rows are final before the completion handler runs.
                BeginInvoke(new Action(() => OnCompleted(null)));
            }
            catch (Exception error)
            {
                // Any exception from the check, the creation, the scripts or disposing the manager
                // ends the run here.
                BeginInvoke(new Action(() => OnCompleted(error)));
            }
        }

        private void ShowStatus(string text)
        {
            BeginInvoke(new Action(() => lblStatus.Text = text));
        }

        private void OnScriptExecute(ScriptExecuteEventArgs args)
        {
            lvScripts.Items.Add(new ListViewItem(new[] { args.FileName, "выполняется..." }));
        }

        private void OnScriptExecuteCompleted(ScriptExecuteEventArgs args)
        {
            // Updates the row added by the matching OnScriptExecute; queue order means that row is
            // always the last one.
            ListViewItem item = lvScripts.Items[lvScripts.Items.Count - 1];
            item.SubItems[1].Text = args.Error == null ? "выполнен" : "ошибка";
            // Setting Value above Maximum throws, so the value is capped: with Maximum 2, a third
            // completion leaves the bar at 2.
            progressBar.Value = Math.Min(progressBar.Value + 1, progressBar.Maximum);
        }

        /// <summary>
        /// Next is enabled only on success; after an error only Cancel is left.
        /// </summary>
        private void OnCompleted(Exception error)
        {
            executing = false;
            btnCancel.Enabled = true;
            if (error == null)
            {
                lblStatus.Text = "База данных готова, все скрипты выполнены.";
                btnNext.Enabled = true;
            }
            else
            {
                // Изменения скриптов отменены менеджером
                lblStatus.Text = "Ошибка, изменения скриптов отменены:";
                txtError.Text = error.Message;
                txtError.Visible = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Every close is refused while the work runs, including closing the window from its
            // title bar.
            if (executing)
                e.Cancel = true;
            else
                base.OnFormClosing(e);
        }

        private void InitializeComponent()
        {
            lblStatus = new Label { AutoSize = true, Location = new Point(12, 86) };
            progressBar = new ProgressBar
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(12, 108),
                Size = new Size(473, 20)
            };
            lvScripts = new ListView
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                FullRowSelect = true,
                Location = new Point(12, 136),
                Size = new Size(473, 110),
                View = View.Details
            };
            lvScripts.Columns.Add("Скрипт", 180);
            lvScripts.Columns.Add("Результат", 270);
            txtError = new TextBox
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.Red,
                Location = new Point(12, 252),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Size = new Size(473, 72),
                Visible = false
            };

            SuspendLayout();
            Controls.Add(lblStatus);
            Controls.Add(progressBar);
            Controls.Add(lvScripts);
            Controls.Add(txtError);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
