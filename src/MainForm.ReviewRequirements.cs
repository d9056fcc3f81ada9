/*
 * Applies IFC settings to the elements of the selected compile families and stores per-family
 * compile choices, and builds and fills the Review tab. The Review tab checks elements against a
 * requirements list held in previewData, which comes from either a CSV data model or an IDS file.
 * The paths assignedParameterCsvPath and assignedParameterIdsPath record which source is active.
 * The CSV and IDS handlers each clear the other path, so at most one is set after either of them
 * runs. Every handler that changes the saved paths, families or choices ends by calling
 * SaveSheetLayoutsToModel. LoadReview must run after requirements are loaded, because its
 * parameter columns come only from previewData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Writes the chosen IFC predefined type and IFC export flag to every element of each
        /// selected compile family. All writes happen inside one Revit transaction, and the message
        /// reports how many parameters were actually set.
        /// </summary>
        private void BtnApplyIfcSettings_Click(object sender, EventArgs e)
        {
            // The null-conditional plus ?? turns a missing combo into an empty string, so a
            // missing combo counts as "no choice" in the check below.
            string ifcPredefinedType = cmbIfcPredefinedType?.Text ?? "";
            string ifcExport = cmbIfcExport?.Text ?? "";

            if (string.IsNullOrWhiteSpace(ifcPredefinedType) && string.IsNullOrWhiteSpace(ifcExport))
            {
                MessageBox.Show("Scegli almeno una impostazione IFC.");
                return;
            }

            // The choices are stored before any element is touched, so they are remembered even if
            // no parameter ends up being written.
            savedIfcPredefinedType = ifcPredefinedType;
            savedIfcExport = ifcExport;

            // Counts parameters written, not elements: one element can add 0, 1 or 2 depending on
            // which of the two settings are chosen and found.
            int updated = 0;
            using (Transaction t = new Transaction(_doc, "VALVINO IFC Settings"))
            {
                t.Start();

                foreach (string actualName in GetSelectedCompileFamilyNames())
                {
                    List<Element> elements = GetCompileElements(actualName);
                    foreach (Element el in elements)
                    {
                        if (!string.IsNullOrWhiteSpace(ifcPredefinedType))
                        {
                            // Several candidate names are tried because the parameter name depends
                            // on the Revit language; only the first writable match on the element
                            // is set.
                            updated += SetParameterByPossibleNames(el, new[]
                            {
                                "Tipo predefinito IFC",
                                "IFC Predefined Type"
                            }, ifcPredefinedType);
                        }

                        if (!string.IsNullOrWhiteSpace(ifcExport))
                        {
                            // Only the exact text "SI" enables export; any other non-blank text,
                            // for example "NO", writes "0". Example: "SI" gives "1", which an
                            // Integer parameter parses to 1.
                            bool exportOn = ifcExport == "SI";
                            updated += SetParameterByPossibleNames(el, new[]
                            {
                                "Esporta in IFC",
                                "Export to IFC",
                                "Export to Ifc"
                            }, exportOn ? "1" : "0");
                        }
                    }
                }

                t.Commit();
            }

            MessageBox.Show("Impostazioni IFC applicate. Parametri aggiornati: " + updated);
        }

        /// <summary>
        /// Tries each candidate name in order and writes the value to the first writable parameter
        /// whose storage type can take it, returning 1 on success or 0 if no candidate was written.
        /// Later names are never tried once one succeeds.
        /// </summary>
        private int SetParameterByPossibleNames(Element el, IEnumerable<string> names, string value)
        {
            foreach (string n in names)
            {
                Parameter p = LookupWritableParameterForCompile(el, n);
                // A missing or read-only parameter does not end the search; the next candidate
                // name is tried.
                if (p == null || p.IsReadOnly) continue;

                // Only String and Integer storage are handled; Double, ElementId and other storage
                // types fall through to the next name.
                switch (p.StorageType)
                {
                    case StorageType.String:
                        p.Set(value);
                        return 1;
                    case StorageType.Integer:
                        // A value that is not an integer, such as a predefined type text on an
                        // Integer parameter, is skipped rather than written as 0, and the loop
                        // goes on to the next name.
                        if (int.TryParse(value, out int intVal))
                        {
                            p.Set(intVal);
                            return 1;
                        }
                        break;
                }
            }
            return 0;
        }

        /// <summary>
        /// Copies the current compile UI state into the per-family saved dictionaries, then
        /// persists everything with SaveSheetLayoutsToModel. Every selected family receives the
        /// same snapshot of the current controls.
        /// </summary>
        private void SaveCompileParameterChoices()
        {
            // Nothing is saved while restoringCompileChoices is true, so the saved dictionaries
            // are left as they are during that time.
            if (restoringCompileChoices) return;
            if (cmbIfcPredefinedType != null) savedIfcPredefinedType = cmbIfcPredefinedType.Text;
            if (cmbIfcExport != null) savedIfcExport = cmbIfcExport.Text;

            // The selection is materialised once so the same list is both stored and iterated.
            List<string> selectedFamilies = GetSelectedCompileFamilyNames().ToList();
            savedCompileFamilies = selectedFamilies;

            foreach (string family in selectedFamilies)
            {
                // Blank combo entries are dropped, so the saved list holds only the parameter
                // names that were actually chosen.
                savedTextParamsByFamily[family] = textParamCombos.Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

                // Pairs each text combo with the value box at the same index; a combo with no
                // matching box gets "". Duplicate names keep the last value: combos [A, B, A] with
                // boxes [x, y, z] give A=z and B=y.
                savedTextValuesByFamily[family] = textParamCombos
                    .Select((cmb, index) => new
                    {
                        Name = cmb.Text,
                        Value = index < textValueBoxes.Count ? textValueBoxes[index].Text : ""
                    })
                    .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                    .GroupBy(x => x.Name)
                    .ToDictionary(
                        x => x.Key,
                        x =>
                        {
                            // The mixed-value placeholder is saved as an empty string, so the
                            // placeholder text is never stored as a real value.
                            string value = x.Last().Value ?? "";
                            return value == MixedTextValuePlaceholder ? "" : value;
                        });

                savedNumericParamsByFamily[family] = numericParamCombos.Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                // A blank sequence parameter or one listed in blockedSequenceParamNames is not
                // saved, and any earlier saved choice for the family is removed instead of being
                // kept.
                if (!string.IsNullOrWhiteSpace(cmbSequenceParam.Text) &&
                    (blockedSequenceParamNames == null || !blockedSequenceParamNames.Contains(cmbSequenceParam.Text)))
                    savedSequenceParamByFamily[family] = cmbSequenceParam.Text;
                else if (savedSequenceParamByFamily.ContainsKey(family))
                    savedSequenceParamByFamily.Remove(family);
                savedSequencePrefixByFamily[family] = txtSequencePrefix != null ? txtSequencePrefix.Text : "";
                // Falls back to 1 digit when the digits control does not exist; the decimal Value
                // is truncated to int.
                savedSequenceDigitsByFamily[family] = numSequenceDigits != null ? (int)numSequenceDigits.Value : 1;
            }

            // Persists the saved state into the model after all families are updated.
            SaveSheetLayoutsToModel();
        }

        /// <summary>
        /// Creates the Review tab controls at fixed pixel positions: the family list on the left,
        /// action buttons across the top and a read-only grid below them. It also wires each button
        /// to its handler.
        /// </summary>
        private void BuildReviewTab(TabPage tab)
        {
            clbReviewFamilies = new CheckedListBox { Left = 20, Top = 20, Width = 380, Height = 500, CheckOnClick = true };
            EnableCheckedListRangeSelection(clbReviewFamilies);
            // The family list is filled once, when the tab is built, from GetCompileFamilyNames.
            foreach (string f in GetCompileFamilyNames())
                clbReviewFamilies.Items.Add(f);
            EnableHierarchicalCheckedListRendering(clbReviewFamilies);
            btnSelectAllReviewFamilies = new Button { Text = "Seleziona tutto", Left = 20, Top = 530, Width = 380 };
            btnLoadReviewCsv = new Button { Text = "Carica csv modello dati", Left = 430, Top = 20, Width = 230 };
            Button btnLoadReviewIds = new Button { Text = "Carica requisiti IDS", Left = 680, Top = 20, Width = 210 };
            Button btnClearReviewRequirements = new Button { Text = "Elimina associazione", Left = 910, Top = 20, Width = 200 };
            btnLoadReview = new Button { Text = "Genera/Aggiorna abaco", Left = 1130, Top = 20, Width = 230 };
            btnExportExcel = new Button { Text = "Esporta report xls", Left = 1380, Top = 20, Width = 190 };
            gridReview = new DataGridView
            {
                Left = 430,
                Top = 78,
                Width = 1190,
                Height = 632,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Both,
                AllowUserToResizeColumns = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ReadOnly = true
            };

            btnLoadReview.Click += (s, e) =>
            {
                // The schedule cannot be generated without a requirements source, because
                // LoadReview builds its parameter columns only from previewData.
                if (!HasReviewRequirementDocument())
                {
                    MessageBox.Show("Carica prima un modello dati CSV o un file IDS. La Review puo generare l'abaco solo dopo aver definito i requisiti da controllare.", "Requisiti Review mancanti", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The checked families are saved and persisted before the grid is rebuilt from
                // them.
                savedReviewFamilies = clbReviewFamilies.CheckedItems.Cast<string>().ToList();
                SaveSheetLayoutsToModel();
                LoadReview(savedReviewFamilies);
            };
            btnExportExcel.Click += BtnExportExcel_Click;
            btnLoadReviewCsv.Click += BtnLoadReviewCsv_Click;
            btnLoadReviewIds.Click += BtnLoadReviewIds_Click;
            btnClearReviewRequirements.Click += BtnClearReviewRequirements_Click;
            btnSelectAllReviewFamilies.Click += (s, e) =>
            {
                for (int i = 0; i < clbReviewFamilies.Items.Count; i++)
                    clbReviewFamilies.SetItemChecked(i, true);
            };
            Button btnClearRev = new Button { Text = "Deseleziona tutto", Left = 20, Top = 568, Width = 380 };
            // Unchecking also empties savedReviewFamilies and persists it, so the cleared
            // selection is what gets stored; the grid itself is not cleared here.
            btnClearRev.Click += (s, e) =>
            {
                for (int i = 0; i < clbReviewFamilies.Items.Count; i++)
                    clbReviewFamilies.SetItemChecked(i, false);
                savedReviewFamilies.Clear();
                SaveSheetLayoutsToModel();
            };
            // Typing a character jumps to the first family that starts with it.
            clbReviewFamilies.KeyPress += ClbReviewFamilies_KeyPress;
            gridReview.CellEndEdit -= GridReview_CellEndEdit;
            gridReview.CellMouseDown += GridReview_CellMouseDown;

            tab.Controls.Add(clbReviewFamilies);
            tab.Controls.Add(btnSelectAllReviewFamilies);
            tab.Controls.Add(btnClearRev);
            tab.Controls.Add(btnLoadReviewCsv);
            tab.Controls.Add(btnLoadReviewIds);
            tab.Controls.Add(btnClearReviewRequirements);
            tab.Controls.Add(btnLoadReview);
            tab.Controls.Add(btnExportExcel);
            tab.Controls.Add(gridReview);
        }

        /// <summary>
        /// Reports whether a requirements source exists: an assigned CSV or IDS path that still
        /// exists on disk, or failing that any loaded requirement row with a parameter name or a
        /// shared definition.
        /// </summary>
        private bool HasReviewRequirementDocument()
        {
            if (!string.IsNullOrWhiteSpace(assignedParameterCsvPath) && File.Exists(assignedParameterCsvPath))
                return true;
            if (!string.IsNullOrWhiteSpace(assignedParameterIdsPath) && File.Exists(assignedParameterIdsPath))
                return true;
            // Covers the case where the stored paths are blank or point to deleted files but
            // requirement rows are still in memory.
            return previewData.Any(x => x != null && (!string.IsNullOrWhiteSpace(x.NomeParametro) || x.Definizione != null));
        }

        /// <summary>
        /// After a Yes confirmation, removes the requirements source entirely: both paths, the
        /// loaded rows and the grid's rows and columns, and then persists the empty state.
        /// </summary>
        private void BtnClearReviewRequirements_Click(object sender, EventArgs e)
        {
            DialogResult risp = MessageBox.Show(
                "Vuoi eliminare dalla Review il documento requisiti caricato? Verranno rimossi il match CSV/IDS e l'abaco di controllo.",
                "Elimina associazione Review",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (risp != DialogResult.Yes) return;

            assignedParameterCsvPath = "";
            assignedParameterIdsPath = "";
            previewData.Clear();
            if (gridReview != null)
            {
                gridReview.Rows.Clear();
                // Columns are cleared as well as rows, because the parameter columns depend on the
                // removed requirements.
                gridReview.Columns.Clear();
            }
            SaveSheetLayoutsToModel();
            MessageBox.Show("Associazione Review eliminata.");
        }

        /// <summary>
        /// Points Revit at a chosen shared parameters text file and remembers its path in
        /// sharedParamPath.
        /// </summary>
        private void BtnLoadReviewSharedParams_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "TXT Files (*.txt)|*.txt";

            if (dialog.ShowDialog() != DialogResult.OK) return;

            sharedParamPath = dialog.FileName;
            // Setting SharedParametersFilename on the Revit application makes later
            // OpenSharedParameterFile calls read this file.
            _doc.Application.SharedParametersFilename = sharedParamPath;

            SaveSheetLayoutsToModel();

            // CSV requirements are reloaded so their definitions are matched again against the
            // newly chosen shared parameter file; IDS requirements are not reloaded here.
            if (!string.IsNullOrWhiteSpace(assignedParameterCsvPath) && File.Exists(assignedParameterCsvPath))
                LoadReviewParameterRequirementsFromCsv(assignedParameterCsvPath);

            MessageBox.Show("File txt parametri condivisi caricato per la Review.");
        }

        /// <summary>
        /// Makes a chosen CSV the Review requirements source and replaces any IDS association after
        /// a confirmation.
        /// </summary>
        private void BtnLoadReviewCsv_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "CSV Files (*.csv)|*.csv";
            dialog.Title = "Seleziona il CSV modello dati da verificare";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            // The warning is shown only when an IDS is currently associated; answering No leaves
            // both paths and the loaded requirements unchanged.
            if (!string.IsNullOrWhiteSpace(assignedParameterIdsPath))
            {
                DialogResult scelta = MessageBox.Show(
                    "Stai togliendo il match con IDS e userai il modello dati CSV per la Review. Continuare?",
                    "Sostituzione requisiti Review",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (scelta != DialogResult.Yes) return;
            }

            assignedParameterCsvPath = dialog.FileName;
            // Clearing the IDS path keeps the two sources exclusive.
            assignedParameterIdsPath = "";
            if (!string.IsNullOrWhiteSpace(sharedParamPath) && File.Exists(sharedParamPath))
                _doc.Application.SharedParametersFilename = sharedParamPath;
            // Unlike the IDS handler, the paths are changed before loading, and a read error here
            // is not caught by this handler.
            LoadReviewParameterRequirementsFromCsv(assignedParameterCsvPath);
            SaveSheetLayoutsToModel();

            // The grid is refreshed at once only when families are already checked; otherwise it
            // waits for the generate button.
            if (clbReviewFamilies.CheckedItems.Count > 0)
            {
                savedReviewFamilies = clbReviewFamilies.CheckedItems.Cast<string>().ToList();
                LoadReview(savedReviewFamilies);
            }
            MessageBox.Show("CSV modello dati caricato per la Review.");
        }

        private void BtnLoadReviewIds_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "IDS Files (*.ids)|*.ids|XML Files (*.xml)|*.xml|All Files (*.*)|*.*";
            dialog.Title = "Seleziona il file IDS da verificare";
            if (dialog.ShowDialog() != DialogResult.OK) return;

            if (!string.IsNullOrWhiteSpace(assignedParameterCsvPath))
            {
                DialogResult scelta = MessageBox.Show(
                    "Stai togliendo il match con il modello dati CSV e userai IDS per la Review. Continuare?",
                    "Sostituzione requisiti Review",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (scelta != DialogResult.Yes) return;
            }

            // The paths are switched only once the IDS is read. If it fails to load, the earlier
            // requirements come back, the paths stay as they were, and nothing is saved to the model.
            List<RowData> previousRequirements = previewData.ToList();
            try
            {
                LoadReviewParameterRequirementsFromIds(dialog.FileName);
            }
            catch (Exception ex)
            {
                // The loader clears previewData before reading, so without this restore a failed
                // IDS would leave the Review with no requirements.
                previewData.Clear();
                previewData.AddRange(previousRequirements);
                MessageBox.Show("IDS non leggibile: " + ex.Message);
                return;
            }
            assignedParameterIdsPath = dialog.FileName;
            assignedParameterCsvPath = "";
            SaveSheetLayoutsToModel();

            if (clbReviewFamilies.CheckedItems.Count > 0)
            {
                savedReviewFamilies = clbReviewFamilies.CheckedItems.Cast<string>().ToList();
                LoadReview(savedReviewFamilies);
            }
            MessageBox.Show("IDS requisiti caricato per la Review.");
        }

        /// <summary>
        /// Replaces previewData with the requirements read from an IDS file, passing the shared
        /// parameter file when one can be opened so rows can carry definitions.
        /// </summary>
        private void LoadReviewParameterRequirementsFromIds(string idsPath)
        {
            // The list is cleared first; if ReadIdsRequirements throws, the exception reaches the
            // caller with previewData left empty.
            previewData.Clear();
            DefinitionFile sharedFile = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(sharedParamPath) && File.Exists(sharedParamPath))
                {
                    _doc.Application.SharedParametersFilename = sharedParamPath;
                    sharedFile = _doc.Application.OpenSharedParameterFile();
                }
            }
            catch { sharedFile = null; }

            // A shared file that is missing or fails to open is passed as null, so IDS reading
            // still proceeds without definitions.
            previewData.AddRange(ReadIdsRequirements(idsPath, sharedFile));
        }

        /// <summary>
        /// Rebuilds previewData from a CSV data model: the first line is the header and each later
        /// line gives a category and a parameter name. A missing path or file leaves previewData
        /// empty.
        /// </summary>
        private void LoadReviewParameterRequirementsFromCsv(string csvPath)
        {
            previewData.Clear();
            if (string.IsNullOrWhiteSpace(csvPath) || !File.Exists(csvPath)) return;

            DefinitionFile sharedFile = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(sharedParamPath) && File.Exists(sharedParamPath))
                {
                    _doc.Application.SharedParametersFilename = sharedParamPath;
                    sharedFile = _doc.Application.OpenSharedParameterFile();
                }
            }
            catch { sharedFile = null; }

            // The whole file is read into memory; an empty file yields no headers and no rows.
            string[] lines = File.ReadAllLines(csvPath);
            // Only model categories that are not tag categories are candidates for matching the
            // CSV category text.
            var categories = _doc.Settings.Categories.Cast<Category>()
                           .Where(c => c.CategoryType == CategoryType.Model && !c.IsTagCategory);

            string[] headers = lines.Length > 0 ? SplitFlexibleCsvLine(lines[0]) : new string[0];
            // The category and parameter column positions are found from the header text rather
            // than being fixed.
            DetectModelDataCsvColumns(headers, out int idxCategory, out int idxParameter);

            foreach (string line in lines.Skip(1))
            {
                string[] parts = SplitFlexibleCsvLine(line);
                // Rows that cannot be parsed, or that have a blank parameter name, are skipped
                // silently.
                if (!TryReadRequirementFromCsvParts(parts, idxCategory, idxParameter, out string csvCategory, out string parameterName)) continue;
                if (string.IsNullOrWhiteSpace(parameterName)) continue;

                Category cat = ResolveModelCategoryFromCsv(csvCategory, categories);
                Definition definition = null;
                // The first definition in any group whose normalized name equals the normalized
                // CSV name is used; with no shared file the definition stays null.
                if (sharedFile != null)
                    definition = sharedFile.Groups.Cast<DefinitionGroup>().SelectMany(g => g.Definitions.Cast<Definition>())
                                             .FirstOrDefault(d => Normalize(d.Name) == Normalize(parameterName));

                // Each row keeps the raw CSV category text alongside the resolved category, which
                // may be null if no match was found.
                previewData.Add(new RowData
                {
                    Categoria = cat,
                    Definizione = definition,
                    CategoriaCsv = csvCategory,
                    NomeParametro = parameterName,
                    Stato = "OK"
                });
            }
        }

        /// <summary>
        /// Selects the first family whose text starts with the typed character, comparing
        /// case-insensitively in the current culture. Control characters are ignored, and when
        /// nothing matches the key is left unhandled.
        /// </summary>
        private void ClbReviewFamilies_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (char.IsControl(e.KeyChar)) return;
            string ch = e.KeyChar.ToString();
            for (int i = 0; i < clbReviewFamilies.Items.Count; i++)
            {
                if (clbReviewFamilies.Items[i].ToString().StartsWith(ch, StringComparison.CurrentCultureIgnoreCase))
                {
                    clbReviewFamilies.SelectedIndex = i;
                    e.Handled = true;
                    return;
                }
            }
        }

        private void LoadReview(List<string> families)
        {
            // The grid is rebuilt from scratch on every call: five fixed columns, then parameter
            // columns, then Stato last.
            gridReview.Columns.Clear(); gridReview.Rows.Clear();

            gridReview.Columns.Add("Famiglia", "Famiglia");
            gridReview.Columns.Add("Tipo", "Tipo");
            gridReview.Columns.Add("Categoria", "Categoria");
            gridReview.Columns.Add("ID", "ID");
            gridReview.Columns.Add("ClasseIFC", "Classe IFC");
            gridReview.Columns[ReviewFamilyColumn].ReadOnly = true;
            gridReview.Columns[ReviewTypeColumn].ReadOnly = true;
            gridReview.Columns[ReviewCategoryColumn].ReadOnly = true;
            gridReview.Columns[ReviewIdColumn].ReadOnly = true;
            gridReview.Columns[ReviewIfcClassColumn].ReadOnly = true;

            // Each family's elements are fetched once and reused both for choosing columns and for
            // filling rows.
            Dictionary<string, List<Element>> familyElements = new Dictionary<string, List<Element>>();
            foreach (string fam in families)
                familyElements[fam] = GetReviewElements(fam);

            HashSet<string> allParamNames = new HashSet<string>();
            foreach (RowData rd in previewData)
            {
                // A requirement row without a name falls back to its definition's name; rows with
                // neither are ignored.
                string pname = !string.IsNullOrWhiteSpace(rd.NomeParametro) ? rd.NomeParametro : (rd.Definizione != null ? rd.Definizione.Name : "");
                if (!string.IsNullOrWhiteSpace(pname)) allParamNames.Add(pname);
            }

            // A parameter gets a column only if at least one element of the selected families
            // requires it. Columns are sorted by name, so column order does not follow the source
            // file.
            List<string> sortedParams = allParamNames
                .Where(pname => familyElements.Values.SelectMany(x => x).Any(el => IsReviewParameterRequiredForElement(el, pname)))
                .OrderBy(x => x).ToList();
            foreach (string pname in sortedParams)
            {
                int columnIndex = gridReview.Columns.Add(pname, pname);
                gridReview.Columns[columnIndex].ReadOnly = true;
            }

            gridReview.Columns.Add("Stato", "Stato");
            gridReview.Columns[gridReview.Columns.Count - 1].ReadOnly = true;

            // Each column is at least 95 pixels wide, or its header width plus 32 when that is
            // larger; Stato is then fixed at 150.
            foreach (DataGridViewColumn col in gridReview.Columns)
                col.Width = Math.Max(95, TextRenderer.MeasureText(col.HeaderText, gridReview.Font).Width + 32);
            gridReview.Columns[gridReview.Columns.Count - 1].Width = 150;

            foreach (string fam in families)
            {
                List<Element> elements = familyElements.ContainsKey(fam) ? familyElements[fam] : new List<Element>();
                foreach (Element el in elements)
                {
                    string typeName = GetElementTypeName(el);
                    string catName = el.Category != null ? el.Category.Name : "";
                    string classeIfc = GetExplicitElementIfcClassForReview(el);
                    // The values are added in the order of the fixed columns, so this list must
                    // stay in step with the five Columns.Add calls above.
                    List<string> rowVals = new List<string> { fam, typeName, catName, GetElementIdValue(el.Id).ToString(), classeIfc };

                    foreach (string pname in sortedParams)
                    {
                        // A parameter that is not required for this element leaves the cell empty,
                        // which is different from "NON ASSEGNATO".
                        if (!IsReviewParameterRequiredForElement(el, pname))
                        {
                            rowVals.Add("");
                            continue;
                        }

                        // A missing parameter is shown as "NON ASSEGNATO", which the colouring
                        // below treats like an empty value.
                        Parameter p = LookupAnyParameterForReview(el, pname);
                        if (p == null) rowVals.Add("NON ASSEGNATO");
                        else rowVals.Add(GetReviewParameterDisplayValue(p));
                    }

                    // A placeholder keeps the row as long as the column list; the Stato cell is
                    // filled by UpdateReviewRowStatus.
                    rowVals.Add("");
                    int rowIndex = gridReview.Rows.Add(rowVals.ToArray());
                    DataGridViewRow row = gridReview.Rows[rowIndex];
                    // The fixed identity columns are greyed and locked on every row.
                    for (int c = 0; c < ReviewFirstParameterColumn; c++)
                    {
                        row.Cells[c].ReadOnly = true;
                        row.Cells[c].Style.BackColor = Color.FromArgb(245, 245, 245);
                        row.Cells[c].Style.ForeColor = Color.Black;
                    }
                    // The IFC class cell is salmon when empty and green otherwise, so elements
                    // without an explicit IFC class stand out.
                    if (string.IsNullOrWhiteSpace(row.Cells[ReviewIfcClassColumn].Value?.ToString() ?? ""))
                    {
                        row.Cells[ReviewIfcClassColumn].Style.BackColor = Color.LightSalmon;
                        row.Cells[ReviewIfcClassColumn].Style.ForeColor = Color.Black;
                    }
                    else
                    {
                        row.Cells[ReviewIfcClassColumn].Style.BackColor = Color.LightGreen;
                        row.Cells[ReviewIfcClassColumn].Style.ForeColor = Color.Black;
                    }

                    // Colouring runs from column 5 up to the last column minus one, so only
                    // parameter columns are coloured and Stato is left to UpdateReviewRowStatus.
                    for (int c = ReviewFirstParameterColumn; c < gridReview.Columns.Count - 1; c++)
                    {
                        string paramName = gridReview.Columns[c].HeaderText;
                        bool required = IsReviewParameterRequiredForElement(el, paramName);
                        string value = row.Cells[c].Value?.ToString() ?? "";
                        // The required flag is stored in the cell's Tag, so each cell records
                        // whether it was required when the grid was built.
                        row.Cells[c].Tag = required;
                        row.Cells[c].ReadOnly = true;
                        row.Cells[c].Style.ForeColor = Color.Black;
                        // Colours: grey when not required, salmon when required but blank or "NON
                        // ASSEGNATO", green when required and filled.
                        if (!required)
                            row.Cells[c].Style.BackColor = Color.FromArgb(245, 245, 245);
                        else if (string.IsNullOrWhiteSpace(value) || value == "NON ASSEGNATO")
                            row.Cells[c].Style.BackColor = Color.LightSalmon;
                        else
                            row.Cells[c].Style.BackColor = Color.LightGreen;
                    }

                    // The status is computed after every cell is filled and coloured.
                    UpdateReviewRowStatus(row);
                }
            }
        }

        /// <summary>
        /// Returns the type name: the symbol name for a family instance, otherwise the name of the
        /// element type found through GetTypeId, or "" when there is none.
        /// </summary>
        private string GetElementTypeName(Element element)
        {
            FamilyInstance fi = element as FamilyInstance;
            if (fi != null && fi.Symbol != null) return fi.Symbol.Name;

            Element type = _doc.GetElement(element.GetTypeId());
            return type == null ? "" : type.Name;
        }

        /// <summary>
        /// Lists the distinct, sorted names of all definitions in the shared parameter file, using
        /// sharedParamPath when that file exists and otherwise whatever file Revit already has set.
        /// </summary>
        private List<string> GetLoadedSharedParameterNames()
        {
            List<string> result = new List<string>();
            try
            {
                if (!string.IsNullOrWhiteSpace(sharedParamPath) && File.Exists(sharedParamPath))
                    _doc.Application.SharedParametersFilename = sharedParamPath;

                DefinitionFile sharedFile = _doc.Application.OpenSharedParameterFile();
                // With no shared file available, an empty list is returned.
                if (sharedFile == null) return result;

                // The result is assigned only after the whole query completes, so an exception
                // leaves the list empty rather than partly filled.
                result = sharedFile.Groups
                    .SelectMany(g => g.Definitions.Cast<Definition>())
                    .Select(d => d.Name)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();
            }
            catch { }
            // Any failure is swallowed, and the caller receives an empty list instead of an error.
            return result;
        }

    }
}
