using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;

namespace VALVINO.Tests;

public class Tab0Tests
{
    [Fact]
    public void CsvBindsMatchingSharedParametersAndResetRemovesThem()
    {
        using var h = new Harness();
        h.Files.Enqueue(h.PathOf("parametri_condivisi.txt"));
        h.Click("BtnShared_Click");
        h.Files.Enqueue(h.PathOf("parametri.csv"));
        h.Click("BtnCsv_Click");

        var grid = h.Get<DataGridView>("grid");
        Assert.Equal(10, grid.Rows.Count);
        Assert.Equal(new[] { "Scale", "Muri" }, grid.Rows.Cast<DataGridViewRow>()
            .Where(r => (string)r.Cells[3].Value == "ERRORE").Select(r => (string)r.Cells[0].Value));
        Wall wall = h.All<Wall>().First();
        Assert.NotNull(wall.LookupParameter("Codice WBS"));
        Assert.Null(h.All<FamilyInstance>().First(i => i.Category.Name == "Arredi").LookupParameter("Codice WBS"));

        h.Reopen(0);
        Assert.NotNull(h.All<Wall>().First().LookupParameter("Area netta"));

        h.Answer = DialogResult.Yes;
        h.Click("BtnResetAssignments_Click");
        Assert.Null(h.All<Wall>().First().LookupParameter("Codice WBS"));
        Assert.False(h.Doc.ParameterBindings.ForwardIterator().MoveNext());
    }
}
