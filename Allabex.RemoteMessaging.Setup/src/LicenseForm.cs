namespace Allabex.RemoteMessaging.Setup
{
    using System.Drawing;
    using System.Windows.Forms;


    /// <summary>
    /// Экран лицензионного соглашения: показывает License.rtf; "Далее" доступна только после
    /// согласия с его условиями.
    /// </summary>
    public class LicenseForm : StepForm
    {
        public LicenseForm(ViewConfig viewConfig, LicenseConfig licenseConfig)
            : base(viewConfig, "Лицензионное соглашение", "Прочтите условия лицензионного соглашения.")
        {
            var body = Body;
            var rtbLicense = new RichTextBox { Bounds = new Rectangle(body.X, body.Y, body.Width, body.Height - 50), ReadOnly = true };
            rtbLicense.Rtf = licenseConfig.ReadLicenseFile();
            var rbAccept = new RadioButton { Text = "Я принимаю условия лицензионного соглашения", Location = new Point(body.X, body.Bottom - 46), Size = new Size(body.Width, 20) };
            var rbDecline = new RadioButton { Text = "Я не принимаю условия лицензионного соглашения", Location = new Point(body.X, body.Bottom - 24), Size = new Size(body.Width, 20), Checked = true };
            btnNext.Enabled = false;
            rbAccept.CheckedChanged += (s, e) => btnNext.Enabled = rbAccept.Checked;
            Controls.AddRange(new Control[] { rtbLicense, rbAccept, rbDecline });
        }
    }
}
