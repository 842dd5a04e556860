namespace Allabex.RemoteMessaging.Setup
{
    using System.Drawing;
    using System.Windows.Forms;


    /// <summary>
    /// Шаг мастера установки: заголовок с описанием, поле шага и кнопки "Далее" и "Отмена".
    /// Общая разметка экранов ReadmeForm, LicenseForm, InstallDirForm и экранов установщика.
    /// </summary>
    public class StepForm : FormBase
    {
        protected Button btnNext;
        protected Button btnCancel;


        public StepForm(ViewConfig viewConfig, string title, string description)
            : base()
        {
            SuspendLayout();
            var header = new Panel { Dock = DockStyle.Top, Height = 60, BackColor = Color.White };
            header.Controls.Add(new Label { Text = title, Font = new Font(Font, FontStyle.Bold), Location = new Point(12, 10), Size = new Size(410, 18) });
            header.Controls.Add(new Label { Text = description, Location = new Point(24, 30), Size = new Size(400, 28) });
            header.Controls.Add(new PictureBox { Image = Properties.Resources.Setup48x48Image, Location = new Point(437, 6), Size = new Size(48, 48) });
            var line = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new Point(0, 333), Size = new Size(497, 2), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            btnCancel = new Button { Text = "Отмена", Location = new Point(303, 346), Size = new Size(88, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnNext = new Button { Text = "Далее >", Location = new Point(397, 346), Size = new Size(88, 24), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnCancel.Click += (s, e) => CloseForm(DialogResult.Cancel, true);
            btnNext.Click += (s, e) => OnNext();
            Controls.AddRange(new Control[] { header, line, btnNext, btnCancel });
            AcceptButton = btnNext;
            // Sized as the designer forms (IisForm) are, so that under another font scaling (Mono)
            // the size handed on through ViewConfig fits them.
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(497, 382);
            ResumeLayout(false);

            InitializeView(viewConfig);
        }

        /// <summary>
        /// Поле шага под заголовком, над кнопками.
        /// </summary>
        protected Rectangle Body
        {
            get { return new Rectangle(12, 70, 473, 255); }
        }

        /// <summary>
        /// "Далее": по умолчанию закрывает шаг с OK.
        /// </summary>
        protected virtual void OnNext()
        {
            CloseForm(DialogResult.OK, false);
        }
    }
}
