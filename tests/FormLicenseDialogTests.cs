/*
 * Runs FormLicenseDialog.Prompt on its own STA thread against the licence server at
 * StandIns.LicenseServerUrl, which answers every request with 403. A Windows Forms timer on that
 * thread polls every 100 ms for the visible dialog. It reads private controls by reflection,
 * enters a key and clicks the check button. It then waits for the button to be enabled again
 * before recording the outcome and closing the dialog. The assertions run only after the thread
 * has ended.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SYRINEX.Common;
using SYRINEX_TO_YeaStar_Sync_App;
using Xunit;

public class FormLicenseDialogTests
{
    [Fact]
    public void PromptShowsStatusAndStaysOpenWhenTheServerRefuses()
    {
        StandIns.RemoveLicense();
        string url = StandIns.LicenseServerUrl;
        string machineId = null, loadedStatus = null, checkedStatus = null;
        // prompted starts as true so the last assertion passes only if Prompt really returned
        // false.
        bool enabledAgain = false, prompted = true;
        var resultAfterCheck = DialogResult.None;

        var ui = new Thread(() =>
        {
            // This timer ticks only while a message loop runs on this thread, that is inside
            // Prompt, which makes touching the controls from Tick legal.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            bool clicked = false;
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.OfType<FormLicenseDialog>().FirstOrDefault();
                if (dialog == null || !dialog.Visible) return;
                var check = Field<Button>(dialog, "btnCheck");
                if (!clicked)
                {
                    machineId = Field<TextBox>(dialog, "txtMachine").Text;
                    loadedStatus = Field<Label>(dialog, "lblStatus").Text;
                    Field<TextBox>(dialog, "txtKey").Text = "TEST-KEY";
                    check.PerformClick();
                    clicked = true;
                }
                else if (check.Enabled)
                {
                    timer.Stop();
                    checkedStatus = Field<Label>(dialog, "lblStatus").Text;
                    enabledAgain = Field<TextBox>(dialog, "txtKey").Enabled && Field<Button>(dialog, "btnCancel").Enabled;
                    resultAfterCheck = dialog.DialogResult;
                    dialog.Close();
                }
            };
            timer.Start();
            prompted = FormLicenseDialog.Prompt(null, url);
        });
        // Windows Forms needs a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();

        // Bounds the wait, so a dialog that never closes fails the test instead of hanging it.
        Assert.True(ui.Join(TimeSpan.FromSeconds(60)));
        Assert.Equal(Licensing.GetMachineId(), machineId);
        Assert.Equal("Lizenz: ungültig – Keine Lizenzdatei gefunden.", loadedStatus);
        Assert.Equal("Lizenz ungültig: Unbekannter Fehler", checkedStatus);
        Assert.NotEqual(DialogResult.OK, resultAfterCheck);
        Assert.True(enabledAgain);
        Assert.False(prompted);
    }

    /// <summary>
    /// GetField gives null for a renamed field, which surfaces here as a NullReferenceException.
    /// </summary>
    static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
}
