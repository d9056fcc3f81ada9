/*
 * Tests the layout tab (tab 2), which plans sheets from a CSV in gridSheets, places views on a
 * scaled preview, and creates, edits, deletes and exports ViewSheet elements. Open loads
 * elaborati.csv. AddViews, Create and Drag drive the form by calling its private handlers through
 * Harness.Call. Rect, Pixels and Drawn read the private preview records and render the panel to
 * check colours. The records in previewRects share the units of viewport outlines, since they are
 * compared with them directly. Pixels turns a record into panel pixels through the form's own
 * conversion, so drags and colour samples land on the right view.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;
using View = Autodesk.Revit.DB.View;

namespace VALVINO.Tests;

public class Tab2Tests
{
    /// <summary>
    /// This is the name of the first CSV row and of the sheet created from it.
    /// </summary>
    const string P = "Pianta piano terra";

    static Harness Open()
    {
        var h = new Harness(tab: 2);
        h.Files.Enqueue(h.PathOf("elaborati.csv"));
        h.Click("BtnLoadSheetCsv_Click");
        return h;
    }

    static DataGridView Grid(Harness h) => h.Get<DataGridView>("gridSheets");
    /// <summary>
    /// Empty cells are read as "" so rows compare as plain strings.
    /// </summary>
    static List<string> Col(Harness h, string col) => Grid(h).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[col].Value?.ToString() ?? "").ToList();
    static List<string> Items(Harness h, string list) => h.Get<ListBox>(list).Items.Cast<object>().Select(i => i.ToString()).ToList();

    static void AddViews(Harness h, string sheet, params string[] views)
    {
        // Selecting the grid row by sheet name makes the following adds go to that sheet.
        h.Call("SelectSheetRow", sheet);
        var lst = h.Get<ListBox>("lstViews");
        foreach (string v in views)
        {
            // List entries append type and scale, as in "Piano terra [FloorPlan] - 1:100".
            // Matching on the name followed by " [" keeps "Piano terra" from matching "Piano terra
            // - arredi".
            lst.SelectedItem = lst.Items.Cast<object>().First(i => i.ToString().StartsWith(v + " ["));
            h.Click("BtnAddViewToSheet_Click");
        }
    }

    static void Create(Harness h, params int[] rows)
    {
        // Double-clicking column 0 of each listed row marks it for creation, as the sheets created
        // in the tests show.
        foreach (int r in rows) h.Call("GridSheets_CellDoubleClick", Grid(h), new DataGridViewCellEventArgs(0, r));
        h.Click("BtnCreateSheets_Click");
    }

    static ViewSheet Sheet(Harness h, string name) => h.All<ViewSheet>().Single(s => s.Name == name);
    /// <summary>
    /// A collector scoped to the sheet's id returns only the elements placed on that sheet.
    /// </summary>
    static List<T> On<T>(Harness h, ViewSheet s) => new FilteredElementCollector(h.Doc, s.Id).OfClass(typeof(T)).Cast<T>().ToList();
    static List<Viewport> Viewports(Harness h, ViewSheet s) => On<Viewport>(h, s);
    /// <summary>
    /// Each created sheet must carry exactly one title block instance.
    /// </summary>
    static FamilyInstance TitleBlock(Harness h, ViewSheet s) => On<FamilyInstance>(h, s).Single();

    static object Rect(Harness h, string sheet, string view) =>
        ((IEnumerable)h.Get<IDictionary>("previewRects")[sheet]!).Cast<object>().Single(r => F<string>(r, "Label") == view);
    /// <summary>
    /// Public fields of the private record types are read through reflection. A missing field ends
    /// in an exception that fails the test.
    /// </summary>
    static T F<T>(object o, string field) => (T)o.GetType().GetField(field)!.GetValue(o)!;
    static double D(object o, string field) => F<double>(o, field);
    /// <summary>
    /// The centre is X + W/2 and Y + H/2 in the record's units, which the creation test compares
    /// with the viewport's outline.
    /// </summary>
    static XYZ Center(object r) => new XYZ(D(r, "X") + D(r, "W") / 2, D(r, "Y") + D(r, "H") / 2, 0);

    /// <summary>The view's box in the preview panel, in pixels.</summary>
    static RectangleF Pixels(Harness h, string sheet, string view)
    {
        object r = Rect(h, sheet, view);
        // The form maps the record's X, Y, W and H to pixels with the sheet's bounds and the
        // preview margin, the same conversion used for drawing.
        return (RectangleF)h.Call("GetPreviewPixelRect", h.Get<IDictionary>("previewSheetBounds")[sheet], h.Call("GetPreviewMarginRectangle"),
            D(r, "X"), D(r, "Y"), D(r, "W"), D(r, "H"))!;
    }

    static System.Drawing.Color Drawn(Harness h, RectangleF px)
    {
        var pnl = h.Get<Panel>("pnlSheetPreview");
        using var bmp = new Bitmap(pnl.Width, pnl.Height);
        pnl.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, pnl.Width, pnl.Height));
        // The pixel is sampled 3 px inside the box's top-left corner, so it lands within the drawn
        // box.
        return bmp.GetPixel((int)px.X + 3, (int)px.Y + 3);
    }

    static void Drag(Harness h, RectangleF r, int dx)
    {
        int x = (int)(r.X + r.Width / 2), y = (int)(r.Y + r.Height / 2);
        // Down at the box centre, then Move and Up dx pixels away on the same row. A negative dx
        // drags left.
        foreach (var (ev, at) in new[] { ("Down", x), ("Move", x + dx), ("Up", x + dx) })
            h.Call("PnlSheetPreview_Mouse" + ev, h.Get<Panel>("pnlSheetPreview"), new MouseEventArgs(MouseButtons.Left, 1, at, y, 0));
    }

    [Fact]
    public void TitleBlockFamiliesAreListedAndAStaleChoiceFallsBackToTheFirst()
    {
        using var h = new Harness(tab: 2);
        var cmb = h.Get<ComboBox>("cmbTitleBlockFamilies");
        // The sample model has one title block family, and it is selected by default.
        Assert.Equal(new object[] { "Cartiglio" }, cmb.Items.Cast<object>());
        Assert.Equal("Cartiglio", cmb.Text);

        h.Set("selectedTitleBlockFamilyName", "Cartiglio vecchio");
        h.Call("LoadTitleBlockFamilies");
        // A stored family name that is no longer in the model is replaced by the first family
        // listed.
        Assert.Equal("Cartiglio", h.Get<string>("selectedTitleBlockFamilyName"));
    }

    [Fact]
    public void SheetCsvLoadsLayoutsReloadKeepsSheetsAndClearLeavesOnlySheetsInTheModel()
    {
        using var h = Open();
        Assert.Equal(new[] { P, "Sezioni e prospetti", "Abaco porte" }, Col(h, "Nome"));
        Assert.Equal(new[] { "ARC-01", "ARC-02", "ARC-03" }, Col(h, "Codifica"));
        Assert.Equal(new[] { "A1", "A1", "A3" }, Col(h, "Formato"));
        // Creating row 0 leaves a sheet in the model for the reload below to find.
        Create(h, 0);

        // Columns are found by their headers, in any order and with any separator.
        h.Files.Enqueue(h.Write("altro.csv", "Codice tavola,Descrizione,Dimensione foglio", "ARC-04,Dettagli,A3", "ARC-01,Pianta piano terra,A1"));
        h.Click("BtnLoadSheetCsv_Click");
        Assert.Equal(new[] { "Dettagli", P }, Col(h, "Nome"));
        Assert.Equal(new[] { "ARC-04", "ARC-01" }, Col(h, "Codifica"));
        // The new CSV replaces the rows in its own order. Only ARC-01, whose sheet already exists,
        // shows X in Elimina.
        Assert.Equal(new[] { "", "X" }, Col(h, "Elimina"));

        h.Answer = DialogResult.No;
        h.Click("BtnClearSheetCsv_Click");
        // Declining the prompt keeps both rows.
        Assert.Equal(2, Grid(h).Rows.Count);
        h.Answer = DialogResult.Yes;
        h.Click("BtnClearSheetCsv_Click");
        Assert.Equal(new[] { P }, Col(h, "Nome"));
        // After confirming, only the row backed by an existing sheet stays, and that sheet is not
        // deleted.
        Assert.Single(h.All<ViewSheet>());
    }

    [Fact]
    public void PlusAddsAnEmptyLayoutWithTheChosenTitleBlockType()
    {
        using var h = new Harness(tab: 2);
        h.Answer = DialogResult.Cancel;
        h.Click("BtnCreateEmptySheet_Click");
        // Cancelling the new-layout dialog adds no row.
        Assert.Equal(0, Grid(h).Rows.Count);

        h.Answer = DialogResult.OK;
        string family = "";
        // OnDialog runs on the dialog before it is answered. The first combo shows the title block
        // family and the second is set to format A3.
        h.OnDialog = f =>
        {
            var combos = f.Controls.OfType<ComboBox>().ToList();
            family = combos[0].Text;
            combos[1].SelectedItem = "A3";
        };
        h.Click("BtnCreateEmptySheet_Click");
        Assert.Equal("Cartiglio", family);
        Assert.Equal(new[] { "A3" }, Col(h, "Formato"));
        Assert.Equal(new[] { "" }, Col(h, "Nome"));

        Create(h, 0);
        // A row with no name is created as "Nuova tavola 01", with the title block type matching
        // the chosen format.
        Assert.Equal("A3", TitleBlock(h, Sheet(h, "Nuova tavola 01")).Symbol.Name);
    }

    [Fact]
    public void ViewsAreAddedDrawnFlaggedDraggedAndRemoved()
    {
        using var h = Open();
        AddViews(h, P, "Piano terra", "Piano terra - arredi");
        Assert.Equal(new[] { "Piano terra [FloorPlan] - 1:100", "Piano terra - arredi [FloorPlan] - 1:50" }, Items(h, "lstSheetViews"));
        // The placed view stays in the available list, marked "gia inserita".
        Assert.Contains("Piano terra [FloorPlan] - 1:100 - gia inserita", Items(h, "lstViews"));
        Assert.Equal("Margini superati", Col(h, "Stato")[0]);
        RectangleF px = Pixels(h, P, "Piano terra - arredi");
        System.Drawing.Color c = Drawn(h, px);
        // The two views overlap here, which gives the sheet the "Margini superati" state and draws
        // the second view red.
        Assert.True(c.R > c.B, "overlapping views are drawn red");

        // A view cannot go on two layouts.
        AddViews(h, "Abaco porte", "Piano terra");
        Assert.StartsWith("Questa vista e gia inserita nella tavola: Pianta piano terra", h.Dialogs.Last());

        h.Call("SelectSheetRow", P);
        // Dragging 80 px left moves the second view off the first, and the state turns to "Margini
        // rispettati".
        Drag(h, px, -80);
        Assert.Equal("Margini rispettati", Col(h, "Stato")[0]);
        // The box has moved, so its pixels are read again before sampling.
        px = Pixels(h, P, "Piano terra - arredi");
        c = Drawn(h, px);
        Assert.True(c.B > c.R, "a view clear of the others is drawn blue");
        // Another 80 px left pushes the view past the sheet margin. The state goes back to
        // "Margini superati", and only the moved view is flagged OutOfBounds.
        Drag(h, px, -80);
        Assert.Equal("Margini superati", Col(h, "Stato")[0]);
        Assert.True(F<bool>(Rect(h, P, "Piano terra - arredi"), "OutOfBounds"));
        Assert.False(F<bool>(Rect(h, P, "Piano terra"), "OutOfBounds"));

        h.Get<ListBox>("lstSheetViews").SelectedIndex = 1;
        h.Click("BtnRemoveViewFromSheet_Click");
        Assert.Equal(new[] { "Piano terra [FloorPlan] - 1:100" }, Items(h, "lstSheetViews"));
        // A removed view returns to the available list without its "gia inserita" mark, and the
        // state is recomputed.
        Assert.Contains("Piano terra - arredi [FloorPlan] - 1:50", Items(h, "lstViews"));
        Assert.Equal("Margini rispettati", Col(h, "Stato")[0]);
    }

    [Fact]
    public void ScaleComboChangesTheViewScale()
    {
        using var h = Open();
        AddViews(h, P, "Piano terra");
        double w = D(Rect(h, P, "Piano terra"), "W");
        h.Get<ListBox>("lstSheetViews").SelectedIndex = 0;
        // The combo holds integer scales, so the int 200 is selected directly.
        h.Get<ComboBox>("cmbViewScale").SelectedItem = 200;

        Assert.Equal(200, h.All<View>().Single(v => v.Name == "Piano terra").Scale);
        Assert.Equal(new[] { "Piano terra [FloorPlan] - 1:200" }, Items(h, "lstSheetViews"));
        // Going from 1:100 to 1:200 halves the view's drawn width, checked to six decimal places.
        Assert.Equal(w / 2, D(Rect(h, P, "Piano terra"), "W"), 6);
    }

    [Fact]
    public void CreateMakesTheTickedSheetsWithTitleBlockAndViewsWherePlaced()
    {
        using var h = Open();
        AddViews(h, P, "Piano terra", "Modello 3D");
        // The centre and the 3D view's record are taken before creation, so the placed viewports
        // can be compared with them.
        XYZ at = Center(Rect(h, P, "Piano terra"));
        object model = Rect(h, P, "Modello 3D");
        string state = Col(h, "Stato")[0];
        AddViews(h, "Abaco porte", "Sezione A", "Abaco porte");
        // Rows 0 and 2 are created, and row 1 is left out.
        Create(h, 0, 2);

        Assert.Equal("Tavole create senza duplicati.", h.Dialogs.Last());
        // Only the two marked rows become sheets.
        Assert.Equal(new[] { "Abaco porte", P }, h.All<ViewSheet>().Select(s => s.Name).OrderBy(n => n));
        ViewSheet plan = Sheet(h, P), abaco = Sheet(h, "Abaco porte");
        Assert.Equal("A1", TitleBlock(h, plan).Symbol.Name);
        // The A1 title block's revision schedule stays where it is placed.
        Assert.Single(On<ScheduleSheetInstance>(h, plan), s => s.IsTitleblockRevisionSchedule);
        Assert.Equal("A3", TitleBlock(h, abaco).Symbol.Name);
        Outline box = Viewports(h, plan).Single(v => h.Doc.GetElement(v.ViewId).Name == "Piano terra").GetBoxOutline();
        Assert.Equal(at.X, (box.MinimumPoint.X + box.MaximumPoint.X) / 2, 6);
        // Each viewport is centred where its box stood in the preview.
        Assert.Equal(at.Y, (box.MinimumPoint.Y + box.MaximumPoint.Y) / 2, 6);
        // A 3D view is drawn at the size of its viewport, so the margin check agrees after creation.
        box = Viewports(h, plan).Single(v => h.Doc.GetElement(v.ViewId).Name == "Modello 3D").GetBoxOutline();
        Assert.Equal(D(model, "W"), box.MaximumPoint.X - box.MinimumPoint.X, 6);
        Assert.Equal(D(model, "H"), box.MaximumPoint.Y - box.MinimumPoint.Y, 6);
        // Creation leaves the state computed from the preview unchanged.
        Assert.Equal(state, Col(h, "Stato")[0]);
        // The Abaco porte schedule is placed as a ScheduleSheetInstance, not a Viewport, so
        // Sezione A is the only viewport.
        Assert.Equal("Sezione A", h.Doc.GetElement(Assert.Single(Viewports(h, abaco)).ViewId).Name);
        Assert.Single(On<ScheduleSheetInstance>(h, abaco));

        h.Click("BtnCreateSheets_Click");
        Assert.StartsWith("Le tavole selezionate esistono gia", h.Dialogs.Last());
        // Creating again reports that the sheets exist and adds none.
        Assert.Equal(2, h.All<ViewSheet>().Count);
    }

    [Fact]
    public void SaveSetupUpdatesTheSheetAndGridEditsRenumberAndDeleteIt()
    {
        using var h = Open();
        AddViews(h, P, "Piano terra");
        Create(h, 0);
        AddViews(h, P, "Sezione A");
        // Saving the setup adds the view placed after creation to the existing sheet.
        h.Click("BtnSaveSheetSetup_Click");
        ViewSheet sheet = Sheet(h, P);
        Assert.Equal(new[] { "Piano terra", "Sezione A" }, Viewports(h, sheet).Select(v => h.Doc.GetElement(v.ViewId).Name).OrderBy(n => n));

        DataGridViewRow row = Grid(h).Rows[0];
        row.Cells["Numero"].Value = "T-01";
        row.Cells["Titolo"].Value = "Piante";
        // Ending the edit of the Numero cell writes both the number and the title to the sheet.
        h.Call("GridSheets_CellEndEdit", Grid(h), new DataGridViewCellEventArgs(row.Cells["Numero"].ColumnIndex, 0));
        Assert.Equal("T-01", sheet.SheetNumber);
        Assert.Equal("Piante", sheet.Name);

        h.Answer = DialogResult.Yes;
        // Clicking Elimina with Yes deletes the sheet with its viewports and clears every Elimina
        // mark.
        h.Call("GridSheets_CellContentClick", Grid(h), new DataGridViewCellEventArgs(row.Cells["Elimina"].ColumnIndex, 0));
        Assert.Empty(h.All<ViewSheet>());
        Assert.Empty(h.All<Viewport>());
        Assert.Equal(new[] { "", "", "" }, Col(h, "Elimina"));
    }

    [Fact]
    public void NumberAndTitleFromCsvReachTheCreatedSheet()
    {
        using var h = Open();
        h.Click("BtnApplyCsvSheetData_Click");
        // The CSV's Codifica fills Numero and Nome fills Titolo.
        Assert.Equal(new[] { "ARC-01", "ARC-02", "ARC-03" }, Col(h, "Numero"));
        Assert.Equal(new[] { P, "Sezioni e prospetti", "Abaco porte" }, Col(h, "Titolo"));
        Create(h, 1);
        // The number copied from the CSV is used when the sheet is created.
        Assert.Equal("ARC-02", Sheet(h, "Sezioni e prospetti").SheetNumber);
    }

    [Fact]
    public void TitleBlockParametersAreReadAndAppliedToTheSheets()
    {
        using var h = Open();
        h.Click("BtnLoadTitleBlockParams_Click");
        // Before any sheet exists there is no title block to read.
        Assert.StartsWith("Nessun cartiglio trovato", h.Dialogs.Last());
        Create(h, 0, 1);
        FamilyInstance tb1 = TitleBlock(h, Sheet(h, P)), tb2 = TitleBlock(h, Sheet(h, "Sezioni e prospetti"));
        // One title block gets its own value, so that parameter differs between the two.
        using (var t = new Transaction(h.Doc, "x")) { t.Start(); tb1.LookupParameter("Disegnato da").Set("M.B."); t.Commit(); }

        h.Click("BtnLoadTitleBlockParams_Click");
        var grid = h.Get<DataGridView>("gridTitleBlockParams");
        Assert.Equal(new[] { "Data emissione=", "Disegnato da=<valori diversi>", "Progettista=", "Verificato da=" },
            grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "=" + r.Cells[1].Value));
        grid.Rows[2].Cells[1].Value = "Ing. Rossi";
        h.Click("BtnApplyTitleBlockParams_Click");

        // Only the edited row is written, once on each of the two blocks. The placeholder row is
        // not written.
        Assert.Equal("Cartiglio aggiornato: 2 valori scritti su 2 cartigli.", h.Dialogs.Last());
        Assert.Equal(new[] { "Ing. Rossi", "Ing. Rossi" }, new[] { tb1, tb2 }.Select(t => t.LookupParameter("Progettista").AsString()));
        Assert.Equal(new[] { "M.B.", "" }, new[] { tb1, tb2 }.Select(t => t.LookupParameter("Disegnato da").AsString()));
    }

    [Fact]
    public void PdfExportWritesOneFileForEachChosenSheet()
    {
        using var h = Open();
        AddViews(h, P, "Piano terra");
        Create(h, 0, 1);
        string dir = Directory.CreateDirectory(h.PathOf("pdf")).FullName;
        // The sheet chooser ticks only its first entry, and the queued folder receives the files.
        h.OnDialog = f => f.Controls.OfType<CheckedListBox>().Single().SetItemChecked(0, true);
        h.Files.Enqueue(dir);
        h.Click("BtnExportPdf_Click");

        string file = Assert.Single(Directory.GetFiles(dir));
        // The file name is the sheet number, " - ", then the sheet name.
        Assert.Equal("ARC-01 - Pianta piano terra.pdf", Path.GetFileName(file));
        string pdf = File.ReadAllText(file);
        Assert.StartsWith("%PDF", pdf);
        // PDF literal strings are written in parentheses, so the sheet label appears as "(…)" in
        // the file.
        Assert.Contains("(Tavola " + Sheet(h, P).SheetNumber + " - Pianta piano terra)", pdf);
        Assert.Contains("(Vista: Piano terra 1:100)", pdf);
    }
}
