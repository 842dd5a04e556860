/*
 * Runs the setup wizard: it loads an IIS configuration from the working directory and overrides it
 * with fixed defaults. It lets the user edit it in IisForm, and creates the application and its
 * pool only when that dialog returns OK. FinishForm is shown afterwards whatever the outcome and
 * receives the dialog result. Unhandled UI-thread exceptions go to a handler that lets the user
 * continue or quit.
 */
using System;
using System.Windows.Forms;

using Allabex.RemoteMessaging.Setup;
using Allabex.RemoteMessaging.Setup.Properties;

namespace Allabex.RemoteMessaging.Setups.IisappSetup {
    public static class Program {

        [STAThread]
        static void Main() {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The exception mode must be set before any form is created, so that the
            // ThreadException handler below receives UI-thread exceptions.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += Application_ThreadException;

            var viewConfig = new ViewConfig() { Text = "IIS Application Setup" };

            IisConfig iisConfig = DefaultRMS();

            DialogResult result;
            using(IisForm setupForm = new IisForm(viewConfig, iisConfig)) {
                 result = setupForm.ShowDialog();
            }

            // The same iisConfig instance that was handed to the form is passed here.
            if(result == DialogResult.OK) IisExtensions.CreateAppAndPool(IIS.Curent, iisConfig);

            var finishConfig = new FinishConfig() { Result = result };

            using(var finishForm = new FinishForm(viewConfig, finishConfig)) {

                finishForm.ShowDialog();
            }   
        }

        static IisConfig DefaultRMS() {

            // Whatever Open loaded for these three settings is replaced by the fixed values below.
            IisConfig iis = IisConfig.Open(Environment.CurrentDirectory);
            iis.VirtualPath = "AppName";
            iis.AppPool = "AppName Pool";
            iis.DefaultPage = "default.aspx";

            return iis;
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {

            string appMessage = "В процессе установки возникла ошибка:" + Environment.NewLine + e.Exception.ToString() +
                                Environment.NewLine + Environment.NewLine + "Продолжить установку?";

            DialogResult dialogResult = MessageBox.Show(appMessage, "Ошибка!", MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);

            // Yes returns and lets setup carry on after the error, while No ends the message loop.
            if(dialogResult == DialogResult.No) {

                Application.Exit();
            }
        }
    }
}
