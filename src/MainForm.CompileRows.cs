/*
 * Drives the compile tab of the Revit form: it builds rows of parameter dropdowns with value boxes
 * and clear buttons, keeps them in parallel lists, and writes the chosen values into the elements
 * of the checked families. Applying text, numeric or sequential values each runs in one Revit
 * transaction over the elements of every selected family, then resyncs the rows from the model so
 * clear buttons and mixed-value placeholders match what was written. Rows can be added inline,
 * where right-column controls below shift by 32 pixels and the sequence and IFC blocks are
 * repositioned, or in a popup whose rows join the same lists. Saved per-family choices refill the
 * rows, and flags such as preserveParameterSelections bracket the dropdown rebuilds triggered from
 * selection changes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Schema;
using System.Linq;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        private void ApplySavedCompileFamilies()
        {
            // An empty saved list leaves the current checks as they are rather than unchecking
            // every family.
            if (clbFamilies == null || savedCompileFamilies.Count == 0) return;

            // Raised while the checks change so the family-update logic that reads this flag stays
            // quiet; the finally block resets it even if SetItemChecked throws, and one
            // UpdateParameterDropdowns call follows instead of one per item.
            suppressCompileFamilyUpdate = true;
            try
            {
                for (int i = 0; i < clbFamilies.Items.Count; i++)
                {
                    // List items hold display text, so each is mapped back to the actual family
                    // name before being matched against the saved set.
                    string actualName = GetCompileFamilyActualName(clbFamilies.Items[i].ToString());
                    clbFamilies.SetItemChecked(i, savedCompileFamilies.Contains(actualName));
                }
            }
            finally
            {
                suppressCompileFamilyUpdate = false;
            }

            UpdateParameterDropdowns();
        }

        private void ApplySavedIfcSettingsToUi()
        {
            if (cmbIfcPredefinedType != null) cmbIfcPredefinedType.Text = savedIfcPredefinedType;
            if (cmbIfcExport != null) cmbIfcExport.Text = savedIfcExport;
        }

        private void SyncCompileRowsFromModel()
        {
            // The row lists are filled in parallel, one entry per row, so index i names the same
            // row in each; taking the smallest count keeps the loop inside every list even if
            // their lengths ever differ.
            int textCount = Math.Min(textParamCombos.Count, Math.Min(textValueBoxes.Count, textClearButtons.Count));
            for (int i = 0; i < textCount; i++)
            {
                SyncCompileTextRowFromModel(textParamCombos[i], textValueBoxes[i], textClearButtons[i]);
            }

            int numericCount = Math.Min(numericParamCombos.Count, numericClearButtons.Count);
            for (int i = 0; i < numericCount; i++)
            {
                SyncCompileNumericRowFromModel(numericParamCombos[i], numericClearButtons[i]);
            }

            SyncCompileSequenceParamFromModel();
        }

        private void SyncCompileTextRowFromModel(ComboBox combo, TextBox textBox, Button clearButton)
        {
            if (combo == null || textBox == null || clearButton == null) return;

            string parameterName = combo.Text;
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                clearButton.Visible = false;
                textBox.Text = "";
                return;
            }

            List<string> values = GetCompileModelValues(parameterName);
            // The clear button shows when at least one element holds a non-blank value; blank
            // values never count.
            clearButton.Visible = values.Any(x => !string.IsNullOrWhiteSpace(x));

            // Blank values are dropped and duplicates merged, so the box shows the shared value,
            // the mixed placeholder, or nothing; for example values "A", "A", "" give "A", while
            // "A", "B" give MixedTextValuePlaceholder.
            List<string> distinctValues = values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
            if (distinctValues.Count == 1)
            {
                textBox.Text = distinctValues[0];
            }
            else if (distinctValues.Count > 1)
            {
                textBox.Text = MixedTextValuePlaceholder;
            }
            else
            {
                textBox.Text = "";
            }
        }

        /// <summary>
        /// Numeric rows have no value box, so the model only decides whether the clear button is
        /// shown.
        /// </summary>
        private void SyncCompileNumericRowFromModel(ComboBox combo, Button clearButton)
        {
            if (combo == null || clearButton == null) return;

            string parameterName = combo.Text;
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                clearButton.Visible = false;
                return;
            }

            List<string> values = GetCompileModelValues(parameterName);
            clearButton.Visible = values.Any(x => !string.IsNullOrWhiteSpace(x));
        }

        private void SyncCompileSequenceParamFromModel()
        {
            if (cmbSequenceParam == null || btnClearSequenceParam == null) return;

            string parameterName = cmbSequenceParam.Text;
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                btnClearSequenceParam.Visible = false;
                return;
            }

            List<string> values = GetCompileModelValues(parameterName);
            btnClearSequenceParam.Visible = values.Any(x => !string.IsNullOrWhiteSpace(x));
        }

        /// <summary>
        /// Collects one display value for every element of every selected family that has the
        /// parameter, on the instance or its type; duplicates are kept and a blank name gives an
        /// empty list.
        /// </summary>
        private List<string> GetCompileModelValues(string parameterName)
        {
            List<string> values = new List<string>();
            if (string.IsNullOrWhiteSpace(parameterName)) return values;

            foreach (string actualName in GetSelectedCompileFamilyNames())
            {
                foreach (Element element in GetCompileElements(actualName))
                {
                    Parameter param = LookupParameterForCompile(element, parameterName);
                    if (param != null)
                    {
                        values.Add(GetReviewParameterDisplayValue(param));
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Looks on the instance first and falls back to the element's type, so type parameters are
        /// also found; returns null when there is no valid type or the type is the element itself.
        /// </summary>
        private Parameter LookupParameterForCompile(Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName)) return null;

            Parameter p = element.LookupParameter(parameterName);
            if (p != null) return p;

            ElementId typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId) return null;

            Element type = _doc.GetElement(typeId);
            if (type == null || type.Id == element.Id) return null;

            return type.LookupParameter(parameterName);
        }

        /// <summary>
        /// All elements are cleared inside one transaction, so the change is a single undo step in
        /// Revit.
        /// </summary>
        private void ClearCompileParameterValueFromModel(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName)) return;

            int cleared = 0;
            int skipped = 0;

            using (Transaction t = new Transaction(_doc, "VALVINO Clear Compile Parameter"))
            {
                t.Start();

                foreach (string actualName in GetSelectedCompileFamilyNames())
                {
                    foreach (Element element in GetCompileElements(actualName))
                    {
                        Parameter p = LookupWritableParameterForCompile(element, parameterName);
                        // Read-only or missing parameters are passed over without being counted,
                        // so only failed clears reach the skipped count.
                        if (p == null || p.IsReadOnly) continue;

                        if (ClearRevitParameterValue(p))
                        {
                            cleared++;
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                }

                t.Commit();
            }

            // Shown once, only when at least one writable parameter could not be emptied; no
            // substitute value is written in that case.
            if (skipped > 0)
            {
                MessageBox.Show(
                    "Alcuni parametri numerici non possono essere svuotati da Revit. Il plugin non inserisce valori fittizi per evitare dati errati nel modello.",
                    "Svuotamento parziale",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Returns true when the parameter was emptied: strings are set to the empty string, other
        /// storage types are cleared only through a public instance ClearValue method found by
        /// reflection.
        /// </summary>
        private bool ClearRevitParameterValue(Parameter p)
        {
            if (p == null || p.IsReadOnly) return false;

            if (p.StorageType == StorageType.String)
            {
                p.Set("");
                return true;
            }

            try
            {
                MethodInfo clearValue = p.GetType().GetMethod(
                    "ClearValue",
                    BindingFlags.Instance | BindingFlags.Public);

                if (clearValue != null)
                {
                    object result = clearValue.Invoke(p, null);
                    // A bool result is passed through; any other result, including null from a
                    // void method, is taken as success.
                    return result is bool ? (bool)result : true;
                }
            }
            catch
            {
                // Ignore unsupported clearing calls.
            }

            // Reached when no ClearValue method exists or the call threw, which the caller counts
            // as skipped.
            return false;
        }

        /// <summary>
        /// Matching is on the lowercased name: for example "IfcGUID" is rejected because it
        /// contains "ifc", and "Commenti" is accepted even when the parameter is not shared.
        /// </summary>
        private bool IsUsefulEditableTextParameter(Parameter p)
        {
            string name = p.Definition.Name.ToLower();
            // Family and type name parameters, in Italian and English, are excluded before the
            // shared test, so a shared parameter with such a name is still rejected.
            if (name.Contains("nome famiglia") || name.Contains("family name") || name.Contains("nome tipo") || name.Contains("type name") ||
                name.Contains("famiglia e tipo") || name.Contains("family and type"))
                return false;
            if (name.Contains("ifc")) return false;
            // Only "mark" is compared exactly; the other words match anywhere in the name.
            return p.IsShared || name.Contains("comment") || name.Contains("commenti") || name.Contains("contrassegno") || name == "mark";
        }

        private void UpdateSequenceExample()
        {
            if (lblSequenceExample == null) return;
            string prefix = txtSequencePrefix != null ? txtSequencePrefix.Text : "";
            // Without the digits control the preview pads to one digit, which leaves the number
            // unchanged.
            int digits = numSequenceDigits != null ? (int)numSequenceDigits.Value : 1;
            // The preview starts at the start value, 1 unless changed, matching the counter used by
            // BtnApplySequence_Click; with 3 digits and prefix "A" it reads "A001 ... Ax".
            string first = (numSequenceStart != null ? (int)numSequenceStart.Value : 1).ToString().PadLeft(digits, '0');
            lblSequenceExample.Text = "Esempio: " + prefix + first + " ... " + prefix + "x";
        }

        /// <summary>
        /// Builds one text row at the given origin: dropdown, value box 235 pixels to the right,
        /// and a hidden clear button 530 pixels to the right that a later sync makes visible.
        /// </summary>
        private void AddTextParamRow(Control parent, int left, int top)
        {
            ComboBox cmb = new ComboBox { Left = left, Top = top, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            TextBox txt = new TextBox { Left = left + 235, Top = top, Width = 270 };
            Button clear = new Button { Text = "x", Left = left + 530, Top = top, Width = 24, Height = 26, Visible = false, Tag = "CompactClear" };
            // Empties the box first, clears the model, then resyncs so the button hides again if
            // nothing is left in the model.
            clear.Click += (s, e) =>
            {
                txt.Text = "";
                ClearCompileParameterValueFromModel(cmb.Text);
                SyncCompileTextRowFromModel(cmb, txt, clear);
                SaveCompileParameterChoices();
            };
            cmb.SelectedIndexChanged += (s, e) =>
            {
                // A blank choice only hides the button; the box keeps its text and no dropdown
                // rebuild or save happens.
                if (string.IsNullOrWhiteSpace(cmb.Text))
                {
                    clear.Visible = false;
                    return;
                }
                SyncCompileTextRowFromModel(cmb, txt, clear);
                // Skipped while dropdown items are being repopulated, so the rebuild does not
                // trigger itself again through this handler.
                if (!updatingCompileDropdownItems)
                {
                    // The flags are raised only around the rebuild so that current selections are
                    // kept and no saved choice overwrites the row just picked.
                    preserveParameterSelections = true;
                    suppressCompileChoiceRestore = true;
                    UpdateParameterDropdowns();
                    suppressCompileChoiceRestore = false;
                    preserveParameterSelections = false;
                    SaveCompileParameterChoices();
                }
            };
            // The three lists receive the row together, keeping index i aligned across them.
            textParamCombos.Add(cmb);
            textValueBoxes.Add(txt);
            textClearButtons.Add(clear);
            parent.Controls.Add(cmb);
            parent.Controls.Add(txt);
            parent.Controls.Add(clear);
            StyleDarkComboBox(cmb);
        }

        /// <summary>
        /// Numeric rows have no value box; the clear button sits 245 pixels to the right of the
        /// row's left edge.
        /// </summary>
        private void AddNumericParamRow(Control parent, int left, int top)
        {
            ComboBox cmb = new ComboBox { Left = left, Top = top, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            Button clear = new Button { Text = "x", Left = left + 245, Top = top, Width = 24, Height = 26, Visible = false, Tag = "CompactClear" };
            clear.Click += (s, e) =>
            {
                ClearCompileParameterValueFromModel(cmb.Text);
                SyncCompileNumericRowFromModel(cmb, clear);
                SaveCompileParameterChoices();
            };
            cmb.SelectedIndexChanged += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(cmb.Text))
                {
                    clear.Visible = false;
                    return;
                }
                SyncCompileNumericRowFromModel(cmb, clear);
                // Same guard as for text rows: no rebuild or save while dropdown items are being
                // repopulated.
                if (!updatingCompileDropdownItems)
                {
                    preserveParameterSelections = true;
                    suppressCompileChoiceRestore = true;
                    UpdateParameterDropdowns();
                    suppressCompileChoiceRestore = false;
                    preserveParameterSelections = false;
                    SaveCompileParameterChoices();
                }
            };
            // Both lists receive the row together, keeping their indexes aligned.
            numericParamCombos.Add(cmb);
            numericClearButtons.Add(clear);
            parent.Controls.Add(cmb);
            parent.Controls.Add(clear);
            StyleDarkComboBox(cmb);
        }

        private void AddInlineTextParamRow(Control parent)
        {
            PreserveCompileDropdownState(() =>
            {
                // Text rows stack 32 pixels apart from 48, so with five rows the new one lands at
                // 208.
                int top = 48 + (textParamCombos.Count * 32);
                AddTextParamRow(parent, 490, top);
                // The new row is passed as skip so only controls that were already at or below its
                // top move down.
                ShiftControlsBelow(top, 32, textParamCombos[textParamCombos.Count - 1], textValueBoxes[textValueBoxes.Count - 1], textClearButtons[textClearButtons.Count - 1]);
                ReflowCompileParameterButtons();
                UpdateParameterDropdowns();
            });

            ApplyDarkTheme(parent);
            MakeButtonsReadable(parent);
        }

        private void AddInlineNumericParamRow(Control parent)
        {
            PreserveCompileDropdownState(() =>
            {
                // The new numeric row goes 8 pixels below the lowest existing numeric dropdown,
                // for example a bottom of 301 gives 309; with none it starts at 275.
                int top = numericParamCombos.Count > 0 ? numericParamCombos.Max(c => c.Bottom) + 8 : 275;
                AddNumericParamRow(parent, 490, top);
                ShiftControlsBelow(top, 32, numericParamCombos[numericParamCombos.Count - 1], numericClearButtons[numericClearButtons.Count - 1]);
                ReflowCompileParameterButtons();
                UpdateParameterDropdowns();
            });

            ApplyDarkTheme(parent);
            MakeButtonsReadable(parent);
        }

        private void ReflowCompileParameterButtons()
        {
            // The text action buttons stay pinned to the first text row at 48.
            btnAddTextParamRow.Top = 48;
            btnRemoveTextParamRow.Top = 48;
            btnApplyText.Top = 48;

            int bottom = numericParamCombos.Count > 0 ? numericParamCombos.Max(c => c.Bottom) : 275;
            // Numeric action buttons line up with the topmost numeric dropdown, while the sequence
            // block follows the lowest one.
            int numericActionTop = numericParamCombos.Count > 0 ? numericParamCombos.Min(c => c.Top) : 275;
            btnAddNumericParamRow.Top = numericActionTop;
            btnRemoveNumericParamRow.Top = btnAddNumericParamRow.Top;
            btnExecuteNumeric.Top = btnAddNumericParamRow.Top;

            // The sequence block sits 60 pixels under the numeric rows; a lowest bottom of 301
            // puts the label at 361, its controls at 395 and the IFC label at 453.
            int sequenceTop = bottom + 60;
            MoveSequenceControls(sequenceTop);
        }

        private void MoveSequenceControls(int top)
        {
            if (lblSequence != null) lblSequence.Top = top;
            // Every sequence control below the label sits 34 pixels lower than the label.
            int controlTop = top + 34;
            if (cmbSequenceParam != null) cmbSequenceParam.Top = controlTop;
            if (btnClearSequenceParam != null)
            {
                btnClearSequenceParam.Top = controlTop;
                // The clear button follows the prefix box with a 10 pixel gap, or takes a fixed
                // left of 845 when there is no prefix box.
                btnClearSequenceParam.Left = txtSequencePrefix != null ? txtSequencePrefix.Left + txtSequencePrefix.Width + 10 : 845;
            }
            if (txtSequencePrefix != null) txtSequencePrefix.Top = controlTop;
            if (numSequenceStart != null) numSequenceStart.Top = controlTop;
            if (numSequenceDigits != null) numSequenceDigits.Top = controlTop;
            // Raised 2 pixels so the button lines up with the neighbouring controls.
            if (btnApplySequence != null) btnApplySequence.Top = controlTop - 2;
            if (lblSequenceExample != null)
            {
                lblSequenceExample.Top = controlTop + 4;
                // The example label is placed 25 pixels right of the apply button.
                lblSequenceExample.Left = btnApplySequence.Left + btnApplySequence.Width + 25;
            }

            // The IFC settings block starts 58 pixels below the sequence controls, with its inputs
            // 30 pixels under its label.
            int ifcTop = controlTop + 58;
            if (lblIfcSettings != null) lblIfcSettings.Top = ifcTop;
            if (cmbIfcPredefinedType != null) cmbIfcPredefinedType.Top = ifcTop + 30;
            if (cmbIfcExport != null) cmbIfcExport.Top = ifcTop + 30;
            if (btnApplyIfcSettings != null) btnApplyIfcSettings.Top = ifcTop + 28;
        }

        private void RemoveInlineTextParamRow()
        {
            // The first five text rows are kept; only rows beyond them can be removed, always the
            // last one.
            if (textParamCombos.Count <= 5) return;
            ComboBox cmb = textParamCombos[textParamCombos.Count - 1];
            TextBox txt = textValueBoxes[textValueBoxes.Count - 1];
            Button clear = textClearButtons[textClearButtons.Count - 1];
            int removedTop = cmb.Top;
            // Controls are removed from the currently selected tab and then from the lists, after
            // which controls below move up by one row height.
            tabControl.SelectedTab.Controls.Remove(cmb);
            tabControl.SelectedTab.Controls.Remove(txt);
            tabControl.SelectedTab.Controls.Remove(clear);
            textParamCombos.RemoveAt(textParamCombos.Count - 1);
            textValueBoxes.RemoveAt(textValueBoxes.Count - 1);
            textClearButtons.RemoveAt(textClearButtons.Count - 1);
            ShiftControlsBelow(removedTop, -32);
            ReflowCompileParameterButtons();
        }

        private void RemoveInlineNumericParamRow()
        {
            // As for text rows, five numeric rows always remain and only the last row is removed.
            if (numericParamCombos.Count <= 5) return;
            ComboBox cmb = numericParamCombos[numericParamCombos.Count - 1];
            Button clear = numericClearButtons[numericClearButtons.Count - 1];
            int removedTop = cmb.Top;
            tabControl.SelectedTab.Controls.Remove(cmb);
            tabControl.SelectedTab.Controls.Remove(clear);
            numericParamCombos.RemoveAt(numericParamCombos.Count - 1);
            numericClearButtons.RemoveAt(numericClearButtons.Count - 1);
            ShiftControlsBelow(removedTop, -32);
            ReflowCompileParameterButtons();
        }

        /// <summary>
        /// Only controls in the right column, left edge 460 or more, are moved, so the left side of
        /// the tab keeps its layout whatever the delta.
        /// </summary>
        private void ShiftControlsBelow(int top, int delta, params Control[] skip)
        {
            HashSet<Control> skipSet = new HashSet<Control>(skip);
            foreach (Control c in tabControl.SelectedTab.Controls)
            {
                if (skipSet.Contains(c)) continue;
                // The test is inclusive, so a control whose top equals the threshold moves too.
                if (c.Left >= 460 && c.Top >= top) c.Top += delta;
            }
        }

        /// <summary>
        /// Opens a non-modal window with five more rows of one kind, spaced 32 pixels apart inside
        /// a scrolling panel.
        /// </summary>
        private void ShowExtraParameterRowsPopup(bool textRows)
        {
            Form popup = new Form { Text = textRows ? "Parametri testuali aggiuntivi" : "Parametri numerici aggiuntivi", Width = textRows ? 620 : 360, Height = 360, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false };
            Panel body = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            popup.Controls.Add(body);
            for (int i = 0; i < 5; i++)
            {
                // These rows go into the same shared lists as the tab rows, so apply, clear and
                // sync also act on them.
                if (textRows) AddTextParamRow(body, 18, 18 + (i * 32));
                else AddNumericParamRow(body, 18, 18 + (i * 32));
            }
            // Rebuilt with selections preserved so choices already made in the other rows are not
            // reset by the new ones.
            preserveParameterSelections = true;
            UpdateParameterDropdowns();
            preserveParameterSelections = false;
            // Closing by the user only hides the popup, so its rows, which were added to the shared
            // row lists, keep living controls behind them; it closes with the main window.
            popup.FormClosing += (s, e) => { if (e.CloseReason != CloseReason.UserClosing) return; e.Cancel = true; popup.Hide(); };
            popup.Show(this);
        }

        private void FillParameterRowsFromSelectedFamily()
        {
            // Only the first selected family and its first element are used as the sample for
            // values.
            string actualName = GetSelectedCompileFamilyNames().FirstOrDefault();
            if (string.IsNullOrWhiteSpace(actualName)) return;
            Element sample = GetCompileElements(actualName).FirstOrDefault();
            if (sample == null) return;

            // Saved parameter names are applied in order and stop at the fewer of saved names and
            // existing rows, so extra saved names are dropped.
            if (savedTextParamsByFamily.ContainsKey(actualName))
            {
                List<string> savedTextParams = savedTextParamsByFamily[actualName];
                for (int i = 0; i < savedTextParams.Count && i < textParamCombos.Count; i++)
                {
                    textParamCombos[i].Text = savedTextParams[i];
                    // A saved value wins; otherwise the sample's instance value is read, using its
                    // string or formatted value, or empty when the parameter is missing.
                    if (savedTextValuesByFamily.ContainsKey(actualName) &&
                        savedTextValuesByFamily[actualName].ContainsKey(savedTextParams[i]))
                    {
                        textValueBoxes[i].Text = savedTextValuesByFamily[actualName][savedTextParams[i]];
                    }
                    else
                    {
                        Parameter p = sample.LookupParameter(savedTextParams[i]);
                        textValueBoxes[i].Text = p == null ? "" : (p.AsString() ?? p.AsValueString() ?? "");
                    }
                }
            }

            if (savedNumericParamsByFamily.ContainsKey(actualName))
            {
                List<string> savedNumericParams = savedNumericParamsByFamily[actualName];
                for (int i = 0; i < savedNumericParams.Count && i < numericParamCombos.Count; i++)
                {
                    numericParamCombos[i].Text = savedNumericParams[i];
                }
            }

            if (savedSequenceParamByFamily.ContainsKey(actualName))
                cmbSequenceParam.Text = savedSequenceParamByFamily[actualName];
            if (savedSequencePrefixByFamily.ContainsKey(actualName))
                txtSequencePrefix.Text = savedSequencePrefixByFamily[actualName];
            if (savedSequenceDigitsByFamily.ContainsKey(actualName))
                numSequenceDigits.Value = Math.Max(numSequenceDigits.Minimum, Math.Min(numSequenceDigits.Maximum, (decimal)savedSequenceDigitsByFamily[actualName]));

            // When any saved row list exists for the family, the automatic fill below is skipped
            // so saved choices are not overwritten.
            if (savedTextParamsByFamily.ContainsKey(actualName) || savedNumericParamsByFamily.ContainsKey(actualName))
                return;

            int textIndex = 0;
            int numIndex = 0;
            // Fills rows in the sample's parameter iteration order: string parameters go to text
            // rows with their current value, double and integer ones to numeric rows, and other
            // storage types are skipped.
            foreach (Parameter p in sample.Parameters)
            {
                if (p.Definition == null) continue;
                if (p.StorageType == StorageType.String && textIndex < textParamCombos.Count)
                {
                    textParamCombos[textIndex].Text = p.Definition.Name;
                    textValueBoxes[textIndex].Text = p.AsString() ?? "";
                    textIndex++;
                }
                else if ((p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer) && numIndex < numericParamCombos.Count)
                {
                    numericParamCombos[numIndex].Text = p.Definition.Name;
                    numIndex++;
                }
            }
        }

        private void BtnApplyText_Click(object sender, EventArgs e)
        {
            // Choices are saved before writing, so they persist even when no element accepts a
            // value.
            SaveCompileParameterChoices();
            using (Transaction t = new Transaction(_doc, "Text"))
            {
                t.Start();
                foreach (string actualName in GetSelectedCompileFamilyNames())
                {
                    foreach (Element element in GetCompileElements(actualName))
                    {
                    for (int i = 0; i < textParamCombos.Count; i++)
                    {
                        string paramName = textParamCombos[i].Text;
                        if (!string.IsNullOrWhiteSpace(paramName))
                        {
                            Parameter param = LookupWritableParameterForCompile(element, paramName);
                            if (param != null && !param.IsReadOnly && param.StorageType == StorageType.String)
                            {
                                // A row whose index has no value box writes an empty string.
                                string val = i < textValueBoxes.Count ? textValueBoxes[i].Text : "";
                                // A row still showing the mixed placeholder is skipped so elements
                                // keep their differing values; coordinate parameters are exempt
                                // because they ignore the box.
                                if (val == MixedTextValuePlaceholder && !IsCoordinateParameterName(paramName)) continue;
                                // Coordinate parameters get a string computed from each element's
                                // bounding box instead of the typed text.
                                string valueToSet = IsCoordinateParameterName(paramName) ? GetBoundingBoxCoordinateString(element) : val;
                                param.Set(valueToSet);
                            }
                        }
                    }
                }
                }
                t.Commit();
            }
            // Resyncing after commit updates clear buttons and placeholders to the values now in
            // the model.
            SyncCompileRowsFromModel();
            MessageBox.Show("Valore testuale applicato!");
        }

        private void BtnExecuteNumeric_Click(object sender, EventArgs e)
        {
            SaveCompileParameterChoices();
            using (Transaction t = new Transaction(_doc, "Numeric"))
            {
                t.Start();
                foreach (string actualName in GetSelectedCompileFamilyNames())
                {
                    foreach (Element element in GetCompileElements(actualName))
                    {
                    foreach (var combo in numericParamCombos)
                    {
                        if (string.IsNullOrWhiteSpace(combo.Text)) continue;
                        Parameter param = LookupWritableParameterForCompile(element, combo.Text);
                        // The value is computed per element, and a null result leaves that
                        // parameter unchanged.
                        double? val = GetSmartValueForCompileElement(element, combo.Text);
                        if (param != null && !param.IsReadOnly && val != null)
                            {
                                param.Set(val.Value);
                            }
                        }
                    }
                }
                t.Commit();
            }
            SyncCompileRowsFromModel();
            MessageBox.Show("Valori numerici assegnati!");
        }

        private void BtnApplySequence_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(cmbSequenceParam.Text))
            {
                MessageBox.Show("Scegli il parametro testuale da numerare.");
                return;
            }

            // Start, digit count and prefix are read once, before the transaction, so one counter
            // runs through every element.
            int current = (int)numSequenceStart.Value;
            int digits = (int)numSequenceDigits.Value;
            string prefix = txtSequencePrefix.Text ?? "";
            int updated = 0;

            SaveCompileParameterChoices();
            using (Transaction t = new Transaction(_doc, "VALVINO Sequential Text Parameters"))
            {
                t.Start();
                foreach (string actualName in GetSelectedCompileFamilyNames())
                {
                    // Elements are numbered in ascending element-id order within each group, so
                    // rerunning on an unchanged selection yields the same numbers; the counter is
                    // shared across all selected groups, so numbering continues from one group
                    // into the next instead of restarting at the start value.
                    foreach (Element element in GetCompileElements(actualName).OrderBy(x => GetElementIdValue(x.Id)).ToList())
                    {
                    // The instance parameter is tried first; when it is missing or read-only the
                    // compile lookup supplies a writable one.
                    Parameter p = element.LookupParameter(cmbSequenceParam.Text);
                    if (p == null || p.IsReadOnly)
                        p = LookupWritableParameterForCompile(element, cmbSequenceParam.Text);
                    // The counter only advances on a write, so elements without a writable string
                    // parameter take no number; prefix "P", start 7 and 3 digits give "P007",
                    // "P008", and PadLeft never truncates, so 1234 stays "1234".
                    if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                    {
                        p.Set(prefix + current.ToString().PadLeft(digits, '0'));
                        current++;
                        updated++;
                    }
                    }
                }
                t.Commit();
            }
            SyncCompileRowsFromModel();
            MessageBox.Show($"Numerazione completata. Istanze aggiornate: {updated}");
        }

        /// <summary>
        /// Sets clear-button visibility from whether each row has a parameter chosen, without
        /// reading values from the model as the sync methods do.
        /// </summary>
        private void MarkAppliedCompileRows(bool textRows, bool numericRows, bool sequenceRow)
        {
            if (textRows)
            {
                int count = Math.Min(textParamCombos.Count, textClearButtons.Count);
                for (int i = 0; i < count; i++)
                {
                    textClearButtons[i].Visible = !string.IsNullOrWhiteSpace(textParamCombos[i].Text);
                }
            }

            if (numericRows)
            {
                int count = Math.Min(numericParamCombos.Count, numericClearButtons.Count);
                for (int i = 0; i < count; i++)
                {
                    numericClearButtons[i].Visible = !string.IsNullOrWhiteSpace(numericParamCombos[i].Text);
                }
            }

            if (sequenceRow && btnClearSequenceParam != null)
            {
                btnClearSequenceParam.Visible = !string.IsNullOrWhiteSpace(cmbSequenceParam.Text);
            }
        }
    }
}
