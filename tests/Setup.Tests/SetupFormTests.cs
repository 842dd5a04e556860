/*
 * Checks the finish form in two ways: its label text for each dialog result, and its closing
 * behaviour. A WinForms timer ticking inside the modal loop closes the confirmation prompt without
 * answering Yes, then closes the form without asking.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Allabex.RemoteMessaging.Setup;
using Xunit;

public class SetupFormTests
{
    /// <summary>
    /// All label texts are joined, so a word can be found whichever label holds it.
    /// </summary>
    static string FinishText(DialogResult result)
    {
        using (var form = new FinishForm(new ViewConfig(), new FinishConfig { Result = result }))
            return string.Join(" ", form.Controls.OfType<Label>().Select(l => l.Text));
    }

    [Fact]
    public void FinishScreenTellsCompletedOrInterrupted()
    {
        // OK and Yes should read as completed, while Cancel and No should read as interrupted.
        Assert.Contains("завершена", FinishText(DialogResult.OK));
        Assert.Contains("завершена", FinishText(DialogResult.Yes));
        Assert.Contains("прервана", FinishText(DialogResult.Cancel));
        Assert.Contains("прервана", FinishText(DialogResult.No));
    }

    [Fact]
    public void UserCloseAsksAndStaysOpenWhenDeclinedWhileCloseFormWithoutConfirmCloses()
    {
        var view = new ViewConfig { Text = "Test", Location = new Point(30, 40) };
        using (var form = new FinishForm(view, new FinishConfig { Result = DialogResult.OK }))
        {
            bool prompted = false, openAfterDecline = false;
            int step = 0;
            var timer = new Timer { Interval = 300 };
            // Each tick runs on the UI thread inside ShowDialog. Any open form other than this one
            // is taken to be the prompt.
            timer.Tick += (s, e) =>
            {
                var prompt = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (prompt != null)
                {
                    prompted |= prompt.Text == "Внимание!";
                    prompt.Close();                           // the prompt is not answered "Yes"
                    return;
                }
                // step counts only ticks with no prompt open. Tick 1 asks for a confirming close,
                // and the next prompt-free tick, after the prompt was declined, records visibility
                // and closes without asking.
                step++;
                if (step == 1)
                    // a close that asks first, once this tick has returned
                    form.BeginInvoke(new System.Action(() => form.CloseForm(DialogResult.OK, true)));
                else
                {
                    timer.Stop();
                    openAfterDecline = form.Visible;
                    // Closing with Abort and no confirmation ends ShowDialog with Abort as its
                    // result.
                    form.CloseForm(DialogResult.Abort, false);
                }
            };
            timer.Start();
            DialogResult result = form.ShowDialog();
            timer.Stop();

            Assert.True(prompted);
            Assert.True(openAfterDecline);
            Assert.Equal(DialogResult.Abort, result);
            // Closing writes the form's location and size back into the ViewConfig, which is why
            // both values are checked.
            Assert.Equal(new Point(30, 40), view.Location);
            Assert.Equal(form.Size, view.Size);
        }
    }
}
