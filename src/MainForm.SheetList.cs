/*
 * Builds and edits the list of planned sheets, which is held in savedSheetLayouts, and links each
 * entry to Revit title blocks, views and existing sheets. The list can be filled from a CSV file,
 * extended with empty entries chosen through a title-block dialog, or cleared. Grid events edit
 * sheet numbers and titles, toggle output selection, delete Revit sheets and colour rows by layout
 * status. Most handlers change savedSheetLayouts, then call SaveSheetLayoutsToModel and refresh
 * the grid, the associated-views list and the preview panel. Changes to the Revit document run
 * inside Transactions opened here, and a "gia inserita" note on a view item marks views already
 * used by some layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Color = System.Drawing.Color;
using SolidBrush = System.Drawing.SolidBrush;
using View = Autodesk.Revit.DB.View;
using Form = System.Windows.Forms.Form;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills the family combo with one entry per title-block family, sorted by name. It
        /// reselects the remembered family if it is still present; otherwise it selects the first
        /// entry and records that name.
        /// </summary>
        private void LoadTitleBlockFamilies()
        {
            if (cmbTitleBlockFamilies == null) return;

            cmbTitleBlockFamilies.Items.Clear();

            // Distinct is needed because a family with several types, such as A1 and A3, would
            // otherwise appear once per type. The cast assumes that every title-block element type
            // is a FamilySymbol.
            var titleBlockFamilies = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Select(x => x.Family.Name)
                .Distinct()
                .OrderBy(x => x)
                .ToList();

            foreach (string familyName in titleBlockFamilies)
            {
                cmbTitleBlockFamilies.Items.Add(familyName);
            }

            if (!string.IsNullOrWhiteSpace(selectedTitleBlockFamilyName) && cmbTitleBlockFamilies.Items.Contains(selectedTitleBlockFamilyName))
            {
                cmbTitleBlockFamilies.SelectedItem = selectedTitleBlockFamilyName;
            }
            else if (cmbTitleBlockFamilies.Items.Count > 0)
            {
                cmbTitleBlockFamilies.SelectedIndex = 0;
                // Keeping the field in step with the fallback choice lets
                // PickTitleBlockSymbolForEmptySheet preselect the same family. When the combo is
                // empty, the field is left unchanged.
                selectedTitleBlockFamilyName = cmbTitleBlockFamilies.Text;
            }
        }

        /// <summary>
        /// Rebuilds the available-views list from every view that passes
        /// IsViewAvailableForSheetList, ordered by view type name and then by view name. EndUpdate
        /// sits in finally so that repainting resumes even if the collector or a property read
        /// throws.
        /// </summary>
        private void LoadAllInsertableViewsList()
        {
            if (lstViews == null) return;

            lstViews.BeginUpdate();
            lstViews.Items.Clear();

            try
            {
                var views = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(IsViewAvailableForSheetList)
                    .OrderBy(v => v.ViewType.ToString())
                    .ThenBy(v => v.Name)
                    .ToList();

                foreach (View view in views)
                {
                    int scale = GetViewScaleForList(view);

                    // Note is set when any saved layout, including the one currently selected,
                    // already lists this UniqueId. LstViews_DrawItem paints such items in red.
                    lstViews.Items.Add(new ViewListItem
                    {
                        Name = view.Name,
                        UniqueId = view.UniqueId,
                        ViewType = view.ViewType,
                        Scale = scale,
                        Note = IsViewUsedInAnySheet(view.UniqueId) ? "gia inserita" : ""
                    });
                }
            }
            finally
            {
                lstViews.EndUpdate();
            }
        }

        /// <summary>
        /// Owner-draws each item: a blue background when selected and a dark one otherwise, with
        /// red text when the item's Note is non-blank and light text otherwise.
        /// </summary>
        private void LstViews_DrawItem(object sender, DrawItemEventArgs e)
        {
            // WinForms can raise DrawItem with index -1, for example when the list is empty, so
            // nothing is drawn then.
            if (e.Index < 0) return;

            ViewListItem item = lstViews.Items[e.Index] as ViewListItem;
            bool usedInSheet = item != null && !string.IsNullOrWhiteSpace(item.Note);

            Color back = (e.State & DrawItemState.Selected) == DrawItemState.Selected
                ? Color.FromArgb(42, 132, 255)
                : Color.FromArgb(32, 36, 42);

            Color text = usedInSheet
                ? Color.FromArgb(255, 110, 110)
                : Color.FromArgb(232, 236, 241);

            using (SolidBrush bBack = new SolidBrush(back))
            {
                e.Graphics.FillRectangle(bBack, e.Bounds);
            }

            using (SolidBrush bText = new SolidBrush(text))
            {
                // The item's ToString text is drawn 2 pixels in from the top-left corner of its
                // bounds.
                e.Graphics.DrawString(lstViews.Items[e.Index].ToString(), e.Font, bText, e.Bounds.Left + 2, e.Bounds.Top + 2);
            }
        }

        /// <summary>
        /// Does a linear scan over all layouts and returns true if any one of them references the
        /// view.
        /// </summary>
        private bool IsViewUsedInAnySheet(string uniqueId)
        {
            return savedSheetLayouts.Any(l => l.ViewUniqueIds.Contains(uniqueId));
        }

        /// <summary>
        /// Returns the view's scale for views other than schedules and 3D views. It returns 0 for
        /// those types or when reading Scale throws. Callers treat 0 as "no scale", so it is never
        /// stored in ViewScales or selected in the scale combo.
        /// </summary>
        private int GetViewScaleForList(View v)
        {
            try
            {
                if (v.ViewType != ViewType.Schedule && v.ViewType != ViewType.ThreeD)
                    return v.Scale;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Rejects null views, templates, sheets, browser, internal and undefined views. Every
        /// other view type, schedules and legends included, is offered for placement.
        /// </summary>
        private bool IsViewAvailableForSheetList(View v)
        {
            if (v == null || v.IsTemplate) return false;

            if (v.ViewType == ViewType.DrawingSheet ||
                v.ViewType == ViewType.ProjectBrowser ||
                v.ViewType == ViewType.SystemBrowser ||
                v.ViewType == ViewType.Internal ||
                v.ViewType == ViewType.Undefined)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the layout list with the rows of a CSV file. Row 0 is used only for column
        /// detection, and data starts at row 1. A row whose sheet name matches an existing layout
        /// keeps that layout's output flag, sheet link, title, number and copies of its view data.
        /// The list is then saved and the grid refreshed.
        /// </summary>
        private void BtnLoadSheetCsv_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "CSV Files (*.csv)|*.csv";

            if (ofd.ShowDialog() != DialogResult.OK) return;

            // For an empty file, headers is an empty array and the loop never runs, so
            // savedSheetLayouts ends up empty before the calls below.
            string[] lines = File.ReadAllLines(ofd.FileName);
            var newLayouts = new List<SheetLayoutData>();
            string[] headers = lines.Length > 0 ? SplitFlexibleCsvLine(lines[0]) : new string[0];
            int sheetNameColumn;
            int codeColumn;
            int formatColumn;
            // The three detected column indexes are only a first choice. Wherever
            // TryGetSheetCsvValue yields a blank value, the positional fallbacks below apply.
            DetectSheetCsvColumns(headers, out sheetNameColumn, out codeColumn, out formatColumn);

            foreach (string line in lines.Skip(1))
            {
                string[] parts = SplitFlexibleCsvLine(line);
                // Rows with fewer than two fields, including blank lines, are skipped.
                if (parts.Length < 2) continue;

                string sheetName;
                TryGetSheetCsvValue(parts, sheetNameColumn, out sheetName);
                string sheetCode;
                TryGetSheetCsvValue(parts, codeColumn, out sheetCode);
                string format;
                TryGetSheetCsvValue(parts, formatColumn, out format);

                // Example: with no header match, the row "Pianta, A1" gives name Pianta, code
                // Pianta and format A1, while "Pianta, P01, A1" gives code P01 and format A1.
                if (string.IsNullOrWhiteSpace(sheetName)) sheetName = parts[0].Trim();
                // With only two columns the second column is the format, and the code falls back
                // to the sheet name; with three or more, columns 1 and 2 supply code and format.
                if (string.IsNullOrWhiteSpace(sheetCode)) sheetCode = parts.Length >= 3 ? parts[1].Trim() : sheetName;
                if (string.IsNullOrWhiteSpace(format)) format = parts.Length >= 3 ? parts[2].Trim() : parts[1].Trim();

                // A row whose name is still blank after the fallback is dropped.
                if (string.IsNullOrWhiteSpace(sheetName)) continue;

                // Matching uses the exact, case-sensitive sheet name and takes the first hit. If
                // the CSV repeats a name, each row becomes its own layout, and both copy data from
                // the same existing entry.
                var existing = savedSheetLayouts.FirstOrDefault(x => x.SheetName == sheetName);

                newLayouts.Add(new SheetLayoutData
                {
                    SheetName = sheetName,
                    SheetCode = sheetCode,
                    Format = format,
                    SelectedForOutput = existing != null && existing.SelectedForOutput,
                    CreatedSheetUniqueId = existing != null ? existing.CreatedSheetUniqueId : "",
                    SheetTitle = existing != null ? existing.SheetTitle : "",
                    SheetNumber = existing != null ? existing.SheetNumber : "",
                    ViewUniqueIds = existing != null ? new List<string>(existing.ViewUniqueIds) : new List<string>(),
                    ViewScales = existing != null ? new Dictionary<string, int>(existing.ViewScales) : new Dictionary<string, int>(),
                    ManualPlacements = existing != null ? new Dictionary<string, SheetViewPlacement>(existing.ManualPlacements) : new Dictionary<string, SheetViewPlacement>(),
                    SheetSpecificViewUniqueIds = existing != null ? new Dictionary<string, string>(existing.SheetSpecificViewUniqueIds) : new Dictionary<string, string>()
                });
            }

            // Layouts whose names are absent from the CSV are dropped here, before
            // EnsureExistingSheetsAreInLayoutList runs.
            savedSheetLayouts = newLayouts;
            EnsureExistingSheetsAreInLayoutList();
            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();
            QueueSmartLayoutStatusRefresh();

            MessageBox.Show("CSV elaborati caricato e salvato nel progetto!");
        }

        /// <summary>
        /// After a Yes answer, empties the layout list and rebuilds it through
        /// EnsureExistingSheetsAreInLayoutList and SyncLayoutsFromRevit, then saves and repaints.
        /// The confirmation text says that sheets already in the Revit model remain visible in the
        /// Smart Layout tab.
        /// </summary>
        private void BtnClearSheetCsv_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show(
                "Vuoi togliere l'elenco elaborati CSV dalla griglia? Le tavole gia presenti nel modello Revit resteranno leggibili nella tab Smart Layout.",
                "VALVINO BIM Composer",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes) return;

            savedSheetLayouts.Clear();
            // The sheet lookup cache is invalidated before the rebuild calls that follow.
            InvalidateSheetLookupCache();
            EnsureExistingSheetsAreInLayoutList();
            SyncLayoutsFromRevit();
            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();
            RefreshAssociatedViewsList();
            pnlSheetPreview.Invalidate();
        }

        /// <summary>
        /// Adds a layout entry, not a Revit sheet, for the title-block type picked in the dialog.
        /// Its Format comes from ExtractFormatCode applied to the type name, and it starts with no
        /// views, code, number or title.
        /// </summary>
        private void BtnCreateEmptySheet_Click(object sender, EventArgs e)
        {
            FamilySymbol symbol = PickTitleBlockSymbolForEmptySheet();
            if (symbol == null) return;

            string baseName = "Nuova tavola";
            int index = 1;
            string sheetName = baseName + " " + index.ToString("00");

            // The name counter uses a minimum of two digits: if "Nuova tavola 01" and "02" exist,
            // the result is "03", and index 100 gives "Nuova tavola 100". Comparison is exact.
            while (savedSheetLayouts.Any(x => x.SheetName == sheetName))
            {
                index++;
                sheetName = baseName + " " + index.ToString("00");
            }

            SheetLayoutData layout = new SheetLayoutData
            {
                SheetName = sheetName,
                SheetCode = "",
                Format = ExtractFormatCode(symbol.Name),
                SheetNumber = "",
                SheetTitle = "",
                SelectedForOutput = false,
                ViewUniqueIds = new List<string>(),
                ViewScales = new Dictionary<string, int>(),
                ManualPlacements = new Dictionary<string, SheetViewPlacement>(),
                SheetSpecificViewUniqueIds = new Dictionary<string, string>()
            };

            savedSheetLayouts.Add(layout);
            // Remembering the family makes both this dialog and LoadTitleBlockFamilies preselect
            // it next time.
            selectedTitleBlockFamilyName = symbol.Family.Name;
            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();
            SelectSheetRow(layout.SheetName);
            ResizeSheetPreviewForLayout(layout);
            pnlSheetPreview.Invalidate();
        }

        /// <summary>
        /// Sets the note on the first item with the given UniqueId and repaints the list so the
        /// item turns red. It does nothing for a blank id or a missing list.
        /// </summary>
        private void MarkViewAsUsedInAvailableList(string uniqueId)
        {
            if (lstViews == null || string.IsNullOrWhiteSpace(uniqueId)) return;

            for (int i = 0; i < lstViews.Items.Count; i++)
            {
                ViewListItem item = lstViews.Items[i] as ViewListItem;
                if (item == null || item.UniqueId != uniqueId) continue;
                item.Note = "gia inserita";
                break;
            }

            lstViews.Invalidate();
        }

        /// <summary>
        /// Shows a modal dialog for choosing a title-block family and type. It returns the matching
        /// FamilySymbol, or null when the model has no title blocks (after a message) or the user
        /// cancels. Types without a Family are left out, and the rest are sorted by family name and
        /// then type name.
        /// </summary>
        private FamilySymbol PickTitleBlockSymbolForEmptySheet()
        {
            var symbols = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(x => x.Family != null)
                .OrderBy(x => x.Family.Name)
                .ThenBy(x => x.Name)
                .ToList();

            if (symbols.Count == 0)
            {
                MessageBox.Show("Nessun cartiglio trovato nel modello.");
                return null;
            }

            // Each control is created in a using block, so all of them are disposed when the
            // dialog closes.
            using (Form dlg = new Form())
            using (Label lblFamily = new Label())
            using (Label lblType = new Label())
            using (ComboBox cmbFamily = new ComboBox())
            using (ComboBox cmbType = new ComboBox())
            using (Button btnOk = new Button())
            using (Button btnCancel = new Button())
            {
                dlg.Text = "Crea nuova tavola vuota";
                dlg.Width = 460;
                dlg.Height = 210;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.StartPosition = FormStartPosition.CenterParent;

                lblFamily.Text = "Famiglia cartiglio";
                lblFamily.Left = 20;
                lblFamily.Top = 22;
                lblFamily.Width = 140;

                cmbFamily.Left = 165;
                cmbFamily.Top = 18;
                cmbFamily.Width = 250;
                cmbFamily.DropDownStyle = ComboBoxStyle.DropDownList;

                lblType.Text = "Tipo / formato";
                lblType.Left = 20;
                lblType.Top = 68;
                lblType.Width = 140;

                cmbType.Left = 165;
                cmbType.Top = 64;
                cmbType.Width = 250;
                cmbType.DropDownStyle = ComboBoxStyle.DropDownList;

                btnOk.Text = "Crea";
                btnOk.Left = 165;
                btnOk.Top = 118;
                btnOk.Width = 110;
                btnOk.DialogResult = DialogResult.OK;

                btnCancel.Text = "Annulla";
                btnCancel.Left = 305;
                btnCancel.Top = 118;
                btnCancel.Width = 110;
                btnCancel.DialogResult = DialogResult.Cancel;

                foreach (string family in symbols.Select(x => x.Family.Name).Distinct().OrderBy(x => x))
                {
                    cmbFamily.Items.Add(family);
                }

                // Repopulates the type combo with the types of the family currently shown and
                // selects the first type.
                Action loadTypes = delegate
                {
                    cmbType.Items.Clear();
                    string family = cmbFamily.Text;
                    foreach (FamilySymbol symbol in symbols.Where(x => x.Family.Name == family))
                    {
                        cmbType.Items.Add(symbol.Name);
                    }
                    if (cmbType.Items.Count > 0) cmbType.SelectedIndex = 0;
                };

                // The handler is attached before the family is preselected below, so that first
                // selection already fills the type combo. Attaching it afterwards would leave the
                // types empty until the user changes family.
                cmbFamily.SelectedIndexChanged += delegate
                {
                    loadTypes();
                };

                if (!string.IsNullOrWhiteSpace(selectedTitleBlockFamilyName) && cmbFamily.Items.Contains(selectedTitleBlockFamilyName))
                {
                    cmbFamily.SelectedItem = selectedTitleBlockFamilyName;
                }
                else if (cmbFamily.Items.Count > 0)
                {
                    cmbFamily.SelectedIndex = 0;
                }

                dlg.Controls.Add(lblFamily);
                dlg.Controls.Add(cmbFamily);
                dlg.Controls.Add(lblType);
                dlg.Controls.Add(cmbType);
                dlg.Controls.Add(btnOk);
                dlg.Controls.Add(btnCancel);
                dlg.AcceptButton = btnOk;
                dlg.CancelButton = btnCancel;
                ApplyDarkTheme(dlg);
                MakeButtonsReadable(dlg);

                // Pressing Enter or Escape maps to OK or Cancel through AcceptButton and
                // CancelButton.
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;

                // Matches on both family and type text. It returns null if nothing matches, for
                // example when the type combo is empty.
                return symbols.FirstOrDefault(x => x.Family.Name == cmbFamily.Text && x.Name == cmbType.Text);
            }
        }

        /// <summary>
        /// Runs one transaction over all layouts. For each layout that has an existing Revit sheet,
        /// it applies the title, updates the sheet content and writes the result text to the
        /// layout's status row. Layouts without a sheet are skipped. Saving and the UI refresh
        /// happen only after Commit.
        /// </summary>
        private void BtnSaveSheetSetup_Click(object sender, EventArgs e)
        {
            using (Transaction tx = new Transaction(_doc, "VALVINO Save And Update Existing Sheets"))
            {
                tx.Start();

                foreach (SheetLayoutData layout in savedSheetLayouts)
                {
                    ViewSheet existingSheet = GetExistingSheet(layout);
                    if (existingSheet == null) continue;

                    ApplySheetTitle(existingSheet, layout);

                    string result;
                    UpdateExistingSheetContent(existingSheet, layout, out result);
                    SetLayoutStatusRow(layout, result);
                }

                tx.Commit();
            }

            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();
            SheetLayoutData selected = GetSelectedSheetLayout();
            if (selected != null)
            {
                EnsureAllLayoutViewsVisibleInPreview(selected);
            }
            pnlSheetPreview.Invalidate();

            MessageBox.Show("Setup salvato e tavole Revit aggiornate.");
        }

        /// <summary>
        /// Refreshes the associated-views list and the preview for the newly selected layout. Work
        /// is done only when previewSheetBounds has no entry for the sheet name. If a Revit sheet
        /// exists, its content is evaluated and the status row updated; otherwise preview bounds
        /// are created for the layout.
        /// </summary>
        private void GridSheets_SelectionChanged(object sender, EventArgs e)
        {
            RefreshAssociatedViewsList();
            SheetLayoutData selected = GetSelectedSheetLayout();
            if (selected != null)
            {
                if (!previewSheetBounds.ContainsKey(selected.SheetName))
                {
                    ViewSheet existingSheet = GetExistingSheet(selected);
                    if (existingSheet != null)
                    {
                        string message;
                        EvaluateExistingSheetContent(existingSheet, selected, out message);
                        SetLayoutStatusRow(selected, message);
                    }
                    else
                    {
                        EnsurePreviewBoundsForLayout(selected);
                    }
                }

                EnsureAllLayoutViewsVisibleInPreview(selected);
                ResizeSheetPreviewForLayout(selected);
            }
            pnlSheetPreview.Invalidate();
        }

        private void GridSheets_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Only column 0 (the selection checkbox, which is synced and saved) and columns 6 and
            // 7 (number and title) react to edits. Every other column is ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 6 || e.ColumnIndex > 7)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == 0)
                {
                    SyncSheetSelectionFromGrid();
                    SaveSheetLayoutsToModel();
                }
                return;
            }

            DataGridViewRow row = gridSheets.Rows[e.RowIndex];
            SheetLayoutData layout = row.Tag as SheetLayoutData;
            if (layout == null)
            {
                // When a row has no Tag, the layout is found by the sheet name in column 1.
                string sheetName = row.Cells[1].Value?.ToString();
                layout = savedSheetLayouts.FirstOrDefault(x => x.SheetName == sheetName);
            }
            if (layout == null) return;

            // A null cell value keeps the previous number or title. An empty string, however, is
            // stored.
            layout.SheetNumber = row.Cells[6].Value?.ToString() ?? layout.SheetNumber;
            layout.SheetTitle = row.Cells[7].Value?.ToString() ?? layout.SheetTitle;

            // The title is written to Revit only when the layout already has a sheet. The
            // transaction is committed in either case.
            using (Transaction tx = new Transaction(_doc, "VALVINO Update Sheet Title"))
            {
                tx.Start();
                ViewSheet sheet = GetExistingSheet(layout);
                if (sheet != null)
                {
                    ApplySheetTitle(sheet, layout);
                }
                tx.Commit();
            }

            SaveSheetLayoutsToModel();
        }

        /// <summary>
        /// A double-click on the "Sel" column toggles the output flag, but only for layouts that
        /// have no Revit sheet yet. The cell and the layout are updated together and then saved.
        /// </summary>
        private void GridSheets_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (gridSheets.Columns[e.ColumnIndex].Name != "Sel") return;

            DataGridViewRow row = gridSheets.Rows[e.RowIndex];
            SheetLayoutData layout = row.Tag as SheetLayoutData;
            if (layout == null) return;
            if (GetExistingSheet(layout) != null) return;

            bool selected = row.Cells[0].Value != null && Convert.ToBoolean(row.Cells[0].Value);
            row.Cells[0].Value = !selected;
            layout.SelectedForOutput = !selected;
            SaveSheetLayoutsToModel();
            gridSheets.InvalidateRow(e.RowIndex);
        }

        /// <summary>
        /// Acts only on a click in the "Elimina" column whose cell text is exactly "X", and only
        /// for a layout linked to an existing Revit sheet. After confirmation, the sheet is deleted
        /// in its own transaction.
        /// </summary>
        private void GridSheets_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (gridSheets.Columns[e.ColumnIndex].Name != "Elimina") return;

            DataGridViewRow row = gridSheets.Rows[e.RowIndex];
            SheetLayoutData layout = row.Tag as SheetLayoutData;
            if (layout == null) return;

            string value = row.Cells[e.ColumnIndex].Value == null ? "" : row.Cells[e.ColumnIndex].Value.ToString();
            if (value != "X") return;

            ViewSheet sheet = GetExistingSheet(layout);
            if (sheet == null) return;

            DialogResult result = MessageBox.Show(
                "Vuoi cancellare questa tavola da Revit?",
                "VALVINO BIM Composer",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            using (Transaction tx = new Transaction(_doc, "VALVINO Delete Sheet"))
            {
                tx.Start();
                _doc.Delete(sheet.Id);
                tx.Commit();
            }

            // The cache is invalidated right after the deletion and before the refresh calls below
            // look sheets up again.
            InvalidateSheetLookupCache();
            layout.CreatedSheetUniqueId = "";
            layout.LayoutStatus = "";
            // The layout entry stays in the list with its name, code and format, but loses its
            // sheet link and all view data. Its views therefore stop counting as used when
            // LoadAllInsertableViewsList rebuilds the notes.
            layout.ViewUniqueIds.Clear();
            layout.ViewScales.Clear();
            layout.ManualPlacements.Clear();
            layout.SheetSpecificViewUniqueIds.Clear();

            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();
            RefreshAssociatedViewsList();
            LoadAllInsertableViewsList();
            pnlSheetPreview.Invalidate();
        }

        /// <summary>
        /// Rows with a non-blank status are painted light green when the status is exactly "Margini
        /// rispettati" and light coral for any other text. The editable number and title columns (6
        /// and 7) keep their normal style.
        /// </summary>
        private void GridSheets_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= gridSheets.Rows.Count || e.ColumnIndex < 0) return;

            DataGridViewRow row = gridSheets.Rows[e.RowIndex];
            SheetLayoutData layout = row.Tag as SheetLayoutData;
            if (layout == null || string.IsNullOrWhiteSpace(layout.LayoutStatus)) return;

            if (e.ColumnIndex == 6 || e.ColumnIndex == 7) return;

            e.CellStyle.BackColor = layout.LayoutStatus == "Margini rispettati" ? Color.LightGreen : Color.LightCoral;
            e.CellStyle.ForeColor = Color.Black;
        }

        /// <summary>
        /// Shows the scale of the selected associated view in the scale combo. A per-layout
        /// override in ViewScales wins over the item's own scale. A scale of 0, or one not found
        /// among the combo items, leaves the combo unchanged.
        /// </summary>
        private void LstSheetViews_SelectedIndexChanged(object sender, EventArgs e)
        {
            SheetLayoutData layout = GetSelectedSheetLayout();
            ViewListItem item = lstSheetViews.SelectedItem as ViewListItem;
            if (layout == null || item == null) return;

            int scale = item.Scale;
            if (layout.ViewScales.ContainsKey(item.UniqueId))
            {
                scale = layout.ViewScales[item.UniqueId];
            }

            // The flag stops CmbViewScale_SelectedIndexChanged from applying a scale during this
            // programmatic change. The finally block clears it even if selection throws.
            suppressViewScaleChange = true;
            try
            {
                if (scale > 0 && cmbViewScale.Items.Contains(scale))
                {
                    cmbViewScale.SelectedItem = scale;
                }
            }
            finally
            {
                suppressViewScaleChange = false;
            }
        }

        private void CmbViewScale_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (suppressViewScaleChange) return;
            ApplySelectedViewScale(false);
        }

        /// <summary>
        /// Adds the selected available view to the selected layout. A view may belong to only one
        /// layout, and another layout that owns it blocks the add. The view id is added once. The
        /// item's scale is stored only when it is positive and no override already exists, so a
        /// scale chosen earlier is kept.
        /// </summary>
        private void BtnAddViewToSheet_Click(object sender, EventArgs e)
        {
            SheetLayoutData layout = GetSelectedSheetLayout();
            if (layout == null)
            {
                MessageBox.Show("Seleziona prima una tavola.");
                return;
            }

            ViewListItem item = lstViews.SelectedItem as ViewListItem;
            if (item == null)
            {
                EnsureSmartLayoutViewsListReady();
                MessageBox.Show("Seleziona una vista da aggiungere.");
                return;
            }

            // ReferenceEquals excludes the target layout itself, so adding a view again to its own
            // layout is allowed and does not duplicate it.
            SheetLayoutData existingOwner = savedSheetLayouts.FirstOrDefault(l => !Object.ReferenceEquals(l, layout) && l.ViewUniqueIds.Contains(item.UniqueId));
            if (existingOwner != null)
            {
                MessageBox.Show("Questa vista e gia inserita nella tavola: " + existingOwner.SheetName);
                // Reloading recomputes every item's note from savedSheetLayouts, so a view that
                // was not yet shown as used turns red.
                LoadAllInsertableViewsList();
                return;
            }

            if (!layout.ViewUniqueIds.Contains(item.UniqueId))
            {
                layout.ViewUniqueIds.Add(item.UniqueId);
            }

            if (item.Scale > 0 && !layout.ViewScales.ContainsKey(item.UniqueId))
            {
                layout.ViewScales[item.UniqueId] = item.Scale;
            }

            AddOrCenterPreviewRect(layout, item);
            EnsureAllLayoutViewsVisibleInPreview(layout);

            SaveSheetLayoutsToModel();
            MarkViewAsUsedInAvailableList(item.UniqueId);
            RefreshSheetGridFromSavedData();
            // The grid refresh can change the selected row, so the layout's row is selected again
            // before the associated views are refreshed.
            SelectSheetRow(layout.SheetName);
            RefreshAssociatedViewsList();
            lstViews.Invalidate();
            // The selection is read again after the refresh. If the grid has no selected row, the
            // layout just edited is used for the preview.
            SheetLayoutData selected = GetSelectedSheetLayout();
            if (selected == null) selected = layout;
            EnsureAllLayoutViewsVisibleInPreview(selected);
            ResizeSheetPreviewForLayout(selected);
            pnlSheetPreview.Invalidate();
        }
    }
}
