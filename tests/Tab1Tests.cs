/*
 * Tests the Compila Parametri tab (tab 1), which writes values into parameters of the instances of
 * the families checked in clbFamilies. Bound returns a window whose document already has the
 * sample shared parameters bound through tab 0's buttons. It clears those dialogs, so each test
 * asserts only its own messages. Check and Choose change a control and then pump messages, so the
 * handlers that rebuild the parameter lists run before the next assertion. The tests cover list
 * filtering, text and coordinate writes, values computed from geometry, numbering, IFC settings,
 * clearing, and choices kept across reopening.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Xunit;

namespace VALVINO.Tests;

public class Tab1Tests
{
    /// <summary>The window on Compila Parametri, with the sample shared parameters bound through Assegna Parametri.</summary>
    static Harness Bound()
    {
        var h = new Harness(tab: 1);
        h.Files.Enqueue(h.PathOf("parametri_condivisi.txt"));
        h.Click("BtnShared_Click");
        h.Files.Enqueue(h.PathOf("parametri.csv"));
        h.Click("BtnCsv_Click");
        // The messages from loading the TXT and CSV are discarded here.
        h.Dialogs.Clear();
        return h;
    }

    static void Check(Harness h, bool on, params string[] families)
    {
        var list = h.Get<CheckedListBox>("clbFamilies");
        // Names must match the list entries exactly, including the category in parentheses for
        // loadable families.
        foreach (string f in families) list.SetItemChecked(list.Items.IndexOf(f), on);
        // Pumping messages lets the check change rebuild the parameter combos and the geometry
        // hint before the caller reads them.
        Application.DoEvents();
    }

    static void Choose(ComboBox combo, string item)
    {
        combo.SelectedItem = item;
        Application.DoEvents();
    }

    static List<ComboBox> TextCombos(Harness h) => h.Get<List<ComboBox>>("textParamCombos");
    /// <summary>
    /// The private lists hold one combo per text row and one per numeric row, in row order, and are
    /// read through Harness.Get.
    /// </summary>
    static List<ComboBox> NumericCombos(Harness h) => h.Get<List<ComboBox>>("numericParamCombos");
    static string[] Items(ComboBox combo) => combo.Items.Cast<object>().Select(x => x.ToString()).ToArray();
    /// <summary>
    /// Ids refer to elements of the sample model. The comments below name walls 1001 and 1005,
    /// floor 1101 and windows 1301 and 1302. The door ids 1201 to 1203 are the ones numbered in
    /// NumberInstancesNumbersTheCheckedInstancesInIdOrder.
    /// </summary>
    static Element El(Harness h, long id) => h.Doc.GetElement(new ElementId(id));
    static string? Text(Harness h, long id, string p) => El(h, id).LookupParameter(p).AsString();

    [Fact]
    public void FamilyListAndParameterListsFollowTheCheckedFamilies()
    {
        using var h = Bound();
        // Loadable families are listed as "family (category)" and system families by category
        // alone, all in alphabetical order.
        Assert.Equal(new[] { "Elemento generico (Modelli generici)", "Finestra doppia (Finestre)", "Muri", "Pavimenti", "Porta singola (Porte)", "Scrivania (Arredi)", "Solido topografico" },
            h.Get<CheckedListBox>("clbFamilies").Items.Cast<string>());

        Check(h, true, "Muri");
        // Every row combo starts with an empty entry, meaning no parameter chosen. Text and
        // numeric parameters are offered in separate lists.
        Assert.Equal(new[] { "", "Codice WBS", "Commenti", "Contrassegno" }, Items(TextCombos(h)[0]));
        Assert.Equal(new[] { "", "Area netta", "Volume netto" }, Items(NumericCombos(h)[0]));
        Assert.Equal("Valori nativi geometrici rilevati (Muri): Altezza, Area, Lunghezza, Spessore, Volume", h.Get<Label>("lblNativeGeometryHint").Text);

        Check(h, true, "Finestra doppia (Finestre)");
        // Checking the window family adds Coordinate to the choices that were already there for
        // Muri.
        Assert.Equal(new[] { "", "Codice WBS", "Commenti", "Contrassegno", "Coordinate" }, Items(h.Get<ComboBox>("cmbSequenceParam")));
        Choose(TextCombos(h)[0], "Commenti");
        // A parameter taken in one text row is no longer offered in the other rows.
        Assert.DoesNotContain("Commenti", Items(TextCombos(h)[1]));

        Check(h, false, "Muri", "Finestra doppia (Finestre)");
        // With no family checked, only the empty entry is left.
        Assert.Equal(new[] { "" }, Items(TextCombos(h)[0]));
        Assert.Equal("Valori nativi geometrici rilevati: seleziona una famiglia", h.Get<Label>("lblNativeGeometryHint").Text);
    }

    [Fact]
    public void ApplyWritesTextValuesAndElementCoordinates()
    {
        using var h = Bound();
        // Two instances get different Commenti so the third row meets mixed values.
        using (var t = new Transaction(h.Doc, "setup"))
        {
            t.Start();
            El(h, 1001).LookupParameter("Commenti").Set("A");
            El(h, 1301).LookupParameter("Commenti").Set("B");
            t.Commit();
        }
        Check(h, true, "Muri", "Finestra doppia (Finestre)");
        var combos = TextCombos(h);
        var boxes = h.Get<List<TextBox>>("textValueBoxes");
        Choose(combos[0], "Codice WBS");
        Choose(combos[1], "Coordinate");
        Choose(combos[2], "Commenti");
        // When the checked instances disagree, the box shows the placeholder instead of a value.
        Assert.Equal("<valori diversi>", boxes[2].Text);
        boxes[0].Text = "WBS-01";

        h.Click("BtnApplyText_Click");

        Assert.All(h.All<Wall>(), w => Assert.Equal("WBS-01", w.LookupParameter("Codice WBS").AsString()));
        // Door 1201 belongs to an unchecked family, so it is not written.
        Assert.Null(El(h, 1201).LookupParameter("Codice WBS").AsString());
        // Window 1301 stands at (3, 8, 0.9) m and is 1.5 m high: its box centre is the coordinate.
        Assert.Equal($"X={3:0.###}; Y={8:0.###}; Z={1.65:0.###}", Text(h, 1301, "Coordinate"));
        // The Z value is 0.9 + 1.5 / 2 = 1.65. Both the expected and the actual text use the
        // current culture's format, so the decimal separator matches.
        Assert.Equal($"X={12:0.###}; Y={4:0.###}; Z={1.65:0.###}", Text(h, 1302, "Coordinate"));
        // The mixed-values placeholder is never written over the differing values.
        Assert.Equal(new[] { "A", "B" }, new[] { Text(h, 1001, "Commenti"), Text(h, 1301, "Commenti") });
        // After the write, the Coordinate row shows the placeholder because each window gets its
        // own coordinate.
        Assert.Equal(new[] { "WBS-01", "<valori diversi>", "<valori diversi>" }, boxes.Take(3).Select(b => b.Text));
        // A row's clear button appears once a value has been written through it.
        Assert.True(h.Get<List<Button>>("textClearButtons")[0].Visible);
        Assert.Equal(new[] { "Valore testuale applicato!" }, h.Dialogs);
    }

    [Fact]
    public void ExecuteComputesNumericValuesFromTheGeometry()
    {
        using var h = Bound();
        Check(h, true, "Muri", "Pavimenti");
        Choose(NumericCombos(h)[0], "Area netta");
        Choose(NumericCombos(h)[1], "Volume netto");

        h.Click("BtnExecuteNumeric_Click");

        // Wall 1001 is 12 m long, 3 m high and 0.30 m thick; wall 1005 is 8 m by 3 m by 0.12 m; the floor is 12 m by 8 m.
        Assert.Equal(new[] { "36", "10.8" }, new[] { "Area netta", "Volume netto" }.Select(p => El(h, 1001).LookupParameter(p).AsValueString()));
        // The expected values are 36 = 12 × 3 and 10.8 = 36 × 0.30, then 24 = 8 × 3 and 2.88 = 24
        // × 0.12 for wall 1005.
        Assert.Equal(new[] { "24", "2.88" }, new[] { "Area netta", "Volume netto" }.Select(p => El(h, 1005).LookupParameter(p).AsValueString()));
        // The floor gets only the area, 96 = 12 × 8.
        Assert.Equal("96", El(h, 1101).LookupParameter("Area netta").AsValueString());
        Assert.All(h.Get<List<Button>>("numericClearButtons").Take(2), b => Assert.True(b.Visible));
        Assert.Equal(new[] { "Valori numerici assegnati!" }, h.Dialogs);

        // Every choice of the tab comes back on the saved model, and checking another family and unchecking it keeps them.
        Choose(TextCombos(h)[0], "Commenti");
        Choose(h.Get<ComboBox>("cmbSequenceParam"), "Contrassegno");
        h.Get<TextBox>("txtSequencePrefix").Text = "NR-";
        h.Get<NumericUpDown>("numSequenceDigits").Value = 3;
        Choose(h.Get<ComboBox>("cmbIfcPredefinedType"), "IfcWall");
        Choose(h.Get<ComboBox>("cmbIfcExport"), "NO");
        // Choices is taken after every control of the tab has been set.
        object saved = Choices(h);
        h.Reopen(1);
        Assert.Equal(saved, Choices(h));
        Check(h, true, "Porta singola (Porte)");
        // Checking a family rebuilds the lists, and unchecking it must restore the earlier
        // selections rather than clear them.
        Check(h, false, "Porta singola (Porte)");
        Assert.Equal(saved, Choices(h));
    }

    /// <summary>
    /// The value tuple compares field by field, so Assert.Equal on two snapshots checks each text
    /// and number. The row combos are flattened with "|" into one string.
    /// </summary>
    static object Choices(Harness h) => (string.Join("|", TextCombos(h).Concat(NumericCombos(h)).Select(c => c.Text)), h.Get<ComboBox>("cmbSequenceParam").Text,
        h.Get<TextBox>("txtSequencePrefix").Text, h.Get<NumericUpDown>("numSequenceDigits").Value, h.Get<ComboBox>("cmbIfcPredefinedType").Text, h.Get<ComboBox>("cmbIfcExport").Text);

    [Fact]
    public void NumberInstancesNumbersTheCheckedInstancesInIdOrder()
    {
        using var h = Bound();
        Check(h, true, "Porta singola (Porte)");
        h.Click("BtnApplySequence_Click");
        // With no parameter chosen to number, nothing is written.
        Assert.Equal("Scegli il parametro testuale da numerare.", Assert.Single(h.Dialogs));

        var seq = h.Get<ComboBox>("cmbSequenceParam");
        // A parameter chosen in a text row cannot be numbered.
        Choose(TextCombos(h)[0], "Codice WBS");
        Choose(seq, "Codice WBS");
        // The sequence combo refuses Codice WBS and falls back to empty.
        Assert.Equal("", seq.Text);
        Choose(seq, "Progressivo");
        h.Get<TextBox>("txtSequencePrefix").Text = "P";
        h.Get<NumericUpDown>("numSequenceDigits").Value = 3;
        // The example joins prefix P with the first number padded to three digits, 001.
        Assert.Equal("Esempio: P001 ... Px", h.Get<Label>("lblSequenceExample").Text);

        h.Click("BtnApplySequence_Click");

        // The doors are numbered from 1 in ascending id order, so 1201 gets P001 and 1203 gets
        // P003.
        Assert.Equal(new[] { "P001", "P002", "P003" }, new long[] { 1201, 1202, 1203 }.Select(id => Text(h, id, "Progressivo")));
        Assert.Equal("Numerazione completata. Istanze aggiornate: 3", h.Dialogs.Last());
        Assert.True(h.Get<Button>("btnClearSequenceParam").Visible);
    }

    [Fact]
    public void ApplyIfcSetsThePredefinedTypeAndTheExportFlag()
    {
        using var h = Bound();
        Check(h, true, "Muri");
        var type = h.Get<ComboBox>("cmbIfcPredefinedType");
        var export = h.Get<ComboBox>("cmbIfcExport");
        h.Click("BtnApplyIfcSettings_Click");
        // With neither the class nor the export flag chosen, nothing is written.
        Assert.Equal("Scegli almeno una impostazione IFC.", Assert.Single(h.Dialogs));

        Choose(type, "IfcWall");
        Choose(export, "NO");
        h.Click("BtnApplyIfcSettings_Click");
        // NO is stored in the export parameter as 0.
        Assert.All(h.All<Wall>(), w => Assert.Equal(("IfcWall", 0), (w.LookupParameter("Tipo predefinito IFC").AsString(), w.LookupParameter("Esporta in IFC").AsInteger())));
        Assert.Equal(1, El(h, 1201).LookupParameter("Esporta in IFC").AsInteger());
        // Door 1201 is in an unchecked family, so it keeps export 1 and has no class.
        Assert.Null(Text(h, 1201, "Tipo predefinito IFC"));
        // Ten updated parameters means two written on each of five instances. This agrees with the
        // later count of 5 when only one parameter is written per instance.
        Assert.Equal("Impostazioni IFC applicate. Parametri aggiornati: 10", h.Dialogs.Last());

        // An empty class leaves the class as it is.
        Choose(type, "");
        Choose(export, "SI");
        h.Click("BtnApplyIfcSettings_Click");
        Assert.All(h.All<Wall>(), w => Assert.Equal(("IfcWall", 1), (w.LookupParameter("Tipo predefinito IFC").AsString(), w.LookupParameter("Esporta in IFC").AsInteger())));
        // Only the export flag is written here, one per instance.
        Assert.Equal("Impostazioni IFC applicate. Parametri aggiornati: 5", h.Dialogs.Last());
    }

    [Fact]
    public void ClearEmptiesTextValuesAndSharedNumericValuesThatMayBeEmpty()
    {
        using var h = Bound();
        Check(h, true, "Muri");
        Choose(TextCombos(h)[0], "Commenti");
        h.Get<List<TextBox>>("textValueBoxes")[0].Text = "Nota";
        h.Click("BtnApplyText_Click");
        Choose(NumericCombos(h)[0], "Area netta");
        Choose(NumericCombos(h)[1], "Volume netto");
        h.Click("BtnExecuteNumeric_Click");
        // The setup messages are cleared so the clear steps are checked alone.
        h.Dialogs.Clear();

        var textClear = h.Get<List<Button>>("textClearButtons")[0];
        textClear.PerformClick();
        Assert.All(h.All<Wall>(), w => Assert.Equal("", w.LookupParameter("Commenti").AsString()));
        Assert.Equal("", h.Get<List<TextBox>>("textValueBoxes")[0].Text);
        // Clearing writes an empty string to the parameter, empties the box and hides the button.
        Assert.False(textClear.Visible);

        // "Area netta" is hidden when it has no value, so it can be emptied; "Volume netto" cannot.
        var numericClear = h.Get<List<Button>>("numericClearButtons");
        numericClear[0].PerformClick();
        Assert.All(h.All<Wall>(), w => Assert.False(w.LookupParameter("Area netta").HasValue));
        Assert.False(numericClear[0].Visible);
        // Emptying Area netta raises no message.
        Assert.Empty(h.Dialogs);
        numericClear[1].PerformClick();
        Assert.All(h.All<Wall>(), w => Assert.True(w.LookupParameter("Volume netto").HasValue));
        Assert.True(numericClear[1].Visible);
        // Volume netto keeps its values and its button, and the refusal is reported in a single
        // message.
        Assert.StartsWith("Alcuni parametri numerici non possono essere svuotati", Assert.Single(h.Dialogs));
    }
}
