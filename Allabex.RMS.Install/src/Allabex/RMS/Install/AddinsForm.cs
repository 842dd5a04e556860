using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;

namespace Allabex.RMS.Install
{
    /// <summary>
    /// The add-ins found in the ADDINS folder beside the installer, which are copied into the
    /// install folder.
    /// </summary>
    public class AddinsForm : StepForm
    {
        public AddinsForm(ViewConfig viewConfig, AddinsConfig addinsConfig)
            : base(viewConfig, "Дополнения", "Будут скопированы дополнения из каталога \"" + addinsConfig.DirPath + "\".")
        {
            var lstAddins = new ListBox { Bounds = Body };
            lstAddins.Items.AddRange(addinsConfig.Addins.Keys.OrderBy(name => name).Cast<object>().ToArray());
            if (lstAddins.Items.Count == 0) lstAddins.Items.Add("(дополнения не найдены)");
            Controls.Add(lstAddins);
        }
    }
}
