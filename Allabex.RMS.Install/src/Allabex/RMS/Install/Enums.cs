/*
 * Declares InstanceMode, with First and Update, and SetupKind, with IIS and SVC.
 */
using WindowsInstaller;
using System.Windows.Forms;
using System.Security.Principal;
using System.Net.NetworkInformation;
using Allabex.RMS.Install;

namespace Allabex.RMS.Install
{
    public enum InstanceMode
    { First, Update }

    public enum SetupKind
    {
        IIS, SVC
    }
}
