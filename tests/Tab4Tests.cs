/*
 * Exercises the Review tab. The Open helper gives wall 1001 a comment inside a transaction and
 * checks the requested families. Requirements come from CSV or IDS files through queued paths and
 * private click handlers, Generate builds the grid, and cells are read by ID and header. The tests
 * cover replacing or keeping requirements depending on the dialog answer, an unreadable IDS,
 * persistence across Reopen, state and cell colouring, XLSX export, and copying an ID from the
 * context menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Xunit;

namespace VALVINO.Tests;

public class Tab4Tests
{
    /// <summary>Opens the window on the Review tab with the given families checked and wall
    /// 1001 given a comment.</summary>
    static Harness Open(params string[] families)
    {
        var h = new Harness(tab: 4);
        // Revit only accepts the parameter write inside a started transaction; committing it means
        // every grid generated later sees "Portante" on 1001.
        using (var t = new Transaction(h.Doc, "setup"))
        {
            t.Start();
            Element wall = h.Doc.GetElement(new ElementId(1001L));
            wall.LookupParameter("Commenti").Set("Portante");
            t.Commit();
        }
        var list = h.Get<CheckedListBox>("clbReviewFamilies");
        // A family name missing from the list gives IndexOf -1, and SetItemChecked then throws
        // ArgumentOutOfRangeException.
        foreach (string f in families) list.SetItemChecked(list.Items.IndexOf(f), true);
        return h;
    }

    static DataGridView Grid(Harness h) => h.Get<DataGridView>("gridReview");
    static string[] Columns(Harness h) => Grid(h).Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText).ToArray();
    /// <summary>
    /// Single throws unless exactly one row carries the ID; the column is located by header
    /// position, and a null value becomes "".
    /// </summary>
    static string Cell(Harness h, string id, string column) => Grid(h).Rows.Cast<DataGridViewRow>()
        .Single(r => (string)r.Cells["ID"].Value == id).Cells[Array.IndexOf(Columns(h), column)].Value?.ToString() ?? "";
    /// <summary>
    /// DoEvents runs any work the click queued on the message loop before the caller asserts.
    /// </summary>
    static void Generate(Harness h) { h.Get<Button>("btnLoadReview").PerformClick(); Application.DoEvents(); }

    [Fact]
    public void RequirementsLoadFromCsvAndIdsAndAreCleared()
    {
        using var h = Open("Muri", "Porta singola");
        h.Files.Enqueue(h.PathOf("requisiti.csv"));
        h.Click("BtnLoadReviewCsv_Click");
        Assert.Equal(new[] { "Famiglia", "Tipo", "Categoria", "ID", "Classe IFC", "Codice WBS", "Commenti", "Larghezza", "Stato" }, Columns(h));
        Assert.Equal("CSV modello dati caricato per la Review.", h.Dialogs.Last());

        // Answering No declines the IDS load, so the nine CSV columns, Larghezza included, remain;
        // answering Yes replaces them with the eight IDS columns, which have no Larghezza.
        h.Answer = DialogResult.No;
        h.Files.Enqueue(h.PathOf("requisiti.ids"));
        h.Click("BtnLoadReviewIds_Click");
        Assert.Equal(9, Grid(h).Columns.Count);
        h.Answer = DialogResult.Yes;
        h.Files.Enqueue(h.PathOf("requisiti.ids"));
        h.Click("BtnLoadReviewIds_Click");
        Assert.Equal(new[] { "Famiglia", "Tipo", "Categoria", "ID", "Classe IFC", "Codice WBS", "Commenti", "Stato" }, Columns(h));
        Assert.Equal("NON ASSEGNATO", Cell(h, "1001", "Codice WBS"));
        Assert.Equal("", Cell(h, "1201", "Codice WBS"));

        // Generating after reopening still shows the comment, so the IDS requirements outlive the
        // window.
        h.Reopen(4);
        Generate(h);
        Assert.Equal("Portante", Cell(h, "1001", "Commenti"));

        h.Click("BtnClearReviewRequirements_Click");
        // Clearing removes every column, after which generating only shows the prompt to load a
        // CSV or IDS.
        Assert.Empty(Grid(h).Columns);
        Generate(h);
        Assert.StartsWith("Carica prima un modello dati CSV o un file IDS.", h.Dialogs.Last());
    }

    [Fact]
    public void AnUnreadableIdsIsRefusedAndTheEarlierRequirementsStay()
    {
        using var h = Open("Muri");
        h.Files.Enqueue(h.PathOf("requisiti.csv"));
        h.Click("BtnLoadReviewCsv_Click");
        h.Answer = DialogResult.Yes;
        // Write produces a plain-text file with an .ids extension; the error message carries
        // detail after its prefix, hence StartsWith.
        h.Files.Enqueue(h.Write("non_ids.ids", "non e un file IDS"));
        h.Click("BtnLoadReviewIds_Click");
        Assert.StartsWith("IDS non leggibile: ", h.Dialogs.Last());
        Generate(h);
        Assert.Contains("Commenti", Columns(h));

        h.Reopen(4);
        // Reopening restores exactly the family that was checked before.
        Assert.Equal(new[] { "Muri" }, h.Get<CheckedListBox>("clbReviewFamilies").CheckedItems.Cast<string>());
        Generate(h);
        Assert.Contains("Commenti", Columns(h));
    }

    [Fact]
    public void AbacoListsCheckedFamiliesWithTheirState()
    {
        using var h = Open();
        h.Files.Enqueue(h.PathOf("requisiti.csv"));
        h.Click("BtnLoadReviewCsv_Click");
        // With no family checked, the requirements give columns but no rows.
        Assert.Empty(Grid(h).Rows);
        var list = h.Get<CheckedListBox>("clbReviewFamilies");
        list.SetItemChecked(list.Items.IndexOf("Muri"), true);
        list.SetItemChecked(list.Items.IndexOf("Porta singola"), true);
        Generate(h);

        // Rows come out in ID order: walls 1001–1005, then doors 1201–1203.
        Assert.Equal(new[] { "1001", "1002", "1003", "1004", "1005", "1201", "1202", "1203" },
            Grid(h).Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["ID"].Value));
        Assert.Equal(new[] { "IfcWall", "Portante", "", "COMPLETO" },
            new[] { "Classe IFC", "Commenti", "Codice WBS", "Stato" }.Select(c => Cell(h, "1001", c)));
        // Unlike 1001, element 1002 has no comment and is INCOMPLETO, while 1001 is COMPLETO
        // despite its empty Codice WBS.
        Assert.Equal(new[] { "IfcWall", "", "INCOMPLETO" }, new[] { "Classe IFC", "Commenti", "Stato" }.Select(c => Cell(h, "1002", c)));
        Assert.Equal(new[] { "0.8", "NON ASSEGNATO", "" }, new[] { "Larghezza", "Codice WBS", "Commenti" }.Select(c => Cell(h, "1203", c)));
        // Row index 5 is 1201 in the order above.
        Assert.Equal(System.Drawing.Color.LightSalmon, Grid(h).Rows[5].Cells[Array.IndexOf(Columns(h), "Codice WBS")].Style.BackColor);

        // A value's own letters are kept; the type's export class wins over the instance's predefined type.
        using (var t = new Transaction(h.Doc, "setup"))
        {
            t.Start();
            h.Doc.GetElement(new ElementId(1003L)).LookupParameter("Commenti").Set("X");
            h.Doc.GetElement(new ElementId(1401L)).LookupParameter("Tipo predefinito IFC").Set("DESK");
            t.Commit();
        }
        // Scrivania is checked only now, so element 1401 appears only in the second generation.
        list.SetItemChecked(list.Items.IndexOf("Scrivania"), true);
        Generate(h);
        Assert.Equal(new[] { "X", "COMPLETO" }, new[] { "Commenti", "Stato" }.Select(c => Cell(h, "1003", c)));
        Assert.Equal("IfcFurniture", Cell(h, "1401", "Classe IFC"));
    }

    [Fact]
    public void ReportExportsGridToXlsxAndIdIsCopied()
    {
        using var h = Open("Muri", "Porta singola");
        h.Click("BtnExportExcel_Click");
        Assert.Equal("Nessun dato da esportare", h.Dialogs.Last());
        h.Files.Enqueue(h.PathOf("requisiti.csv"));
        h.Click("BtnLoadReviewCsv_Click");
        h.Files.Enqueue(h.PathOf("report.xlsx"));
        h.Click("BtnExportExcel_Click");
        Assert.Equal("Report Excel esportato!", h.Dialogs.Last());

        DataGridView grid = Grid(h);
        using (var wb = new XLWorkbook(h.PathOf("report.xlsx")))
        {
            IXLWorksheet ws = wb.Worksheet("VALVINO Review");
            // One header row plus one row per grid row; every cell is compared as text, with null
            // cells compared as "".
            Assert.Equal(grid.Rows.Count + 1, ws.LastRowUsed().RowNumber());
            for (int r = 0; r <= grid.Rows.Count; r++)
                for (int c = 0; c < grid.Columns.Count; c++)
                    Assert.Equal(r == 0 ? grid.Columns[c].HeaderText : grid.Rows[r - 1].Cells[c].Value?.ToString() ?? "", ws.Cell(r + 1, c + 1).GetString());
        }

        // Right-click on an ID cell opens the "Copia" menu (Mono keeps open tool strips in ToolStripManager.toolstrips).
        h.Call("GridReview_CellMouseDown", grid, new DataGridViewCellMouseEventArgs(3, 6, 5, 5, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0)));
        // The harness clears nothing here, so stale strips may linger; the WeakReference targets
        // can be null or hidden menus, which the type and Visible filters drop.
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        strips.Select(w => w.Target).OfType<ContextMenuStrip>().Where(m => m.Visible)
            .SelectMany(m => m.Items.OfType<ToolStripMenuItem>()).Single(i => i.Text == "Copia").PerformClick();
        // The right-click used column index 3, which is ID, and row index 6, which is 1202 in the
        // generated order.
        Assert.Equal("1202", Clipboard.GetText());
    }
}
