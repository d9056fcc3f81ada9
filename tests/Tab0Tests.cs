/*
 * Tests the Assegna Parametri tab (tab 0). A shared-parameter TXT must be loaded before a CSV of
 * category and parameter pairs. The CSV binds matching parameters to those categories, and the
 * bindings survive saving and reopening the document. The reset button removes every binding, but
 * only after the prompt is confirmed. LoadTxtAndCsv is the common setup and keeps that
 * TXT-then-CSV order.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;

namespace VALVINO.Tests;

public class Tab0Tests
{
    static void LoadTxtAndCsv(Harness h)
    {
        // Queued paths are handed to the file prompts in order, one per click.
        h.Files.Enqueue(h.PathOf("parametri_condivisi.txt"));
        h.Click("BtnShared_Click");
        h.Files.Enqueue(h.PathOf("parametri.csv"));
        h.Click("BtnCsv_Click");
    }

    [Fact]
    public void SharedParameterTxtIsLoadedBeforeTheCsv()
    {
        using var h = new Harness();
        h.Click("BtnCsv_Click");
        // With no TXT loaded, the CSV button is refused before any file is asked for.
        Assert.Equal("Carica prima il TXT", h.Dialogs.Single());

        h.Files.Enqueue(h.PathOf("parametri.csv"));
        h.Click("BtnShared_Click");
        h.Files.Enqueue(h.PathOf("parametri.csv"));
        // A CSV passed as the TXT is first accepted with "TXT caricato correttamente". The file is
        // only rejected as an invalid shared-parameter TXT at the CSV step. Skip(1) drops the
        // earlier refusal message.
        h.Click("BtnCsv_Click");
        Assert.Equal(new[] { "TXT caricato correttamente", "File TXT parametri condivisi non valido." }, h.Dialogs.Skip(1));

        h.Files.Enqueue(h.PathOf("parametri_condivisi.txt"));
        h.Click("BtnShared_Click");
        // A valid TXT becomes the application's shared parameters file.
        Assert.Equal(h.PathOf("parametri_condivisi.txt"), h.Doc.Application.SharedParametersFilename);
    }

    [Fact]
    public void CsvBindsMatchingSharedParametersInTheSavedModel()
    {
        using var h = new Harness();
        LoadTxtAndCsv(h);

        var grid = h.Get<DataGridView>("grid");
        Assert.Equal(10, grid.Rows.Count);
        Assert.Equal(new[] { "Scale", "Muri" }, grid.Rows.Cast<DataGridViewRow>()
            .Where(r => (string)r.Cells[3].Value == "ERRORE").Select(r => (string)r.Cells[0].Value));
        Assert.Equal("Muri / Codice WBS", grid.Rows[0].Cells[2].Value);
        Assert.NotNull(h.All<Wall>().First().LookupParameter("Codice WBS"));
        // Binding is per category, so furniture instances do not get the wall parameter.
        Assert.Null(h.All<FamilyInstance>().First(i => i.Category.Name == "Arredi").LookupParameter("Codice WBS"));

        // "Bordi solaio" names the slab edges, not the floors.
        h.Files.Enqueue(h.Write("bordi.csv", "Categoria;Parametro", "Bordi solaio;Fase"));
        h.Click("BtnCsv_Click");
        Assert.Equal("Bordi solaio / Fase", grid.Rows[0].Cells[2].Value);

        h.Form.Close();
        h.Doc.Save();
        // The form is closed before saving, then the document is reopened from disk. This proves
        // the bindings are stored in the file, not only in the open document.
        Document saved = h.App.OpenDocumentFile(h.Doc.PathName);
        Assert.NotNull(new FilteredElementCollector(saved).OfClass(typeof(Wall)).First().LookupParameter("Area netta"));
    }

    [Fact]
    public void EliminaAssociazioneRemovesTheBindingsOnlyWhenConfirmed()
    {
        using var h = new Harness();
        LoadTxtAndCsv(h);
        h.Reopen(0);

        // Answer is the reply given to the confirmation prompt. No must leave every binding in
        // place.
        h.Answer = DialogResult.No;
        h.Click("BtnResetAssignments_Click");
        Assert.NotNull(h.All<Wall>().First().LookupParameter("Codice WBS"));

        h.Answer = DialogResult.Yes;
        h.Click("BtnResetAssignments_Click");
        Assert.Null(h.All<Wall>().First().LookupParameter("Codice WBS"));
        // An iterator with no first element means ParameterBindings is empty.
        Assert.False(h.Doc.ParameterBindings.ForwardIterator().MoveNext());
        Assert.Empty(h.Get<DataGridView>("grid").Rows);
        h.Reopen(0);
        // Reopening the window after the reset must not bind the parameters again.
        Assert.False(h.Doc.ParameterBindings.ForwardIterator().MoveNext());
    }
}
