/*
 * Runs the add-in's entry commands through HostRunner against a Revit application object and
 * checks three things: which MainForm tab each command opens, that two commands refuse to run
 * without an open document, and that choices made in the window are stored in the model and read
 * back. The first test needs a polling timer because each command shows its window modally and
 * only returns once that window closes. The third test uses Harness to close and reopen the window
 * on a chosen tab between edits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using RevitHost;
using Xunit;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace VALVINO.Tests;

public class CommandTests
{
    /// <summary>
    /// HostRunner.RunCommand resolves every command by name from this assembly file, the one that
    /// contains MainForm.
    /// </summary>
    static readonly string AddinPath = typeof(MainForm).Assembly.Location;

    [Fact]
    public void EachCommandOpensTheWindowOnItsTab()
    {
        using var h = new Harness();
        var ui = new UIApplication(new RevitApp());
        // An active document is opened first because the second test shows that some commands fail
        // without one.
        ui.OpenAndActivateDocument(h.PathOf("progetto.rvt"));
        var tabs = new List<int>();
        // A WinForms timer ticks on the UI thread, so the modal loop of each command keeps pumping
        // it while RunCommand is blocked. Every 50 ms it records the tab of any modal MainForm and
        // closes it, which lets RunCommand return.
        using var timer = new Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            // The list is copied with ToList because closing a form removes it from OpenForms,
            // which is the collection being enumerated.
            foreach (MainForm f in Application.OpenForms.OfType<MainForm>().Where(f => f.Modal).ToList())
            {
                // The private tabControl field is read through reflection. SelectedIndex is
                // appended in the order the windows appear, which is the order of the command loop
                // below.
                tabs.Add(((TabControl)typeof(MainForm).GetField("tabControl", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)).SelectedIndex);
                f.Close();
            }
        };
        timer.Start();
        // The order of this array matters, because the tabs list is compared position by position
        // at the end.
        foreach (string command in new[] { "OpenAssignParametersCommand", "OpenFillParametersCommand", "OpenSmartLayoutCommand",
                     "OpenStandardsExtractorsCommand", "OpenReviewCommand", "BimComposerCommand", "OpenDeltaCheckerCommand" })
        {
            Assert.Equal(Result.Succeeded, HostRunner.RunCommand(AddinPath, command, ui, out string message));
            Assert.Equal("", message);
        }
        // The five Open… commands land on tabs 0 to 4 in order, BimComposerCommand on tab 0 and
        // OpenDeltaCheckerCommand on tab 3.
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 0, 3 }, tabs);
    }

    [Fact]
    public void BaseCommandsRefuseWithoutDocument()
    {
        // No document is opened on this UIApplication, so there is no active project.
        var ui = new UIApplication(new RevitApp());
        foreach (string command in new[] { "BimComposerCommand", "OpenDeltaCheckerCommand" })
        {
            Assert.Equal(Result.Failed, HostRunner.RunCommand(AddinPath, command, ui, out string message));
            Assert.Equal("Apri un progetto Revit prima di avviare VALVINO BIM Composer.", message);
        }
        // A refused command must not leave a MainForm open.
        Assert.Empty(Application.OpenForms.OfType<MainForm>());
    }

    [Fact]
    public void WindowStateIsSavedInTheModelAndReadBack()
    {
        using var h = new Harness(tab: 1);
        var families = h.Get<CheckedListBox>("clbFamilies");
        // The family is picked by its label so the test does not depend on the list's order. The
        // same string is expected back after the window is reopened.
        string family = families.Items.Cast<string>().First(f => f.Contains("Porta singola"));
        families.SetItemChecked(families.Items.IndexOf(family), true);
        h.Get<ComboBox>("cmbIfcExport").Text = "SI";
        h.Form.SelectComposerTab(3);
        var source = h.Get<TextBox>("txtStandardsSource");
        h.Files.Enqueue(h.PathOf("standard.rvt"));
        // The source picker is the button with this caption next to txtStandardsSource. The queued
        // path is the file it receives.
        source.Parent.Controls.OfType<Button>().First(b => b.Text == "Seleziona modello RVT sorgente").PerformClick();
        h.Get<CheckedListBox>("clbStandardsOptions").SetItemChecked(0, false);
        // Pending messages are pumped so any work queued by the check change finishes before the
        // tab is switched.
        Application.DoEvents();
        h.Form.SelectComposerTab(4);
        h.Files.Enqueue(h.PathOf("parametri.csv"));
        // The requirements CSV loaded here is what the reopened Review tab shows again below.
        h.Click("BtnLoadReviewCsv_Click");

        // Reopened on the Review tab with no family saved: the requirements file comes back.
        h.Reopen(4);
        var review = h.Get<CheckedListBox>("clbReviewFamilies");
        review.SetItemChecked(review.Items.IndexOf("Muri"), true);
        h.Get<Button>("btnLoadReview").PerformClick();
        // A Codice WBS column in the review grid proves the saved requirements file was read back.
        Assert.Contains("Codice WBS", h.Get<DataGridView>("gridReview").Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));

        // Windows that never showed the Compile or Review tab keep those tabs' saved choices.
        h.Reopen(0);
        // The tab-0 window is closed without ever showing tabs 1 or 4, then the window is reopened
        // on tab 1 to read the stored state.
        h.Reopen(1);
        Assert.Equal(new[] { family }, h.Get<CheckedListBox>("clbFamilies").CheckedItems.Cast<string>());
        Assert.Equal("SI", h.Get<ComboBox>("cmbIfcExport").Text);
        Assert.Equal(h.PathOf("standard.rvt"), h.Get<TextBox>("txtStandardsSource").Text);
        // Seven options stay checked and the first one is off, exactly as left before the
        // reopenings.
        Assert.Equal(7, h.Get<CheckedListBox>("clbStandardsOptions").CheckedItems.Count);
        Assert.False(h.Get<CheckedListBox>("clbStandardsOptions").GetItemChecked(0));
        h.Form.SelectComposerTab(4);
        // The Review family check made after the first reopen also survives.
        Assert.Equal(new[] { "Muri" }, h.Get<CheckedListBox>("clbReviewFamilies").CheckedItems.Cast<string>());
    }
}
