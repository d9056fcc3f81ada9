/*
 * Drives the standards-import tab through the harness. Clicking import before a source model is
 * chosen only shows a prompt. A queued path then feeds the source picker, one option group is
 * unchecked, and the import runs. The import log and the reopened document are then checked,
 * confirming the imported elements and the restored source path.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;

namespace VALVINO.Tests;

public class Tab3Tests
{
    /// <summary>
    /// Depth-first search of the child controls for the first one of type T with exactly this Text;
    /// yields null when nothing matches, which surfaces as a NullReferenceException at the caller.
    /// </summary>
    static T Find<T>(Control root, string text) where T : Control =>
        root.Controls.Cast<Control>().Select(c => c is T t && c.Text == text ? t : Find<T>(c, text)).FirstOrDefault(c => c != null)!;

    [Fact]
    public void ImportsCheckedStandardsFromClosedModelKeepingExistingNames()
    {
        using var h = new Harness(tab: 3);
        Button import = Find<Button>(h.Form, "IMPORTA STANDARD");
        import.PerformClick();
        Assert.Equal("Seleziona prima un modello RVT sorgente.", h.Dialogs.Last());

        // The queued path is what the picker click receives, so it must be enqueued before the
        // click.
        h.Files.Enqueue(h.PathOf("standard.rvt"));
        Find<Button>(h.Form, "Seleziona modello RVT sorgente").PerformClick();
        TextBox source = h.Get<TextBox>("txtStandardsSource");
        Assert.Equal(h.PathOf("standard.rvt"), source.Text);
        var groups = h.Get<CheckedListBox>("clbStandardsOptions");
        // Unchecking view filters is why the log has no filter line and no ParameterFilterElement
        // exists after reopening.
        groups.SetItemChecked(groups.Items.IndexOf("Filtri vista"), false);
        import.PerformClick();

        Assert.Equal("Standard importati correttamente.", h.Dialogs.Last());
        // The log is the only multiline TextBox beside the source box, with one line per checked
        // group.
        Assert.Equal(new[]
        {
            "Materiali: importati/aggiornati 2 elementi", "Retini / fill pattern: importati/aggiornati 1 elementi",
            "Pattern linee: importati/aggiornati 1 elementi", "Tipi testo: importati/aggiornati 1 elementi",
            "Tipi quota: importati/aggiornati 1 elementi", "Tipi regioni riempite: importati/aggiornati 1 elementi",
            "Tipi vista: importati/aggiornati 1 elementi",
        }, source.Parent.Controls.OfType<TextBox>().Single(t => t.Multiline).Lines);

        h.Reopen(3);
        Assert.Equal(new[] { "Calcestruzzo", "Laterizio", "Legno di rovere" }, h.All<Material>().Select(m => m.Name).OrderBy(n => n));
        Assert.Equal(2, h.All<TextNoteType>().Count);
        // Single proves the imported view type named "Pianta pavimento" is not duplicated.
        Assert.Single(h.All<ViewFamilyType>(), v => v.Name == "Pianta pavimento");
        Assert.Contains(h.All<ViewFamilyType>(), v => v.Name == "Pianta dettaglio");
        Assert.Empty(h.All<ParameterFilterElement>());
        Assert.Equal(h.PathOf("standard.rvt"), h.Get<TextBox>("txtStandardsSource").Text);
    }
}
