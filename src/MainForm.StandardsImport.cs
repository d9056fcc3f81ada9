/*
 * Copies selected groups of project-standard elements (materials, fill and line patterns, text,
 * dimension and filled-region types, view family types, filters) from a model file into the
 * current document, and lays out the sheet-layout tab with its grid, lists, preview panel and
 * buttons. The import opens the source file, resolves each selected group label to element ids,
 * copies them in one transaction on `_doc` and returns a newline-joined log. Other helpers save
 * and restore the extractor's path and checked options, and change how `CheckedListBox` controls
 * behave and draw. Double-click toggles items, and "Family :: Type" or category-prefixed entries
 * are shown indented as child rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using Control = System.Windows.Forms.Control;
using Color = System.Drawing.Color;
using Rectangle = System.Drawing.Rectangle;
using Panel = System.Windows.Forms.Panel;
using ComboBox = System.Windows.Forms.ComboBox;
using TextBox = System.Windows.Forms.TextBox;
using Label = System.Windows.Forms.Label;
using Button = System.Windows.Forms.Button;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns a report rather than throwing: per-group copy errors are logged and skipped, and
        /// any other exception from opening, starting or committing is caught by the outer handler
        /// and logged as one line. The source document is opened here and always closed in
        /// `finally`.
        /// </summary>
        private string ImportProjectStandardsFromClosedModel(string sourcePath, List<string> selected)
        {
            // Declared outside the `try` so `finally` can close it even when the copy fails.
            Document sourceDoc = null;
            var log = new List<string>();

            try
            {
                // If opening fails, control jumps to the outer `catch`, no group is processed and
                // the log holds only the error line.
                sourceDoc = _doc.Application.OpenDocumentFile(sourcePath);

                CopyPasteOptions cpOptions = new CopyPasteOptions();
                // Type-name clashes between source and target are resolved by
                // ValvinoDuplicateTypeNamesHandler rather than by the default prompt.
                cpOptions.SetDuplicateTypeNamesHandler(new ValvinoDuplicateTypeNamesHandler());

                // One transaction covers every group, so groups copied earlier stay in the commit
                // even when a later group fails inside its own `try`.
                using (Transaction t = new Transaction(_doc, "VALVINO Import Project Standards"))
                {
                    t.Start();

                    // The log follows the order of `selected`; a label listed twice is copied
                    // twice.
                    foreach (string group in selected)
                    {
                        // Labels are matched by substring in `GetProjectStandardElementIds`; an
                        // unrecognised label yields an empty list and lands in the "nothing found"
                        // branch.
                        ICollection<ElementId> ids = GetProjectStandardElementIds(sourceDoc, group);
                        if (ids.Count == 0)
                        {
                            log.Add(group + ": nessun elemento trovato");
                            continue;
                        }

                        try
                        {
                            // Copies between documents with no geometric offset; the handler set
                            // on `cpOptions` decides what happens when a type name already exists
                            // in `_doc`.
                            var copiedIds = ElementTransformUtils.CopyElements(
                                sourceDoc,
                                ids,
                                _doc,
                                Transform.Identity,
                                cpOptions);

                            // Reports the number of ids `CopyElements` returned, which can differ
                            // from `ids.Count`.
                            log.Add(group + ": importati/aggiornati " + copiedIds.Count + " elementi");
                        }
                        catch (Exception ex)
                        {
                            log.Add(group + ": non importato - " + ex.Message);
                        }
                    }

                    // Commits even when every group failed or was empty.
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                log.Add("Errore apertura modello sorgente: " + ex.Message);
            }
            finally
            {
                // `Close(false)` discards any changes to the source file; a failure while closing
                // is swallowed so the log is still returned.
                if (sourceDoc != null)
                {
                    try { sourceDoc.Close(false); } catch { }
                }
            }

            // Example: two groups give "Materiali: importati/aggiornati 12 elementi" and "Filtri:
            // nessun elemento trovato" on separate lines.
            return string.Join(Environment.NewLine, log);
        }
        /// <summary>
        /// Copies the path text and checked labels into the saved fields; each step is skipped when
        /// its control has not been created. `Cast&lt;string&gt;` requires every checked item to be
        /// a string.
        /// </summary>
        private void SaveStandardsExtractorUiState()
        {
            if (txtStandardsSource != null)
                savedStandardsSourcePath = txtStandardsSource.Text ?? "";

            if (clbStandardsOptions != null)
                savedStandardsOptions = clbStandardsOptions.CheckedItems.Cast<string>().ToList();
        }

        /// <summary>
        /// Restores the saved state by matching each item's `ToString()` against the saved labels;
        /// items not in the list are unchecked. An empty saved list leaves the current checks
        /// untouched.
        /// </summary>
        private void ApplySavedStandardsExtractorUi()
        {
            if (txtStandardsSource != null)
                txtStandardsSource.Text = savedStandardsSourcePath ?? "";

            if (clbStandardsOptions != null && savedStandardsOptions.Count > 0)
            {
                for (int i = 0; i < clbStandardsOptions.Items.Count; i++)
                {
                    string item = clbStandardsOptions.Items[i].ToString();
                    clbStandardsOptions.SetItemChecked(i, savedStandardsOptions.Contains(item));
                }
            }
        }

        /// <summary>
        /// Maps a group label to one element class by case-sensitive substring tests in a fixed
        /// order, so the first match wins. Each branch returns the ids of every element of that
        /// class in the source document, and an unmatched label returns an empty list.
        /// </summary>
        private ICollection<ElementId> GetProjectStandardElementIds(Document sourceDoc, string group)
        {
            if (group.Contains("Materiali"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(Material))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("fill pattern"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(FillPatternElement))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("Pattern linee"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(LinePatternElement))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("Tipi testo"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(TextNoteType))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("Tipi quota"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(DimensionType))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("regioni"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(FilledRegionType))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("Tipi vista"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(ViewFamilyType))
                    .Select(e => e.Id)
                    .ToList();

            if (group.Contains("Filtri"))
                return new FilteredElementCollector(sourceDoc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Select(e => e.Id)
                    .ToList();

            return new List<ElementId>();
        }


        /// <summary>
        /// Builds the sheet-layout tab with absolute pixel coordinates, stores each control in a
        /// form field, wires the handlers and only then adds the controls to `tab`.
        /// </summary>
        private void BuildSmartLayoutTab(TabPage tab)
        {
            btnLoadSheetCsv = new Button { Text = "Carica elenco elaborati CSV", Left = 20, Top = 20, Width = 210 };
            lblTitleBlockFamily = new Label { Text = "Famiglia cartiglio da usare:", Left = 250, Top = 25, Width = 180 };
            cmbTitleBlockFamilies = new ComboBox
            {
                Left = 430,
                Top = 20,
                Width = 260,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            btnCreateSheets = new Button { Text = "Crea tavola in Revit", Left = 64, Top = 625, Width = 170, Height = 30 };
            btnCreateEmptySheet = new Button { Text = "+", Left = 300, Top = 625, Width = 42, Height = 30, Tag = "Aggiungi tavola vuota" };
            btnSaveSheetSetup = new Button { Text = "SALVA SETUP", Left = 930, Top = 20, Width = 140 };
            btnApplyCsvSheetData = new Button { Text = "Numero/titolo da CSV", Left = 585, Top = 625, Width = 165, Height = 30 };
            btnClearSheetCsv = new Button { Text = "Togli elenco elaborati CSV", Left = 20, Top = 64, Width = 220, Height = 28 };
            gridSheets = new DataGridView
            {
                Left = 20,
                Top = 100,
                Width = 820,
                Height = 510,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Both,
                AllowUserToResizeColumns = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                ReadOnly = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 48
            };
            // Column names are the keys used by all later lookups; the header text is only what
            // the user sees.
            gridSheets.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "OK" });
            gridSheets.Columns.Add("Nome", "Nome Tavola");
            gridSheets.Columns.Add("Codifica", "Codifica Tavola");
            gridSheets.Columns.Add("Formato", "Formato");
            gridSheets.Columns.Add("Viste", "Viste Associate");
            gridSheets.Columns.Add("Stato", "Stato Layout");
            gridSheets.Columns.Add("Numero", "✎ Numero Tavola");
            gridSheets.Columns.Add("Titolo", "✎ Titolo Cartiglio");
            // With `UseColumnTextForButtonValue` false, each button shows its cell's own value
            // instead of the column's `Text`.
            gridSheets.Columns.Add(new DataGridViewButtonColumn { Name = "Elimina", HeaderText = "", Text = "X", UseColumnTextForButtonValue = false });

            // Only `Numero` and `Titolo` accept typing; the checkbox column is read-only, so the
            // grid's own editing cannot toggle it.
            gridSheets.Columns["Sel"].ReadOnly = true;
            gridSheets.Columns["Nome"].ReadOnly = true;
            gridSheets.Columns["Codifica"].ReadOnly = true;
            gridSheets.Columns["Formato"].ReadOnly = true;
            gridSheets.Columns["Viste"].ReadOnly = true;
            gridSheets.Columns["Stato"].ReadOnly = true;
            gridSheets.Columns["Numero"].ReadOnly = false;
            gridSheets.Columns["Titolo"].ReadOnly = false;
            gridSheets.Columns["Elimina"].ReadOnly = true;
            gridSheets.Columns["Sel"].Width = 42;
            gridSheets.Columns["Numero"].Width = 92;
            gridSheets.Columns["Titolo"].Width = 92;
            gridSheets.Columns["Elimina"].Width = 44;
            // `DisplayIndex` reorders columns on screen without changing their `Columns` index, so
            // the delete button shows second although it was added last.
            gridSheets.Columns["Sel"].DisplayIndex = 0;
            gridSheets.Columns["Elimina"].DisplayIndex = 1;
            gridSheets.Columns["Nome"].DisplayIndex = 2;
            gridSheets.Columns["Codifica"].DisplayIndex = 3;
            gridSheets.Columns["Formato"].DisplayIndex = 4;
            gridSheets.Columns["Viste"].DisplayIndex = 5;
            gridSheets.Columns["Stato"].DisplayIndex = 6;
            gridSheets.Columns["Numero"].DisplayIndex = 7;
            gridSheets.Columns["Titolo"].DisplayIndex = 8;

            // Ends any pending edit on a double-click outside the three interactive columns.
            // Another `CellDoubleClick` handler is attached below, and both run in the order they
            // were added.
            gridSheets.CellDoubleClick += (s, e) =>
            {
                if (e.ColumnIndex != gridSheets.Columns["Sel"].Index &&
                    e.ColumnIndex != gridSheets.Columns["Numero"].Index &&
                    e.ColumnIndex != gridSheets.Columns["Titolo"].Index)
                    gridSheets.EndEdit();
            };

            btnExportPdf = new Button { Text = "Esporta PDF", Left = 20, Top = 668, Width = 260 };

            lstViews = new ListBox { Left = 860, Top = 70, Width = 300, Height = 285 };
            lstViews.DrawMode = DrawMode.OwnerDrawFixed;
            lstViews.DrawItem += LstViews_DrawItem;
            lstSheetViews = new ListBox { Left = 1240, Top = 70, Width = 340, Height = 285, SelectionMode = SelectionMode.MultiExtended };

            btnAddViewToSheet = new Button { Text = "Aggiungi Vista", Left = 860, Top = 365, Width = 140 };
            btnRemoveViewFromSheet = new Button { Text = "Rimuovi Vista", Left = 1240, Top = 365, Width = 150 };
            cmbViewScale = new ComboBox
            {
                Left = 1410,
                Top = 365,
                Width = 80,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Scale denominators offered for the view placed on the sheet.
            foreach (int scaleValue in new[] { 20, 25, 50, 75, 100, 150, 200, 250, 500, 750, 1000, 1500, 2000, 2500, 5000 })
                cmbViewScale.Items.Add(scaleValue);

            // Works because `SelectedItem` compares the boxed `int` 100 by value with the boxed
            // items. It is set before `SelectedIndexChanged` is subscribed, so this initial choice
            // does not run the handler.
            cmbViewScale.SelectedItem = 100;

            cmbViewScale.SelectedIndexChanged += CmbViewScale_SelectedIndexChanged;

            pnlSheetPreview = new Panel { Left = 1240, Top = 415, Width = 320, Height = 175, BorderStyle = BorderStyle.None, BackColor = Color.White };
            // The preview is repainted while dragging with the mouse handlers below; double
            // buffering cuts flicker.
            EnableDoubleBuffer(pnlSheetPreview);
            gridTitleBlockParams = new DataGridView
            {
                Left = 860,
                Top = 415,
                Width = 350,
                Height = 205,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.EnableResizing,
                ColumnHeadersHeight = 56,
                RowHeadersWidth = 28
            };
            // `Parametro` is read-only; only the shared value column is editable.
            gridTitleBlockParams.Columns.Add("Parametro", "Parametro Cartiglio");
            gridTitleBlockParams.Columns.Add("Valore", "✎ Valore comune");
            gridTitleBlockParams.Columns["Parametro"].ReadOnly = true;
            gridTitleBlockParams.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            gridTitleBlockParams.RowTemplate.Height = 28;
            gridTitleBlockParams.Columns["Parametro"].Width = 175;
            gridTitleBlockParams.Columns["Valore"].Width = 155;
            gridTitleBlockParams.Columns["Parametro"].MinimumWidth = 165;
            gridTitleBlockParams.Columns["Valore"].MinimumWidth = 150;
            btnLoadTitleBlockParams = new Button { Text = "Leggi Cartiglio", Left = 860, Top = 635, Width = 140 };
            btnApplyTitleBlockParams = new Button { Text = "Applica Cartiglio", Left = 1020, Top = 635, Width = 190 };

            pnlSheetPreview.Paint += PnlSheetPreview_Paint;
            pnlSheetPreview.MouseDown += PnlSheetPreview_MouseDown;
            pnlSheetPreview.MouseMove += PnlSheetPreview_MouseMove;
            pnlSheetPreview.MouseUp += PnlSheetPreview_MouseUp;

            btnLoadSheetCsv.Click += BtnLoadSheetCsv_Click;
            btnCreateSheets.Click += BtnCreateSheets_Click;
            btnCreateEmptySheet.Click += BtnCreateEmptySheet_Click;
            btnExportPdf.Click += BtnExportPdf_Click;
            btnSaveSheetSetup.Click += BtnSaveSheetSetup_Click;
            btnApplyCsvSheetData.Click += BtnApplyCsvSheetData_Click;
            btnClearSheetCsv.Click += BtnClearSheetCsv_Click;
            btnAddViewToSheet.Click += BtnAddViewToSheet_Click;
            btnRemoveViewFromSheet.Click += BtnRemoveViewFromSheet_Click;
            btnLoadTitleBlockParams.Click += BtnLoadTitleBlockParams_Click;
            btnApplyTitleBlockParams.Click += BtnApplyTitleBlockParams_Click;
            // A double-click in the view list runs the same handler as the "Aggiungi Vista"
            // button.
            lstViews.DoubleClick += BtnAddViewToSheet_Click;
            lstSheetViews.SelectedIndexChanged += LstSheetViews_SelectedIndexChanged;
            gridSheets.SelectionChanged += GridSheets_SelectionChanged;
            gridSheets.CellEndEdit += GridSheets_CellEndEdit;
            gridSheets.CellDoubleClick += GridSheets_CellDoubleClick;
            gridSheets.CellContentClick += GridSheets_CellContentClick;
            gridSheets.CellFormatting += GridSheets_CellFormatting;
            // Every title-block family change stores the name, saves the layouts to the model and
            // re-evaluates all layouts.
            cmbTitleBlockFamilies.SelectedIndexChanged += (s, e) =>
            {
                selectedTitleBlockFamilyName = cmbTitleBlockFamilies.Text;
                SaveSheetLayoutsToModel();
                AutoEvaluateAllLayouts(false);
            };

            tab.Controls.Add(btnLoadSheetCsv);
            tab.Controls.Add(lblTitleBlockFamily);
            tab.Controls.Add(cmbTitleBlockFamilies);
            tab.Controls.Add(btnCreateSheets);
            tab.Controls.Add(btnCreateEmptySheet);
            tab.Controls.Add(btnSaveSheetSetup);
            tab.Controls.Add(btnApplyCsvSheetData);
            tab.Controls.Add(btnClearSheetCsv);
            tab.Controls.Add(gridSheets);
            tab.Controls.Add(btnExportPdf);
            tab.Controls.Add(lstViews);
            tab.Controls.Add(lstSheetViews);
            tab.Controls.Add(btnAddViewToSheet);
            tab.Controls.Add(btnRemoveViewFromSheet);
            tab.Controls.Add(cmbViewScale);
            tab.Controls.Add(pnlSheetPreview);
            tab.Controls.Add(gridTitleBlockParams);
            tab.Controls.Add(btnLoadTitleBlockParams);
            tab.Controls.Add(btnApplyTitleBlockParams);
        }
        /// <summary>
        /// `DoubleBuffered` is protected on `Control`, so it is set through reflection; if the
        /// property is not found, nothing happens.
        /// </summary>
        private void EnableDoubleBuffer(Control control)
        {
            var prop = typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (prop != null) prop.SetValue(control, true, null);
        }
        /// <summary>
        /// Makes a single left click select without checking, so only a double-click toggles an
        /// item. Each list's last clicked index is recorded in `checkedListLastIndex`. The
        /// form-wide `allowCheckedListToggle` flag opens a short window in which the `ItemCheck`
        /// veto lets the double-click's own change through.
        /// </summary>
        private void EnableCheckedListRangeSelection(CheckedListBox list)
        {
            if (list == null) return;
            // Even with `CheckOnClick` off, clicking an already selected item still toggles it;
            // the `ItemCheck` handler below cancels that.
            list.CheckOnClick = false;
            list.MouseDown += (s, e) =>
            {
                // `IndexFromPoint` returns a negative value when the click is below the last item,
                // so the recorded index is left as it was.
                int index = list.IndexFromPoint(e.Location);
                if (index >= 0)
                    checkedListLastIndex[list] = index;
            };

            list.ItemCheck += (s, e) =>
            {
                // Reverts any check change made while the left button is held, unless the flag is
                // set. Keyboard toggles (space) still pass because no mouse button is down.
                if (!allowCheckedListToggle && Control.MouseButtons == MouseButtons.Left)
                    e.NewValue = e.CurrentValue;
            };

            list.MouseDoubleClick += (s, e) =>
            {
                int index = list.IndexFromPoint(e.Location);
                if (index < 0) return;

                // The flag must be on before `SetItemChecked`, or the veto above would revert this
                // change too; `finally` clears it even if the toggle throws.
                allowCheckedListToggle = true;
                try
                {
                    bool newState = !list.GetItemChecked(index);
                    list.SetItemChecked(index, newState);
                    checkedListLastIndex[list] = index;
                }
                finally
                {
                    allowCheckedListToggle = false;
                }
            };
        }

        /// <summary>
        /// Removing the handler before adding it keeps a repeated call from drawing every item
        /// twice.
        /// </summary>
        private void EnableHierarchicalCheckedListRendering(CheckedListBox list)
        {
            if (list == null) return;
            list.DrawMode = DrawMode.OwnerDrawFixed;
            list.ItemHeight = 22;
            list.DrawItem -= HierarchicalCheckedList_DrawItem;
            list.DrawItem += HierarchicalCheckedList_DrawItem;
        }

        /// <summary>
        /// Draws one row: a black (or blue when selected) background, a checkbox, and text indented
        /// with a tree connector for type rows. Family lists grey out names missing from
        /// `cachedUsedModelFamilyNames`.
        /// </summary>
        private void HierarchicalCheckedList_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            CheckedListBox list = sender as CheckedListBox;
            if (list == null || e.Index < 0 || e.Index >= list.Items.Count) return;

            string raw = list.Items[e.Index].ToString();
            // For `clbFamilies`, the display string is reduced to the real family name for the
            // usage and category lookups.
            string actualName = list == clbFamilies ? GetCompileFamilyActualName(raw) : raw;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool isChecked = list.GetItemChecked(e.Index);
            bool isTypeItem = IsTypeListItem(raw);
            // Greying applies only to the two family lists and only once the usage cache exists;
            // with a null cache no row is greyed.
            bool isUnused = (list == clbFamilies || list == clbReviewFamilies)
                            && cachedUsedModelFamilyNames != null
                            && !cachedUsedModelFamilyNames.Contains(Normalize(actualName));
            string displayText = GetHierarchicalListDisplayText(raw);
            string categoryLabel = "";
            // Prepends the category only for `clbFamilies` rows not starting with "(" and only
            // when the category differs from the shown text after `Normalize`. For example,
            // "Porta" in category "Porte" becomes "(Porte) Porta".
            if (list == clbFamilies
                && cachedModelFamilyCategoryLabels != null
                && !raw.StartsWith("(")
                && cachedModelFamilyCategoryLabels.TryGetValue(actualName, out categoryLabel)
                && !string.IsNullOrWhiteSpace(categoryLabel)
                && Normalize(categoryLabel) != Normalize(displayText))
            {
                displayText = "(" + categoryLabel + ") " + displayText;
            }

            // Unused rows take precedence: RGB 145 grey, then RGB 210 for type rows, otherwise
            // white.
            Color bg = selected ? Color.FromArgb(0, 120, 215) : Color.Black;
            Color fg = isUnused ? Color.FromArgb(145, 145, 145)
                : isTypeItem ? Color.FromArgb(210, 210, 210)
                : Color.White;

            using (SolidBrush backBrush = new SolidBrush(bg))
                e.Graphics.FillRectangle(backBrush, e.Bounds);

            // Centres a 14 px box vertically with a minimum 2 px top offset; at the 22 px item
            // height the top offset is (22 - 14) / 2 = 4.
            Rectangle boxRect = new Rectangle(e.Bounds.Left + 3, e.Bounds.Top + Math.Max(2, (e.Bounds.Height - 14) / 2), 14, 14);
            ButtonState state = isChecked ? ButtonState.Checked : ButtonState.Normal;
            ControlPaint.DrawCheckBox(e.Graphics, boxRect, state);

            // Text starts 23 px from the left, or 41 px for type rows. The connector is a vertical
            // line at x + 25 from top + 4 down to the centre, then a horizontal line to x + 36.
            int textLeft = e.Bounds.Left + 23 + (isTypeItem ? 18 : 0);
            if (isTypeItem)
            {
                using (Pen treePen = new Pen(Color.FromArgb(120, 120, 120)))
                {
                    int centerY = e.Bounds.Top + e.Bounds.Height / 2;
                    e.Graphics.DrawLine(treePen, e.Bounds.Left + 25, centerY, e.Bounds.Left + 36, centerY);
                    e.Graphics.DrawLine(treePen, e.Bounds.Left + 25, e.Bounds.Top + 4, e.Bounds.Left + 25, centerY);
                }
            }

            // The text rectangle ends 2 px before the right edge, and `EndEllipsis` truncates long
            // names with "...".
            TextRenderer.DrawText(
                e.Graphics,
                displayText,
                e.Font,
                new Rectangle(textLeft, e.Bounds.Top, e.Bounds.Right - textLeft - 2, e.Bounds.Height),
                fg,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// A type row is either one of four system-family category prefixes or a valid "Family ::
        /// Type" string; the prefix tests are case-sensitive.
        /// </summary>
        private bool IsTypeListItem(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return text.StartsWith("Muri - ")
                || text.StartsWith("Pavimenti - ")
                || text.StartsWith("Tetti - ")
                || text.StartsWith("Controsoffitti - ")
                || IsLoadableTypeListItem(text);
        }

        /// <summary>
        /// The loadable form is tested first, so "Porta :: 80x210" shows "80x210" and "Muri - Base
        /// 30" shows "Base 30". Other text is returned unchanged.
        /// </summary>
        private string GetHierarchicalListDisplayText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";

            string loadableFamilyName;
            string loadableTypeName;
            if (TryParseLoadableTypeListItem(text, out loadableFamilyName, out loadableTypeName))
                return loadableTypeName;

            string[] prefixes = { "Muri - ", "Pavimenti - ", "Tetti - ", "Controsoffitti - " };
            foreach (string prefix in prefixes)
            {
                if (text.StartsWith(prefix))
                    return text.Substring(prefix.Length);
            }
            return text;
        }

        /// <summary>
        /// Returns "" when either part is blank, and the parser below rejects "", so such an entry
        /// never counts as a type row.
        /// </summary>
        private string CreateLoadableTypeListItem(string familyName, string typeName)
        {
            if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(typeName))
                return "";

            return familyName + " :: " + typeName;
        }

        private bool IsLoadableTypeListItem(string text)
        {
            string familyName;
            string typeName;
            return TryParseLoadableTypeListItem(text, out familyName, out typeName);
        }

        /// <summary>
        /// Splits at the first " :: ". For example, "A :: B :: C" gives family "A" and type "B ::
        /// C". The out values only hold meaningful results when the method returns true.
        /// </summary>
        private bool TryParseLoadableTypeListItem(string text, out string familyName, out string typeName)
        {
            familyName = "";
            typeName = "";

            if (string.IsNullOrWhiteSpace(text)) return false;

            int separatorIndex = text.IndexOf(" :: ");
            // Rejects a separator at position 0 (no family) or one with nothing after it. For "A
            // :: B", the index is 1 and the length is 6, and 1 < 2 passes.
            if (separatorIndex <= 0 || separatorIndex >= text.Length - 4) return false;

            familyName = text.Substring(0, separatorIndex);
            typeName = text.Substring(separatorIndex + 4);

            return !string.IsNullOrWhiteSpace(familyName)
                && !string.IsNullOrWhiteSpace(typeName);
        }

    }
}
