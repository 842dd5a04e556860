/*
 * Holds one DialogResult value through a public settable auto-property.
 */
namespace Allabex.RemoteMessaging.Setup
{
    using System.Windows.Forms;
    using System.ServiceProcess;
    using System.Configuration.Install;

    public class FinishConfig
    {
        public DialogResult Result { get; set; }
    }
}
