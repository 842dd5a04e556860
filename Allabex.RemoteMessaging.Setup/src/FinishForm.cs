namespace Allabex.RemoteMessaging.Setup
{
    using System.Drawing;
    using System.Windows.Forms;


    /// <summary>
    /// Последний экран программы установки: сообщает, завершена установка или прервана.
    /// </summary>
    public class FinishForm : FormBase
    {
        private Label lblResult;
        private Button btnFinish;


        public FinishForm(ViewConfig viewConfig, FinishConfig finishConfig)
            : base()
        {
            InitializeComponent();
            InitializeView(viewConfig);

            // OK и Yes (шаг пропущен) считаются успешным завершением, остальное - прерыванием.
            bool completed = finishConfig.Result == DialogResult.OK || finishConfig.Result == DialogResult.Yes;
            lblResult.Text = completed
                ? "Установка успешно завершена."
                : "Установка была прервана.";
        }

        private void InitializeComponent()
        {
            SuspendLayout();
            lblResult = new Label
            {
                Location = new Point(12, 12),
                Size = new Size(473, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom
            };
            btnFinish = new Button
            {
                Text = "Готово",
                Location = new Point(410, 345),
                Size = new Size(75, 23),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnFinish.Click += (s, e) => CloseForm(DialogResult.OK, false);

            Controls.Add(lblResult);
            Controls.Add(btnFinish);
            AcceptButton = btnFinish;
            // As in StepForm.
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(497, 382);
            ResumeLayout(false);
        }
    }
}
