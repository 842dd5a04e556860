/*
 * Base window that applies title, icon, size and position from a ViewConfig and, on close, writes
 * its final size and position back into that object, so the next window given the same object
 * opens at the same place. A user-initiated close asks for confirmation unless CloseForm was
 * called without it or the user has already answered Yes. InitializeView must run before the form
 * closes, since OnFormClosed writes into the stored config.
 */
namespace Allabex.RemoteMessaging.Setup
{
    using System.Drawing;
    using System.Windows.Forms;
    using System.ServiceProcess;
    using System.Configuration.Install;


    /// <summary>
    /// Форма конфигурации.
    /// </summary>
    public class FormBase : Form
    {
        /// <summary>
        /// Once true, user closes go through without a prompt; only CloseForm with confirm set to
        /// true turns it back to false.
        /// </summary>
        private bool closeEnabled;
        private ViewConfig viewConfig;


        public FormBase()
            : base()
        {
            InitializeComponent();

            Icon = Properties.Resources.Setup16x16Icon;

            // This size is also the minimum, so the window can grow but not shrink below it.
            var formSize = new Size(513, 420);
            MinimumSize = formSize;
            Size = formSize;
            MaximizeBox = false;
            MinimizeBox = false;
            // Manual so that a stored Location is kept; InitializeView switches to centering when
            // no location is stored.
            StartPosition = FormStartPosition.Manual;
            SizeGripStyle = SizeGripStyle.Hide;

            Load += (s, e) => OnFormLoad();
            FormClosing += (s, e) => OnFormClosing(e);
        }

        public virtual void CloseForm(DialogResult dialogResult, bool confirm)
        {
            // Passing confirm as false skips the quit prompt for this close. Set before
            // DialogResult, since Mono raises the closing events as soon as it is set and, when
            // that close is cancelled, resets it to None: the answer given then stands.
            closeEnabled = !confirm;
            DialogResult = dialogResult;

            if (DialogResult != DialogResult.None)
                Close();
        }

        protected virtual void InitializeView(ViewConfig viewConfig)
        {
            this.viewConfig = viewConfig;

            if (viewConfig.Text != null)
                Text = viewConfig.Text;

            if (viewConfig.Icon != null)
                Icon = viewConfig.Icon;

            if (viewConfig.Size != null)
                Size = viewConfig.Size.Value;

            if (viewConfig.Location == null)
                StartPosition = FormStartPosition.CenterScreen;
            else
                Location = viewConfig.Location.Value;
        }

        protected virtual void OnFormLoad()
        {
        }

        /// <summary>
        /// Closes for other reasons pass unchecked. No is the default button, and answering No
        /// leaves closeEnabled false, so the close is cancelled and the next attempt asks again.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                if (!closeEnabled)
                {
                    DialogResult result = MessageBox.Show(
                        "Вы хотите выйти из программы установки?",
                        "Внимание!",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2);

                    if (result == DialogResult.Yes)
                        closeEnabled = true;
                }

                e.Cancel = !closeEnabled;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            viewConfig.Size = Size;
            viewConfig.Location = Location;
        }

        private void InitializeComponent()
        {
        }
    }
}
