/*
 * Builds the compile-parameters tab of the main form: a checked list of model families on the
 * left, and on the right rows for text parameters, numeric parameters, instance numbering and IFC
 * settings. GetCompileFamilyNames scans the Revit document once for placed family instances,
 * loaded families and a fixed set of system-family labels. It filters them by name keywords and
 * caches three things: the sorted names, the names actually in use, and a family-to-category map.
 * List entries show the category in parentheses, and GetCompileFamilyActualName strips it again so
 * checked items map back to real family names. Checking a family schedules a refresh of the
 * parameter dropdowns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates every control of the tab at fixed pixel positions, wires their events and only
        /// then adds them to the tab, finishing with a button reflow and an initial numbering
        /// example.
        /// </summary>
        private void BuildCompileParametersTab(TabPage tab)
        {
            // The controls reach past x=1400, so scrolling lets narrower windows reach them.
            tab.AutoScroll = true;
            clbFamilies = new CheckedListBox { Left = 20, Top = 20, Width = 430, Height = 620, CheckOnClick = true };
            EnableCheckedListRangeSelection(clbFamilies);

            // The list holds display names, possibly with a " (Category)" suffix, so anything
            // reading CheckedItems must pass the text through GetCompileFamilyActualName, as
            // GetSelectedCompileFamilyNames does.
            foreach (string f in GetCompileFamilyNames())
                clbFamilies.Items.Add(GetCompileFamilyDisplayName(f));
            EnableHierarchicalCheckedListRendering(clbFamilies);

            Button btnSelectNone = new Button { Text = "Deseleziona tutto", Left = 20, Top = 650, Width = 430, Height = 30 };

            Label lblText = new Label { Text = "Parametri testuali - seleziona piu parametri e assegna i valori alle istanze delle famiglie selezionate", Left = 490, Top = 18, Width = 790 };
            Label lblNum = new Label { Text = "Parametri numerici smart - esegui altezza, larghezza, lunghezza, spessore, area e volume in un solo passaggio", Left = 490, Top = 245, Width = 820 };
            lblNativeGeometryHint = new Label { Text = "Valori nativi geometrici rilevati: seleziona una famiglia", Left = 1120, Top = 272, Width = 720, Height = 68, ForeColor = Color.FromArgb(220, 220, 220) };
            lblSequence = new Label { Text = "Numerazione progressiva istanze - scegli parametro, prefisso e formato progressivo: 1, 01, 001, 0001", Left = 490, Top = 440, Width = 850 };

            // The shared row lists are emptied here, before the five initial rows of each kind are
            // created below.
            textParamCombos.Clear();
            textValueBoxes.Clear();
            textClearButtons.Clear();
            numericParamCombos.Clear();
            numericClearButtons.Clear();

            // Text rows start at Top 48 and are 32 px apart, giving rows at 48, 80, 112, 144 and
            // 176.
            for (int i = 0; i < 5; i++)
                AddTextParamRow(tab, 490, 48 + i * 32);

            btnAddTextParamRow = new Button { Text = "+", Left = 1075, Top = 48, Width = 42, Height = 26 };
            btnRemoveTextParamRow = new Button { Text = "-", Left = 1125, Top = 48, Width = 42, Height = 26 };
            btnApplyText = new Button { Text = "APPLICA", Left = 1200, Top = 48, Width = 170, Height = 28 };

            // Numeric rows use the same 32 px spacing from Top 275, ending at 403.
            for (int i = 0; i < 5; i++)
                AddNumericParamRow(tab, 490, 275 + i * 32);

            btnAddNumericParamRow = new Button { Text = "+", Left = 785, Top = 275, Width = 42, Height = 26 };
            btnRemoveNumericParamRow = new Button { Text = "-", Left = 835, Top = 275, Width = 42, Height = 26 };
            btnExecuteNumeric = new Button { Text = "ESEGUI", Left = 900, Top = 275, Width = 170, Height = 28 };

            cmbSequenceParam = new ComboBox { Left = 490, Top = 470, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            // Starts hidden; the SelectedIndexChanged handler below hides it again whenever the
            // chosen parameter is blank or blocked.
            btnClearSequenceParam = new Button { Text = "x", Left = 845, Top = 470, Width = 24, Height = 26, Visible = false, Tag = "CompactClear" };
            txtSequencePrefix = new TextBox { Left = 755, Top = 470, Width = 80, Text = "" };
            // Hidden, so the start value stays at its default of 1 unless other code changes it.
            numSequenceStart = new NumericUpDown { Left = 850, Top = 470, Width = 70, Minimum = 0, Maximum = 99999, Value = 1, Visible = false };
            // The 1 to 6 range covers the formats in the label (1, 01, 001, 0001), and the default
            // of 2 gives the 01 style.
            numSequenceDigits = new NumericUpDown { Left = 935, Top = 470, Width = 60, Minimum = 1, Maximum = 6, Value = 2 };
            btnApplySequence = new Button { Text = "NUMERA ISTANZE", Left = 1015, Top = 468, Width = 170, Height = 28 };
            lblSequenceExample = new Label { Text = "Esempio: PO1 ... POx", Left = 1210, Top = 474, Width = 260, Height = 28 };

            lblIfcSettings = new Label { Text = "Impostazioni IFC - scegli la classe IFC e se esportare gli elementi selezionati", Left = 490, Top = 520, Width = 720 };
            cmbIfcPredefinedType = new ComboBox { Left = 490, Top = 550, Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            // The leading empty string lets the combo show "no class chosen"; "USERDEFINED" is the
            // last entry.
            cmbIfcPredefinedType.Items.AddRange(new object[]
            {
                "", "IfcActuator", "IfcAirTerminal", "IfcBeam", "IfcBuildingElementProxy",
                "IfcCableCarrierSegment", "IfcCableSegment", "IfcColumn", "IfcCovering",
                "IfcCurtainWall", "IfcDoor", "IfcDuctSegment", "IfcElectricAppliance",
                "IfcElementAssembly", "IfcFlowController", "IfcFlowFitting", "IfcFlowMovingDevice",
                "IfcFlowSegment", "IfcFlowTerminal", "IfcFooting", "IfcFurniture",
                "IfcMember", "IfcOpeningElement", "IfcPile", "IfcPipeSegment", "IfcPlate",
                "IfcRailing", "IfcRamp", "IfcRampFlight", "IfcRoof", "IfcSanitaryTerminal",
                "IfcShadingDevice", "IfcSlab", "IfcSpace", "IfcStair", "IfcStairFlight",
                "IfcWall", "IfcWindow", "USERDEFINED"
            });
            cmbIfcExport = new ComboBox { Left = 725, Top = 550, Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
            // The empty entry means no export choice, next to the two explicit answers.
            cmbIfcExport.Items.AddRange(new object[] { "", "SI", "NO" });
            btnApplyIfcSettings = new Button { Text = "APPLICA IFC", Left = 835, Top = 548, Width = 120, Height = 28 };
            // Restores the IFC choices saved earlier in the session into the freshly built combos.
            cmbIfcPredefinedType.Text = savedIfcPredefinedType;
            cmbIfcExport.Text = savedIfcExport;

            // ItemCheck fires before the check state actually changes, so CheckedItems still holds
            // the old state here; BeginInvoke defers UpdateParameterDropdowns until the change has
            // been applied.
            clbFamilies.ItemCheck += (s, e) =>
            {
                // Bulk operations set this flag so that unchecking many items does not queue one
                // refresh per item.
                if (suppressCompileFamilyUpdate) return;
                BeginInvoke(new Action(() => UpdateParameterDropdowns()));
            };

            btnSelectNone.Click += (s, e) => {
                // The flag is reset in finally so an exception while unchecking cannot leave later
                // user clicks ignored. After the loop, the saved selection is cleared and one
                // refresh runs for the whole batch.
                suppressCompileFamilyUpdate = true;
                try
                {
                    for (int i = 0; i < clbFamilies.Items.Count; i++)
                        clbFamilies.SetItemChecked(i, false);
                }
                finally
                {
                    suppressCompileFamilyUpdate = false;
                }
                savedCompileFamilies.Clear();
                UpdateParameterDropdowns();
            };
            btnApplyText.Click += BtnApplyText_Click;
            btnExecuteNumeric.Click += BtnExecuteNumeric_Click;
            btnApplySequence.Click += BtnApplySequence_Click;
            btnApplyIfcSettings.Click += BtnApplyIfcSettings_Click;
            txtSequencePrefix.TextChanged += (s, e) => UpdateSequenceExample();
            numSequenceDigits.ValueChanged += (s, e) => UpdateSequenceExample();
            cmbSequenceParam.SelectedIndexChanged += (s, e) =>
            {
                // A blocked parameter is rejected by blanking the combo, hiding its clear button
                // and saving the now-empty choice, so it is never synced from the model.
                if (blockedSequenceParamNames != null && blockedSequenceParamNames.Contains(cmbSequenceParam.Text))
                {
                    cmbSequenceParam.Text = "";
                    if (btnClearSequenceParam != null) btnClearSequenceParam.Visible = false;
                    SaveCompileParameterChoices();
                    return;
                }
                // A blank choice only hides the clear button; nothing is synced or saved.
                if (btnClearSequenceParam != null && string.IsNullOrWhiteSpace(cmbSequenceParam.Text))
                {
                    btnClearSequenceParam.Visible = false;
                    return;
                }
                // Any other choice is synced from the model.
                SyncCompileSequenceParamFromModel();
            };
            btnClearSequenceParam.Click += (s, e) =>
            {
                // Clears the chosen parameter's value in the model first, so the sync that follows
                // reads the cleared state before the choice is saved.
                ClearCompileParameterValueFromModel(cmbSequenceParam.Text);
                SyncCompileSequenceParamFromModel();
                SaveCompileParameterChoices();
            };
            btnAddTextParamRow.Click += (s, e) => AddInlineTextParamRow(tab);
            btnRemoveTextParamRow.Click += (s, e) => RemoveInlineTextParamRow();
            btnAddNumericParamRow.Click += (s, e) => AddInlineNumericParamRow(tab);
            btnRemoveNumericParamRow.Click += (s, e) => RemoveInlineNumericParamRow();

            tab.Controls.Add(clbFamilies);
            tab.Controls.Add(btnSelectNone);
            tab.Controls.Add(lblText);
            tab.Controls.Add(btnAddTextParamRow);
            tab.Controls.Add(btnRemoveTextParamRow);
            tab.Controls.Add(btnApplyText);
            tab.Controls.Add(lblNum);
            tab.Controls.Add(lblNativeGeometryHint);
            tab.Controls.Add(btnAddNumericParamRow);
            tab.Controls.Add(btnRemoveNumericParamRow);
            tab.Controls.Add(btnExecuteNumeric);
            tab.Controls.Add(lblSequence);
            tab.Controls.Add(cmbSequenceParam);
            tab.Controls.Add(btnClearSequenceParam);
            tab.Controls.Add(txtSequencePrefix);
            tab.Controls.Add(numSequenceStart);
            tab.Controls.Add(numSequenceDigits);
            tab.Controls.Add(btnApplySequence);
            tab.Controls.Add(lblSequenceExample);
            tab.Controls.Add(lblIfcSettings);
            tab.Controls.Add(cmbIfcPredefinedType);
            tab.Controls.Add(cmbIfcExport);
            tab.Controls.Add(btnApplyIfcSettings);

            // Runs after every control is in the tab, so the reflow sees the complete set of rows
            // and buttons.
            ReflowCompileParameterButtons();
            // Fills the example label from the current prefix and digit count; later updates come
            // from the TextChanged and ValueChanged handlers.
            UpdateSequenceExample();
        }

        /// <summary>
        /// The first call scans the document and fills three caches; later calls reuse them, since
        /// nothing here resets cachedCompileFamilyNames. A copy is returned each time so callers
        /// cannot change the cached list.
        /// </summary>
        private List<string> GetCompileFamilyNames()
        {
            if (cachedCompileFamilyNames != null)
                return new List<string>(cachedCompileFamilyNames);

            // Holds only placed instance families and system labels, so loaded but unplaced
            // families end up in the list but not in cachedUsedModelFamilyNames.
            HashSet<string> usedNames = new HashSet<string>();
            Dictionary<string, string> categoryLabels = new Dictionary<string, string>();
            // The first category recorded for a family wins; later calls for the same family are
            // ignored, and blank family or category names are skipped.
            Action<string, string> rememberFamilyCategory = (familyName, categoryName) =>
            {
                if (string.IsNullOrWhiteSpace(familyName) || string.IsNullOrWhiteSpace(categoryName)) return;
                if (!categoryLabels.ContainsKey(familyName))
                    categoryLabels[familyName] = categoryName;
            };
            // Distinct names of families that have at least one placed instance in an allowed
            // model, non-tag category.
            List<string> listedFamilyNames = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(x => x.Category != null
                    && x.Category.CategoryType == CategoryType.Model
                    && !x.Category.IsTagCategory
                    && IsAllowedModelFamilyCategory(x.Category)
                    && x.Symbol != null
                    && x.Symbol.Family != null)
                .Select(x => x.Symbol.Family.Name)
                .Distinct()
                .ToList();
            // Walks the same instances again to record each family's category; instance categories
            // are recorded before family categories, so they take precedence.
            foreach (FamilyInstance instance in new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilyInstance))
                .Cast<FamilyInstance>()
                .Where(x => x.Category != null
                    && x.Category.CategoryType == CategoryType.Model
                    && !x.Category.IsTagCategory
                    && IsAllowedModelFamilyCategory(x.Category)
                    && x.Symbol != null
                    && x.Symbol.Family != null))
                rememberFamilyCategory(instance.Symbol.Family.Name, instance.Category.Name);
            foreach (string name in listedFamilyNames)
                if (!string.IsNullOrWhiteSpace(name))
                    usedNames.Add(name);
            // Adds every loaded family in an allowed category, placed or not; duplicates of the
            // instance names are removed later by Distinct.
            foreach (Family family in new FilteredElementCollector(_doc)
                .OfClass(typeof(Family))
                .Cast<Family>()
                .Where(f => f.FamilyCategory != null
                    && f.FamilyCategory.CategoryType == CategoryType.Model
                    && !f.FamilyCategory.IsTagCategory
                    && IsAllowedModelFamilyCategory(f.FamilyCategory))
                .ToList())
            {
                listedFamilyNames.Add(family.Name);
                rememberFamilyCategory(family.Name, family.FamilyCategory.Name);
            }

            // System labels serve as both name and category. Because the category equals the name,
            // GetCompileFamilyDisplayName shows them without a suffix.
            List<string> usedSystemFamilyLabels = GetUsedSystemFamilyDisplayNames();
            listedFamilyNames.AddRange(usedSystemFamilyLabels);
            foreach (string name in usedSystemFamilyLabels)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                usedNames.Add(name);
                rememberFamilyCategory(name, name);
            }

            // Names are filtered, deduplicated and sorted with the default string comparer before
            // being cached.
            cachedCompileFamilyNames = listedFamilyNames
                .Where(IsVisibleModelFamilyListName)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            // Used names are stored in normalized form, so lookups into this set must also
            // normalize.
            cachedUsedModelFamilyNames = new HashSet<string>(usedNames.Where(IsVisibleModelFamilyListName).Select(Normalize));
            // The category map keeps the raw family names as keys, matching what
            // GetCompileFamilyDisplayName looks up.
            cachedModelFamilyCategoryLabels = categoryLabels
                .Where(x => IsVisibleModelFamilyListName(x.Key))
                .ToDictionary(x => x.Key, x => x.Value);

            return new List<string>(cachedCompileFamilyNames);
        }

        /// <summary>
        /// Example: a family "Porta singola" with the recorded category "Porte" becomes "Porta
        /// singola (Porte)". "Muri", whose category is itself, stays "Muri". An unknown family is
        /// returned unchanged.
        /// </summary>
        private string GetCompileFamilyDisplayName(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return "";
            string categoryName = "";
            if (cachedModelFamilyCategoryLabels != null &&
                cachedModelFamilyCategoryLabels.TryGetValue(familyName, out categoryName) &&
                !string.IsNullOrWhiteSpace(categoryName) &&
                Normalize(categoryName) != Normalize(familyName))
                return familyName + " (" + categoryName + ")";
            return familyName;
        }

        /// <summary>
        /// Reverses the display form, accepting either a "(Category) Name" prefix or a "Name
        /// (Category)" suffix. A stripped name is used only if it is a known cached family, or if
        /// the cache is not built yet. Otherwise the trimmed text is returned as is.
        /// </summary>
        private string GetCompileFamilyActualName(string familyText)
        {
            if (string.IsNullOrWhiteSpace(familyText)) return "";
            string trimmed = familyText.Trim();
            if (trimmed.StartsWith("("))
            {
                // The check that +2 is still inside the string ensures some text follows ") "
                // before it is taken as the family name.
                int firstRightParen = trimmed.IndexOf(") ");
                if (firstRightParen >= 0 && firstRightParen + 2 < trimmed.Length)
                {
                    string withoutCategoryPrefix = trimmed.Substring(firstRightParen + 2).Trim();
                    if (cachedCompileFamilyNames == null || cachedCompileFamilyNames.Contains(withoutCategoryPrefix))
                        return withoutCategoryPrefix;
                }
            }
            if (trimmed.EndsWith(")"))
            {
                // LastIndexOf removes only the final parenthesised part. Example: "Porta singola
                // (Porte)" finds " (" at index 13 and yields "Porta singola". A result greater
                // than 0 requires a name before the suffix.
                int lastLeftParen = trimmed.LastIndexOf(" (");
                if (lastLeftParen > 0)
                {
                    string withoutCategorySuffix = trimmed.Substring(0, lastLeftParen).Trim();
                    if (cachedCompileFamilyNames == null || cachedCompileFamilyNames.Contains(withoutCategorySuffix))
                        return withoutCategorySuffix;
                }
            }
            return trimmed;
        }

        /// <summary>
        /// Maps each checked display entry back to its family name, dropping blanks and duplicates;
        /// with no list built yet it returns an empty list.
        /// </summary>
        private List<string> GetSelectedCompileFamilyNames()
        {
            if (clbFamilies == null) return new List<string>();
            return clbFamilies.CheckedItems
                .Cast<object>()
                .Select(x => GetCompileFamilyActualName(x.ToString()))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Rejects blank names, names starting with "&lt;" or ending with "&gt;", and names whose
        /// normalized key contains any listed fragment. Matching is by substring, so a name is
        /// hidden whenever a fragment appears anywhere in it, in either the Italian or the English
        /// form.
        /// </summary>
        private bool IsVisibleModelFamilyListName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string trimmed = name.Trim();
            if (trimmed.StartsWith("<") || trimmed.EndsWith(">")) return false;

            string key = Normalize(trimmed);
            if (key.Contains("disegno") ||
                key.Contains("linea") || key.Contains("linee") ||
                key.Contains("contornoarea") || key.Contains("delimitazionedellocale") ||
                key.Contains("roomseparation") || key.Contains("areaboundary") ||
                key.Contains("materiali") || key.Contains("material") ||
                key.Contains("locali") || key.Contains("rooms") ||
                key.Contains("aree") || key.Contains("areas") ||
                key.Contains("percorso") || key.Contains("sole") || key.Contains("sunpath") ||
                key.Contains("zoneriscaldamento") || key.Contains("heatingzone") ||
                key.Contains("griglia") || key.Contains("grids") ||
                key.Contains("componentidellalegenda") || key.Contains("legend") ||
                key.Contains("taglioapertura") || key.Contains("openingcut") ||
                key.Contains("aperturarettangolare") ||
                key.Contains("cavedio") || key.Contains("shafts") ||
                key.Contains("gruppo") || key.Contains("groups") ||
                key.Contains("proprieta") || key.Contains("projectinformation") ||
                key.Contains("informazionisulprogetto") ||
                key.Contains("elementididettaglio") || key.Contains("detailitems") ||
                key.Contains("puntodirilevamento") || key.Contains("survey") ||
                key.Contains("puntobase") || key.Contains("basepoint") ||
                key.Contains("origineinterna") || key.Contains("internalorigin") ||
                key.Contains("pavimentodimassa") || key.Contains("massfloor"))
                return false;
            return true;
        }

        /// <summary>
        /// A category passes only if it is a named model, non-tag category, passes
        /// IsVisibleModelFamilyListName, and its normalized name contains none of the extra
        /// fragments below. The extra list adds plural and English forms such as "griglie" and
        /// "modelgroups".
        /// </summary>
        private bool IsAllowedModelFamilyCategory(Category category)
        {
            if (category == null || category.CategoryType != CategoryType.Model || category.IsTagCategory || string.IsNullOrWhiteSpace(category.Name))
                return false;
            if (!IsVisibleModelFamilyListName(category.Name)) return false;

            string key = Normalize(category.Name);
            return !new[]
            {
                "materiali", "materials",
                "locali", "rooms",
                "aree", "areas",
                "percorsodelsole", "sunpath",
                "zoneriscaldamento", "heatingzones",
                "griglie", "grids",
                "componentidellalegenda", "legendcomponents",
                "taglioapertura", "openingcut",
                "taglioaperturamodello", "aperturerettangolari", "rectangularopenings",
                "cavedi", "shafts",
                "gruppi", "modelgroups",
                "proprieta", "projectinformation", "informazionisulprogetto",
                "elementididettaglio", "detailitems",
                "puntodirilevamento", "survey",
                "puntobase", "projectbasepoint",
                "origineinterna", "internalorigin",
                "pavimentidimassa", "massfloors",
                "linee", "lines"
            }.Any(x => key.Contains(x));
        }

        /// <summary>
        /// Collects category labels of placed elements that are not family instances. Walls are
        /// reported as "Muri" or "Facciate continue" depending on curtain kind; other elements use
        /// their category name if it passes the visibility filter. An exception ends the scan and
        /// returns the names gathered so far.
        /// </summary>
        private List<string> GetUsedModelCategoryDisplayNames()
        {
            HashSet<string> names = new HashSet<string>();
            try
            {
                foreach (Element e in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
                {
                    if (e == null) continue;
                    if (e is FamilyInstance) continue;
                    Category cat = e.Category;
                    if (cat == null || cat.CategoryType != CategoryType.Model || cat.IsTagCategory || string.IsNullOrWhiteSpace(cat.Name)) continue;
                    if (e is Wall)
                        names.Add(IsCurtainWall(e as Wall) ? "Facciate continue" : "Muri");
                    else if (IsVisibleModelFamilyListName(cat.Name))
                        names.Add(cat.Name);
                }
            }
            catch { }
            return names.ToList();
        }

        /// <summary>
        /// Returns a fixed set of Italian labels, always in this order, each added when at least
        /// one matching non-type element exists. An exception stops the checks and keeps the labels
        /// already added.
        /// </summary>
        private List<string> GetUsedSystemFamilyDisplayNames()
        {
            List<string> names = new List<string>();
            try
            {
                if (new FilteredElementCollector(_doc).OfClass(typeof(Wall)).WhereElementIsNotElementType().Any()) names.Add("Muri");
                if (new FilteredElementCollector(_doc).OfClass(typeof(Floor)).WhereElementIsNotElementType().Any()) names.Add("Pavimenti");
                if (new FilteredElementCollector(_doc).OfClass(typeof(RoofBase)).WhereElementIsNotElementType().Any()) names.Add("Tetti");
                if (new FilteredElementCollector(_doc).OfClass(typeof(Ceiling)).WhereElementIsNotElementType().Any()) names.Add("Controsoffitti");
                // Curtain walls count if any curtain panel exists or any wall's type is of curtain
                // kind.
                if (new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_CurtainWallPanels).WhereElementIsNotElementType().Any() ||
                    new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Any(IsCurtainWall)) names.Add("Facciate continue");
                if (new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_EdgeSlab).WhereElementIsNotElementType().Any()) names.Add("Bordi solaio");
                if (new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_RailingSystem).WhereElementIsNotElementType().Any()) names.Add("Ringhiere");
                if (new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Toposolid).WhereElementIsNotElementType().Any()) names.Add("Solido topografico");
            }
            catch { }
            return names;
        }

        /// <summary>
        /// A wall counts as a curtain wall only when its type resolves to a WallType whose Kind is
        /// Curtain; a missing type yields false.
        /// </summary>
        private bool IsCurtainWall(Wall wall)
        {
            if (wall == null) return false;
            WallType type = _doc.GetElement(wall.GetTypeId()) as WallType;
            return type != null && type.Kind == WallKind.Curtain;
        }

        /// <summary>
        /// A null id maps to -1 instead of throwing; otherwise the id's long Value is returned.
        /// </summary>
        private long GetElementIdValue(ElementId id)
        {
            if (id == null) return -1;
            return id.Value;
        }

        private ElementId CreateElementId(long value)
        {
            return new ElementId(value);
        }
    }
}
