/*
 * Second wizard step: the user builds the ordered list of SQL script files held in the shared
 * DatabaseConfig. OnFormLoad lists the names of the scripts already there. The buttons add files
 * through a file dialog, remove the selected entry or move it up or down. OnNext replaces
 * dbConfig.SqlScripts with one file script for each list entry, in list order, and sets no script
 * text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Шаг 2 мастера: выбор файлов скриптов SQL и порядка их выполнения.
    /// </summary>
    public class Step2Form : StepForm
    {
        private DatabaseConfig dbConfig;
        /// <summary>
        /// Used only for the folder the file dialog opens in.
        /// </summary>
        private InstallConfig installConfig;

        private ListBox lstScripts;
        private Button btnAdd;
        private Button btnRemove;
        private Button btnUp;
        private Button btnDown;

        public Step2Form(ViewConfig viewConfig, DatabaseConfig dbConfig, InstallConfig installConfig)
            : base(viewConfig, "Скрипты базы данных", "Выберите файлы скриптов SQL; они выполняются в порядке списка.")
        {
            InitializeComponent();
            this.dbConfig = dbConfig;
            this.installConfig = installConfig;
        }

        protected override void OnFormLoad()
        {
            // Only names are shown, so text-only scripts come back as file scripts after OnNext.
            foreach (SqlScript script in dbConfig.SqlScripts)
                lstScripts.Items.Add(script.Name);
        }

        protected override void OnNext()
        {
            // Скрипты выполняются в порядке списка
            dbConfig.SqlScripts.Clear();
            // Duplicate entries are kept, and an empty list leaves SqlScripts empty without
            // blocking Next.
            foreach (string fileName in lstScripts.Items)
                dbConfig.SqlScripts.Add(new SqlScript { Name = fileName, IsFile = true });

            CloseForm(DialogResult.OK, false);
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Выберите файлы скриптов SQL";
                dialog.Filter = "Скрипты SQL (*.sql)|*.sql|Все файлы (*.*)|*.*";
                dialog.Multiselect = true;
                dialog.InitialDirectory = installConfig.InstallDir;

                if (dialog.ShowDialog() == DialogResult.OK)
                    lstScripts.Items.AddRange(dialog.FileNames);
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and then nothing is removed.
            if (lstScripts.SelectedIndex >= 0)
                lstScripts.Items.RemoveAt(lstScripts.SelectedIndex);
        }

        /// <summary>
        /// Сдвинуть выбранный скрипт на offset позиций.
        /// </summary>
        private void MoveSelected(int offset)
        {
            int index = lstScripts.SelectedIndex;
            // Ignores moves past either end: with 3 items, index 0 and offset -1 gives -1, and
            // index 2 and offset 1 gives 3, so both return.
            if (index < 0 || index + offset < 0 || index + offset >= lstScripts.Items.Count)
                return;

            object item = lstScripts.Items[index];
            lstScripts.Items.RemoveAt(index);
            lstScripts.Items.Insert(index + offset, item);
            // Selecting the moved item again lets repeated clicks keep moving the same entry.
            lstScripts.SelectedIndex = index + offset;
        }

        private void InitializeComponent()
        {
            lstScripts = new ListBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                HorizontalScrollbar = true,
                IntegralHeight = false,
                Location = new Point(12, 105),
                Size = new Size(379, 215)
            };
            btnAdd = new Button { Location = new Point(397, 105), Text = "Добавить..." };
            btnRemove = new Button { Location = new Point(397, 135), Text = "Удалить" };
            btnUp = new Button { Location = new Point(397, 175), Text = "Вверх" };
            btnDown = new Button { Location = new Point(397, 205), Text = "Вниз" };
            foreach (Button button in new[] { btnAdd, btnRemove, btnUp, btnDown })
            {
                button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                button.Size = new Size(88, 24);
                Controls.Add(button);
            }
            btnAdd.Click += btnAdd_Click;
            btnRemove.Click += btnRemove_Click;
            btnUp.Click += (s, e) => MoveSelected(-1);
            btnDown.Click += (s, e) => MoveSelected(1);

            SuspendLayout();
            Controls.Add(new Label { AutoSize = true, Location = new Point(12, 86), Text = "Скрипты:" });
            Controls.Add(lstScripts);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
