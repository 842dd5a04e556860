using System.Drawing;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup.Properties;

namespace Allabex.RemoteMessaging.Setups.DatabaseSetup
{
    /// <summary>
    /// Общая разметка шагов мастера: заголовок с картинкой, разделитель и кнопки "Отмена", "Далее".
    /// </summary>
    internal static class StepLayout
    {
        /// <summary>
        /// Добавить на форму заголовок, разделитель и кнопки.
        /// </summary>
        public static void AddFrame(Form form, string title, string text, Button btnCancel, Button btnNext)
        {
            Panel panel = new Panel { BackColor = SystemColors.Window, Dock = DockStyle.Top, Size = new Size(497, 71) };
            panel.Controls.Add(new Label
            {
                AutoSize = true,
                Font = new Font("MS Reference Sans Serif", 11.25F, FontStyle.Bold),
                Location = new Point(12, 12),
                Text = title
            });
            panel.Controls.Add(new Label
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(12, 34),
                Size = new Size(425, 30),
                Text = text
            });
            panel.Controls.Add(new PictureBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Location = new Point(443, 11),
                Size = new Size(48, 48),
                Image = Resources.Setup48x48Image
            });
            form.Controls.Add(panel);

            form.Controls.Add(new Label
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BorderStyle = BorderStyle.Fixed3D,
                Location = new Point(0, 333),
                Size = new Size(497, 2)
            });

            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Location = new Point(303, 346);
            btnCancel.Size = new Size(88, 24);
            btnCancel.Text = "Отмена";
            btnNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnNext.Location = new Point(397, 346);
            btnNext.Size = new Size(88, 24);
            btnNext.Text = "Далее >";
            form.Controls.Add(btnCancel);
            form.Controls.Add(btnNext);
        }

        /// <summary>
        /// Добавить подпись и поле ввода строкой формы.
        /// </summary>
        public static void AddField(Form form, string text, Control input, int top)
        {
            form.Controls.Add(new Label { AutoSize = true, Location = new Point(12, top + 3), Text = text });
            input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            input.Location = new Point(150, top);
            input.Size = new Size(315, 20);
            form.Controls.Add(input);
        }
    }
}
