/*
 * Fills the compile tab's parameter dropdowns from the Revit elements of the selected families,
 * and reports which native geometric quantities those elements expose. UpdateParameterDropdowns
 * gathers writable text names and bound shared numeric names per family, cached per family name,
 * and rebuilds every combo so that no name is picked twice. It then calls
 * RestoreSavedCompileChoicesForSelection to reload the choices saved for the first selected
 * family. Shared flags (updatingCompileDropdownItems, preserveParameterSelections,
 * suppressCompileChoiceRestore, restoringCompileChoices) stop the combos' own change events from
 * starting a rebuild or a save partway through. The geometry helpers look each label up on the
 * instance and then on its type, and put that label into a hint text.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the first numeric (Double or Integer) parameter that has a value. It checks all
        /// names on the instance before any name on its type, so instance hits always win. For
        /// example, with names {"Altezza","Height"}, an instance that has only "Height" returns
        /// that parameter even if the type has "Altezza". Returns null for a null element or null
        /// names.
        /// </summary>
        private Parameter LookupNativeDoubleParameter(Element element, params string[] names)
        {
            if (element == null || names == null) return null;

            foreach (string name in names)
            {
                // Blank names are skipped rather than passed to LookupParameter.
                if (string.IsNullOrWhiteSpace(name)) continue;
                Parameter p = element.LookupParameter(name);
                if (p != null && p.HasValue &&
                    (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer))
                    return p;
            }

            // The type is searched only if it resolves to a different element. This guards against
            // GetElement returning nothing, and against an element that is its own type.
            Element elementType = _doc.GetElement(element.GetTypeId());
            if (elementType == null || elementType.Id == element.Id) return null;

            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) continue;
                Parameter p = elementType.LookupParameter(name);
                if (p != null && p.HasValue &&
                    (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer))
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Yields every parameter, read-only ones included, so callers must filter for writability
        /// themselves. Instance parameters come first and then the type's, so a name can appear
        /// twice; both callers collect names into a HashSet.
        /// </summary>
        private IEnumerable<Parameter> GetEditableParametersForCompile(Element element)
        {
            foreach (Parameter p in element.Parameters)
                yield return p;

            // An ElementType has no type of its own, so only its own parameters are listed.
            if (element is ElementType) yield break;

            Element elementType = _doc.GetElement(element.GetTypeId());
            if (elementType == null || elementType.Id == element.Id) yield break;

            foreach (Parameter p in elementType.Parameters)
                yield return p;
        }

        /// <summary>
        /// Built once and cached in cachedBoundSharedParameterNames, so later calls skip the
        /// binding walk. Every bound definition name is stored after Normalize; the check that a
        /// parameter is shared is done by the caller.
        /// </summary>
        private HashSet<string> GetBoundSharedParameterNames()
        {
            if (cachedBoundSharedParameterNames != null) return cachedBoundSharedParameterNames;
            // The empty set is assigned before the try. If the iteration throws, whatever was
            // collected stays cached and is returned from then on.
            cachedBoundSharedParameterNames = new HashSet<string>();

            try
            {
                DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
                // Reset puts the iterator before the first binding, so the first MoveNext lands on
                // the first entry.
                it.Reset();
                while (it.MoveNext())
                {
                    Definition def = it.Key;
                    if (def != null && !string.IsNullOrWhiteSpace(def.Name))
                        cachedBoundSharedParameterNames.Add(Normalize(def.Name));
                }
            }
            catch { }

            return cachedBoundSharedParameterNames;
        }

        /// <summary>
        /// True only for a shared parameter whose normalized name is also bound in the project. A
        /// shared parameter that lives only in the family is rejected.
        /// </summary>
        private bool IsProjectSharedParameterForCompile(Parameter parameter)
        {
            if (parameter == null || parameter.Definition == null ||
                string.IsNullOrWhiteSpace(parameter.Definition.Name) ||
                !parameter.IsShared) return false;

            return GetBoundSharedParameterNames().Contains(Normalize(parameter.Definition.Name));
        }

        /// <summary>
        /// Prefers a writable instance parameter. If the instance copy is missing or read-only, the
        /// type's copy is tried, unless the element is itself a type. Returns null when neither is
        /// writable.
        /// </summary>
        private Parameter LookupWritableParameterForCompile(Element element, string parameterName)
        {
            Parameter p = element.LookupParameter(parameterName);
            if (p != null && !p.IsReadOnly) return p;
            if (element is ElementType) return null;

            Element elementType = _doc.GetElement(element.GetTypeId());
            if (elementType == null || elementType.Id == element.Id) return null;

            p = elementType.LookupParameter(parameterName);
            if (p != null && !p.IsReadOnly) return p;
            return null;
        }

        /// <summary>
        /// Rebuilds the text, numeric and sequence combos for the current family selection. The
        /// flag guard makes calls that arrive while a rebuild is running, for instance from the
        /// combos' own change events, return at once.
        /// </summary>
        private void UpdateParameterDropdowns()
        {
            if (updatingCompileDropdownItems) return;

            updatingCompileDropdownItems = true;
            try
            {
                // Snapshots the current picks before Items.Clear wipes them. These snapshots drive
                // both the restored text and the rule that one name may not be picked in two
                // combos.
                Dictionary<ComboBox, string> selectedTextByCombo =
                    textParamCombos.ToDictionary(x => x, x => x.Text);
                Dictionary<ComboBox, string> selectedNumericByCombo =
                    numericParamCombos.ToDictionary(x => x, x => x.Text);
                string selectedSequenceParam = cmbSequenceParam.Text;

                List<string> selectedFamilies = GetSelectedCompileFamilyNames();
                UpdateNativeGeometryHint(selectedFamilies);

                HashSet<string> allText = new HashSet<string>();
                HashSet<string> allNumeric = new HashSet<string>();

                // With no family selected, the name sets stay empty, every combo ends up holding
                // only the blank entry, and the typed values are cleared.
                if (selectedFamilies.Any())
                {
                    foreach (string familyName in selectedFamilies)
                    {
                        foreach (string n in GetCompileTextParameterNames(familyName)) allText.Add(n);
                        foreach (string n in GetCompileNumericParameterNames(familyName)) allNumeric.Add(n);
                    }
                }
                else
                {
                    ClearCompileInputValues();
                }

                List<string> textNames = allText.OrderBy(x => x).ToList();
                List<string> numericNames = allNumeric.OrderBy(x => x).ToList();
                // Names already picked in a text combo are blocked from the sequence combo,
                // because one parameter cannot take both a typed value and a sequence.
                blockedSequenceParamNames = new HashSet<string>(
                    selectedTextByCombo.Values.Where(x => !string.IsNullOrWhiteSpace(x)));

                foreach (ComboBox cmb in textParamCombos)
                {
                    // Without preserveParameterSelections every combo is reset to blank. The
                    // exclusion below still uses the snapshot either way.
                    string previous =
                        preserveParameterSelections && selectedTextByCombo.ContainsKey(cmb)
                            ? selectedTextByCombo[cmb]
                            : "";
                    cmb.Items.Clear();
                    cmb.Items.Add("");
                    foreach (string name in textNames)
                    {
                        // Lists a name only if no other text combo had it picked, or if it is this
                        // combo's own pick. For example, with A="Mark", B="Comments" and names
                        // {Comments, Mark, Note}, A gets blank, Mark and Note, while B gets blank,
                        // Comments and Note.
                        if (!textParamCombos.Any(x => x != cmb &&
                                selectedTextByCombo.ContainsKey(x) &&
                                selectedTextByCombo[x] == name) ||
                            name == previous)
                            cmb.Items.Add(name);
                    }
                    cmb.Text = previous;
                }

                foreach (ComboBox cmb in numericParamCombos)
                {
                    string previous =
                        preserveParameterSelections && selectedNumericByCombo.ContainsKey(cmb)
                            ? selectedNumericByCombo[cmb]
                            : "";
                    cmb.Items.Clear();
                    cmb.Items.Add("");
                    foreach (string name in numericNames)
                    {
                        if (!numericParamCombos.Any(x => x != cmb &&
                                selectedNumericByCombo.ContainsKey(x) &&
                                selectedNumericByCombo[x] == name) ||
                            name == previous)
                            cmb.Items.Add(name);
                    }
                    cmb.Text = previous;
                }

                // The sequence combo lists every text name. A blocked choice is not removed from
                // its items; it is cleared from its Text instead.
                cmbSequenceParam.Items.Clear();
                cmbSequenceParam.Items.Add("");
                foreach (string name in textNames) cmbSequenceParam.Items.Add(name);
                string prevSeq = preserveParameterSelections ? selectedSequenceParam : "";
                cmbSequenceParam.Text = blockedSequenceParamNames.Contains(prevSeq) ? "" : prevSeq;
                cmbSequenceParam.Invalidate();
            }
            finally { updatingCompileDropdownItems = false; }

            // Runs outside the guard so that its own Text changes can be processed. It is skipped
            // when PreserveCompileDropdownState is about to put the old picks back itself.
            if (!suppressCompileChoiceRestore)
                RestoreSavedCompileChoicesForSelection();
        }

        /// <summary>
        /// Collects writable String parameter names that pass IsUsefulEditableTextParameter, drawn
        /// from the first 40 elements of the family only. The sorted list is cached per family
        /// name, empty results included. The cached list instance itself is returned to the caller.
        /// </summary>
        private List<string> GetCompileTextParameterNames(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return new List<string>();
            if (cachedCompileTextParamsByFamily.ContainsKey(familyName))
                return cachedCompileTextParamsByFamily[familyName];

            HashSet<string> names = new HashSet<string>();
            foreach (Element e in GetCompileElements(familyName).Take(40))
            {
                foreach (Parameter param in GetEditableParametersForCompile(e))
                {
                    if (param.Definition == null || param.StorageType != StorageType.String ||
                        param.IsReadOnly || !IsUsefulEditableTextParameter(param)) continue;
                    names.Add(param.Definition.Name);
                }
            }

            cachedCompileTextParamsByFamily[familyName] = names.OrderBy(x => x).ToList();
            return cachedCompileTextParamsByFamily[familyName];
        }

        /// <summary>
        /// Same sampling and caching as the text list, but keeps only writable Double or Integer
        /// parameters that are shared and bound in the project.
        /// </summary>
        private List<string> GetCompileNumericParameterNames(string familyName)
        {
            if (string.IsNullOrWhiteSpace(familyName)) return new List<string>();
            if (cachedCompileNumericParamsByFamily.ContainsKey(familyName))
                return cachedCompileNumericParamsByFamily[familyName];

            HashSet<string> names = new HashSet<string>();
            foreach (Element e in GetCompileElements(familyName).Take(40))
            {
                foreach (Parameter param in GetEditableParametersForCompile(e))
                {
                    if (param.Definition == null ||
                        !IsProjectSharedParameterForCompile(param) ||
                        param.IsReadOnly) continue;
                    if (param.StorageType != StorageType.Double && param.StorageType != StorageType.Integer) continue;
                    names.Add(param.Definition.Name);
                }
            }

            cachedCompileNumericParamsByFamily[familyName] = names.OrderBy(x => x).ToList();
            return cachedCompileNumericParamsByFamily[familyName];
        }

        /// <summary>
        /// Blanks only the typed text values and hides the clear buttons. The parameter combos and
        /// the numeric and sequence selections are left as they are.
        /// </summary>
        private void ClearCompileInputValues()
        {
            foreach (TextBox tb in textValueBoxes) tb.Text = "";
            foreach (Button btn in textClearButtons) btn.Visible = false;
            foreach (Button btn in numericClearButtons) btn.Visible = false;
            if (btnClearSequenceParam != null) btnClearSequenceParam.Visible = false;
        }

        /// <summary>
        /// To keep the cost bounded, at most 6 selected families and 20 elements per family are
        /// examined. SortedSet keeps the listed names and categories in alphabetical order.
        /// </summary>
        private void UpdateNativeGeometryHint(List<string> selectedFamilies)
        {
            if (lblNativeGeometryHint == null) return;

            if (selectedFamilies == null || selectedFamilies.Count == 0)
            {
                lblNativeGeometryHint.Text =
                    "Valori nativi geometrici rilevati: seleziona una famiglia";
                return;
            }

            SortedSet<string> native = new SortedSet<string>();
            SortedSet<string> cats = new SortedSet<string>();
            foreach (string familyName in selectedFamilies.Take(6))
            {
                foreach (Element e in GetCompileElements(familyName).Take(20))
                {
                    foreach (string geometricName in GetNativeGeometryNamesForElement(e))
                        native.Add(geometricName);

                    if (e.Category != null && !string.IsNullOrWhiteSpace(e.Category.Name))
                        cats.Add(e.Category.Name);
                }
            }

            // Only the first three category names go into the parenthesised suffix. For example,
            // {Doors, Walls} gives " (Doors, Walls)".
            string catSuffix = cats.Count == 0
                ? ""
                : " (" + string.Join(", ", cats.Take(3)) + ")";
            lblNativeGeometryHint.Text = native.Count == 0
                ? "Valori nativi geometrici rilevati: nessun valore automatico certo"
                : "Valori nativi geometrici rilevati" + catSuffix + ": " +
                  string.Join(", ", native);
        }

        /// <summary>
        /// Builds the whole set when enumeration starts, then yields it sorted. The labels are the
        /// Italian names, whichever alias actually matched.
        /// </summary>
        private IEnumerable<string> GetNativeGeometryNamesForElement(Element element)
        {
            HashSet<string> result = new HashSet<string>();

            AddNativeGeometryNameIfParameterExists(
                result, element, "Altezza", "Height", "Door Panel Height");
            AddNativeGeometryNameIfParameterExists(
                result, element, "Larghezza", "Width", "Door Panel Width");
            AddNativeGeometryNameIfParameterExists(
                result, element, "Lunghezza", "Length");
            AddNativeGeometryNameIfParameterExists(
                result, element, "Spessore",
                "Thickness", "Depth");
            AddNativeGeometryNameIfParameterExists(result, element, "Area");
            AddNativeGeometryNameIfParameterExists(result, element, "Volume");

            // For family instances, geometry often sits on the symbol, so the same labels are
            // checked there too. A null Symbol is ignored by the helper.
            if (element is FamilyInstance)
            {
                FamilyInstance fi = element as FamilyInstance;
                Element symbol = fi.Symbol;
                AddNativeGeometryNameIfParameterExists(
                    result, symbol, "Altezza", "Height", "Door Panel Height");
                AddNativeGeometryNameIfParameterExists(
                    result, symbol, "Larghezza", "Width", "Door Panel Width");
                AddNativeGeometryNameIfParameterExists(
                    result, symbol, "Lunghezza", "Length");
                AddNativeGeometryNameIfParameterExists(
                    result, symbol, "Spessore", "Thickness", "Depth");

                string catName = fi.Category != null ? fi.Category.Name.ToLower() : "";
                // The category is matched by lowercase substring in Italian and English. For doors
                // and windows, the built-in size parameters are also tried; both height parameters
                // map to the same "Altezza" label.
                if (catName.Contains("porta") || catName.Contains("porte") || catName.Contains("door") ||
                    catName.Contains("finestra") || catName.Contains("finestre") || catName.Contains("window"))
                {
                    AddNativeGeometryNameIfBuiltInExists(
                        result, element, "Altezza", BuiltInParameter.DOOR_HEIGHT);
                    AddNativeGeometryNameIfBuiltInExists(
                        result, element, "Larghezza", BuiltInParameter.DOOR_WIDTH);
                    AddNativeGeometryNameIfBuiltInExists(
                        result, element, "Altezza", BuiltInParameter.WINDOW_HEIGHT);
                    AddNativeGeometryNameIfBuiltInExists(
                        result, element, "Larghezza", BuiltInParameter.WINDOW_WIDTH);
                }

                AddNativeGeometryNamesFromReliableBuiltIns(result, element);
            }
            else if (element is Wall)
            {
                // Curtain walls return here, so they only get the generic lookups done above plus
                // Length and Area. The reliable built-in pass further down never runs for them.
                if (IsCurtainWall(element as Wall))
                {
                    AddNativeGeometryNameIfParameterExists(result, element, "Lunghezza", "Length");
                    AddNativeGeometryNameIfParameterExists(result, element, "Area");
                    foreach (string value in result.OrderBy(x => x))
                        yield return value;
                    yield break;
                }
                AddNativeGeometryNamesFromReliableBuiltIns(result, element);
            }
            else if (element is Floor || element is RoofBase || element is Ceiling)
            {
                AddNativeGeometryNamesFromReliableBuiltIns(result, element);
            }

            AddNativeGeometryNamesFromReliableBuiltIns(result, element);

            foreach (string value in result.OrderBy(x => x))
                yield return value;
        }

        /// <summary>
        /// Tries the label and its aliases on the instance, falling back to the type through
        /// LookupNativeDoubleParameter. It then adds labels from specific built-in parameters
        /// chosen by element class. Running it twice on the same set has no effect, because labels
        /// are deduplicated.
        /// </summary>
        private void AddNativeGeometryNamesFromReliableBuiltIns(
            HashSet<string> result,
            Element element)
        {
            if (result == null || element == null) return;
            AddNativeGeometryNameIfParameterExists(result, element, "Altezza", "Height", "Door Panel Height");
            AddNativeGeometryNameIfParameterExists(result, element, "Larghezza", "Width", "Door Panel Width");
            AddNativeGeometryNameIfParameterExists(result, element, "Lunghezza", "Length", "Lunghezza di taglio", "Cut Length");
            AddNativeGeometryNameIfParameterExists(result, element, "Spessore", "Thickness", "Depth", "Default Thickness");
            AddNativeGeometryNameIfParameterExists(result, element, "Perimetro", "Perimeter");
            AddNativeGeometryNameIfParameterExists(result, element, "Area");
            AddNativeGeometryNameIfParameterExists(result, element, "Volume");

            AddNativeGeometryNameIfBuiltInExists(result, element, "Lunghezza", BuiltInParameter.CURVE_ELEM_LENGTH);

            Wall wall = element as Wall;
            // Non-curtain walls can report height, area and volume from host built-ins. Curtain
            // walls get area only.
            if (wall != null && !IsCurtainWall(wall))
            {
                AddNativeGeometryNameIfBuiltInExists(result, element, "Altezza", BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                AddNativeGeometryNameIfBuiltInExists(result, element, "Area", BuiltInParameter.HOST_AREA_COMPUTED);
                AddNativeGeometryNameIfBuiltInExists(result, element, "Volume", BuiltInParameter.HOST_VOLUME_COMPUTED);
            }
            else if (wall != null && IsCurtainWall(wall))
            {
                AddNativeGeometryNameIfBuiltInExists(result, element, "Area", BuiltInParameter.HOST_AREA_COMPUTED);
            }
            else if (element is Floor || element is RoofBase || element is Ceiling)
            {
                AddNativeGeometryNameIfBuiltInExists(result, element, "Area", BuiltInParameter.HOST_AREA_COMPUTED);
                AddNativeGeometryNameIfBuiltInExists(result, element, "Volume", BuiltInParameter.HOST_VOLUME_COMPUTED);
            }
        }

        /// <summary>
        /// Adds the label, not the parameter name, when the built-in exists, has a value and is
        /// numeric. Any exception from get_Parameter is swallowed, so a missing built-in simply
        /// adds nothing.
        /// </summary>
        private void AddNativeGeometryNameIfBuiltInExists(
            HashSet<string> result,
            Element element,
            string label,
            BuiltInParameter builtInParameter)
        {
            if (result == null || element == null || string.IsNullOrWhiteSpace(label)) return;

            try
            {
                Parameter p = element.get_Parameter(builtInParameter);
                if (p != null && p.HasValue &&
                    (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer))
                {
                    result.Add(label);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps a category name, lowercased and matched by substring in Italian or English, to a
        /// fixed set of labels. The first branch that matches returns, so the order of the branches
        /// decides the result. For example, a name containing both "curtain" and "wall" gets the
        /// wall set. A category that matches no branch adds nothing.
        /// </summary>
        private void AddNativeGeometryNamesByCategory(
            HashSet<string> result,
            Category category)
        {
            if (result == null || category == null) return;

            string catName = category.Name == null ? "" : category.Name.ToLower();

            if (catName.Contains("porta") || catName.Contains("porte") || catName.Contains("door") ||
                catName.Contains("finestra") || catName.Contains("finestre") || catName.Contains("window"))
            {
                result.Add("Altezza");
                result.Add("Larghezza");
                return;
            }

            if (catName.Contains("muri") || catName.Contains("wall"))
            {
                result.Add("Lunghezza");
                result.Add("Area");
                result.Add("Volume");
                result.Add("Spessore");
                return;
            }

            if (catName.Contains("facciate continue") || catName.Contains("curtain"))
            {
                result.Add("Lunghezza");
                result.Add("Area");
                return;
            }

            if (catName.Contains("pavimenti") || catName.Contains("floor"))
            {
                result.Add("Perimetro");
                result.Add("Area");
                result.Add("Volume");
                result.Add("Spessore");
                return;
            }

            if (catName.Contains("tetti") || catName.Contains("roof"))
            {
                result.Add("Spessore");
                result.Add("Area");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("bordo solaio") || catName.Contains("slab edge"))
            {
                result.Add("Lunghezza");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("ringhiere") || catName.Contains("railing"))
            {
                result.Add("Lunghezza");
                return;
            }

            if (catName.Contains("scale") || catName.Contains("stairs") ||
                catName.Contains("rampe") || catName.Contains("ramp"))
            {
                result.Add("Lunghezza");
                result.Add("Area");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("fondazioni") || catName.Contains("foundation"))
            {
                result.Add("Lunghezza");
                result.Add("Area");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("topografia") || catName.Contains("topography") ||
                catName.Contains("toposolid") || catName.Contains("solido topografico"))
            {
                result.Add("Perimetro");
                result.Add("Area");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("pilastro") || catName.Contains("column") ||
                catName.Contains("colonna"))
            {
                result.Add("Altezza");
                result.Add("Area");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("trave") || catName.Contains("framing") ||
                catName.Contains("strutturale"))
            {
                result.Add("Lunghezza di taglio");
                result.Add("Lunghezza");
                result.Add("Altezza");
                result.Add("Larghezza");
                result.Add("Volume");
                return;
            }

            if (catName.Contains("arredo") || catName.Contains("furniture") ||
                catName.Contains("modelli generici") || catName.Contains("generic model"))
            {
                result.Add("Volume");
                result.Add("Altezza");
                result.Add("Larghezza");
                result.Add("Lunghezza");
            }
        }

        /// <summary>
        /// The label itself is tried first, then each alias, and only the label is recorded. For
        /// example, label "Altezza" with aliases "Height" and "Door Panel Height" on an element
        /// that only has a numeric "Height" adds "Altezza".
        /// </summary>
        private void AddNativeGeometryNameIfParameterExists(
            HashSet<string> result,
            Element element,
            string label,
            params string[] possibleNames)
        {
            if (result == null || element == null || string.IsNullOrWhiteSpace(label)) return;

            List<string> candidates = new List<string>();
            candidates.Add(label);
            // A null params array is treated as having no aliases.
            candidates.AddRange(possibleNames ?? new string[0]);

            if (LookupNativeDoubleParameter(element, candidates.ToArray()) != null)
                result.Add(label);
        }

        /// <summary>
        /// Runs an action that may rebuild the dropdowns while keeping what the user had chosen.
        /// The flags make the rebuild keep previous picks and skip the saved-choice restore.
        /// Afterwards every combo and value box gets its text back by position.
        /// </summary>
        private void PreserveCompileDropdownState(Action action)
        {
            List<string> textParamNames = textParamCombos.Select(x => x.Text).ToList();
            List<string> textValues = textValueBoxes.Select(x => x.Text).ToList();
            List<string> numericParamNames = numericParamCombos.Select(x => x.Text).ToList();
            string sequenceParamName = cmbSequenceParam != null ? cmbSequenceParam.Text : "";

            suppressCompileChoiceRestore = true;
            preserveParameterSelections = true;
            action();
            preserveParameterSelections = false;
            suppressCompileChoiceRestore = false;

            // The restore is positional and stops at the shorter of the snapshot and the current
            // controls, so any extra controls keep whatever the action left in them.
            for (int i = 0; i < textParamNames.Count && i < textParamCombos.Count; i++)
                textParamCombos[i].Text = textParamNames[i];
            for (int i = 0; i < textValues.Count && i < textValueBoxes.Count; i++)
                textValueBoxes[i].Text = textValues[i];
            for (int i = 0; i < numericParamNames.Count && i < numericParamCombos.Count; i++)
                numericParamCombos[i].Text = numericParamNames[i];
            if (cmbSequenceParam != null)
                cmbSequenceParam.Text = sequenceParamName;
        }

        /// <summary>
        /// Reloads the choices saved under the first selected family name only; later selections
        /// are ignored. Text values are cleared first. Combos with no saved entry keep their
        /// current text.
        /// </summary>
        private void RestoreSavedCompileChoicesForSelection()
        {
            ClearCompileInputValues();

            string selectedName = GetSelectedCompileFamilyNames().FirstOrDefault();
            if (string.IsNullOrWhiteSpace(selectedName)) return;
            // The row handlers fired by the restore's own Text changes must not save the
            // half-restored rows over the saved choices that are still to be read.
            restoringCompileChoices = true;

            if (savedTextParamsByFamily.ContainsKey(selectedName))
            {
                List<string> paramNames = savedTextParamsByFamily[selectedName];
                Dictionary<string, string> savedValues =
                    savedTextValuesByFamily.ContainsKey(selectedName)
                        ? savedTextValuesByFamily[selectedName]
                        : new Dictionary<string, string>();
                // A saved value is restored only if one was stored under that row's parameter
                // name. Otherwise the value box stays blank from the clear above.
                for (int i = 0; i < paramNames.Count && i < textParamCombos.Count; i++)
                {
                    textParamCombos[i].Text = paramNames[i];
                    if (savedValues.ContainsKey(paramNames[i]))
                        textValueBoxes[i].Text = savedValues[paramNames[i]];
                }
            }

            if (savedNumericParamsByFamily.ContainsKey(selectedName))
            {
                List<string> paramNames = savedNumericParamsByFamily[selectedName];
                for (int i = 0; i < paramNames.Count && i < numericParamCombos.Count; i++)
                    numericParamCombos[i].Text = paramNames[i];
            }

            // The blocked set is worked out again from the text combos just restored, so the saved
            // sequence parameter is dropped if it is now used as a text row.
            blockedSequenceParamNames = new HashSet<string>(
                textParamCombos.Select(x => x.Text).Where(x => !string.IsNullOrWhiteSpace(x)));
            if (savedSequenceParamByFamily.ContainsKey(selectedName))
            {
                string sequenceParamName = savedSequenceParamByFamily[selectedName];
                cmbSequenceParam.Text = blockedSequenceParamNames.Contains(sequenceParamName) ? "" : sequenceParamName;
            }
            if (savedSequencePrefixByFamily.ContainsKey(selectedName))
                txtSequencePrefix.Text = savedSequencePrefixByFamily[selectedName];
            // Clamps the saved digit count into the control's range before assigning it. For
            // instance, with a Minimum of 1 a saved 0 becomes 1. This matters because setting
            // NumericUpDown.Value outside Minimum and Maximum throws.
            if (savedSequenceDigitsByFamily.ContainsKey(selectedName))
                numSequenceDigits.Value = Math.Max(numSequenceDigits.Minimum,
                    Math.Min(numSequenceDigits.Maximum,
                        (decimal)savedSequenceDigitsByFamily[selectedName]));
            restoringCompileChoices = false;

            // Called only after restoringCompileChoices is back to false, once every restored
            // control holds its final text.
            SyncCompileRowsFromModel();
        }
    }
}
