/*
 * Reads a CSV of category and parameter requirements, matches each row to a model category of the
 * Revit document and to a definition in the shared parameter file, and records the result in
 * `previewData` and optionally in the grid. `ReloadSavedAssignedParameterCsv` repeats that match
 * and then binds every row that has a definition, all inside one transaction. Binding runs through
 * `BindSharedParameterToRequirement`, which expands the CSV category name into built-in categories
 * by keyword. `BindSharedParameterToCategory` then merges each category into the parameter's
 * instance binding, reusing a definition already bound in the document when one matches by GUID or
 * name. The remaining helpers read dimension values from family instances and format an element's
 * bounding-box centre in meters.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using WF = System.Windows.Forms;
using Binding = Autodesk.Revit.DB.Binding;
using Color = System.Drawing.Color;

namespace VALVINO
{
    public partial class MainForm : WF.Form
    {
        /// <summary>
        /// Rebuilds `previewData` from the CSV; with `updateGrid` false the grid keeps its old rows
        /// while `previewData` is still cleared and refilled, so the two can differ afterwards.
        /// </summary>
        private void LoadAssignmentPreviewData(bool updateGrid)
        {
            // If either path is missing, it returns before anything is cleared, so both the grid
            // and `previewData` keep their previous contents.
            if (string.IsNullOrWhiteSpace(sharedParamPath) ||
                string.IsNullOrWhiteSpace(assignedParameterCsvPath) ||
                !File.Exists(sharedParamPath) ||
                !File.Exists(assignedParameterCsvPath))
                return;

            // `OpenSharedParameterFile` opens whatever file this application-wide property names,
            // so it must be set first; it also stays changed for the rest of the session.
            _doc.Application.SharedParametersFilename = sharedParamPath;
            if (updateGrid)
                grid.Rows.Clear();
            previewData.Clear();

            // Leggi CSV
            string[] csvLines = File.ReadAllLines(assignedParameterCsvPath);
            DefinitionFile spFile = _doc.Application.OpenSharedParameterFile();
            // By this point `previewData` (and the grid, when requested) is already cleared, so a
            // file that cannot be opened leaves them empty rather than stale.
            if (spFile == null) return;

            // This query is deferred, so the model-category filter runs again each time a row
            // enumerates it.
            IEnumerable<Category> modelCategories = _doc.Settings.Categories
                .Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model && !c.IsTagCategory);

            // The first line is treated as the header; an empty file yields an empty header, no
            // data rows, and an empty `previewData`.
            string[] headerParts = csvLines.Length > 0 ? SplitFlexibleCsvLine(csvLines[0]) : new string[0];
            int paramColIndex;
            int dataTypeColIndex;
            DetectModelDataCsvColumns(headerParts, out paramColIndex, out dataTypeColIndex);

            foreach (string line in csvLines.Skip(1))
            {
                string[] parts = SplitFlexibleCsvLine(line);
                string csvCategoryName;
                string parameterName;
                // Rows the reader rejects add neither a grid row nor a `previewData` entry.
                if (!TryReadRequirementFromCsvParts(parts, paramColIndex, dataTypeColIndex, out csvCategoryName, out parameterName))
                    continue;

                Category cat = ResolveModelCategoryFromCsv(csvCategoryName, modelCategories);

                // This scans every group of the shared parameter file for each row; the first
                // normalized-name match wins, so a name repeated across groups resolves to
                // whichever group is enumerated first.
                Definition def = spFile.Groups
                    .SelectMany(g => g.Definitions.Cast<Definition>())
                    .FirstOrDefault(d => Normalize(d.Name) == Normalize(parameterName));

                // A row is "OK" only when both lookups succeed. A row with a definition but no
                // resolved category is "ERRORE" but can still be bound later, because keyword
                // expansion may find categories on its own.
                string stato = cat != null && def != null ? "OK" : "ERRORE";

                if (updateGrid)
                {
                    // The third column joins the resolved names; a missing side prints as empty,
                    // for example " / Name" when only the definition was found.
                    int rowIndex = grid.Rows.Add(
                        csvCategoryName,
                        parameterName,
                        $"{cat?.Name} / {def?.Name}",
                        stato);

                    grid.Rows[rowIndex].DefaultCellStyle.BackColor =
                        stato == "OK" ? Color.LightGreen : Color.LightCoral;
                }

                // Salva dati per applicazione successiva
                previewData.Add(new RowData
                {
                    Categoria = cat,
                    Definizione = def,
                    CategoriaCsv = csvCategoryName,
                    NomeParametro = parameterName,
                    Stato = stato
                });
            }
        }

        /// <summary>
        /// Does the same match as `LoadAssignmentPreviewData(true)` and then binds the rows
        /// immediately, without asking for confirmation.
        /// </summary>
        private void ReloadSavedAssignedParameterCsv()
        {
            if (string.IsNullOrWhiteSpace(sharedParamPath) ||
                string.IsNullOrWhiteSpace(assignedParameterCsvPath) ||
                !File.Exists(sharedParamPath) ||
                !File.Exists(assignedParameterCsvPath))
                return;

            _doc.Application.SharedParametersFilename = sharedParamPath;
            grid.Rows.Clear();
            previewData.Clear();

            string[] csvLines = File.ReadAllLines(assignedParameterCsvPath);
            DefinitionFile spFile = _doc.Application.OpenSharedParameterFile();
            if (spFile == null) return;

            IEnumerable<Category> modelCategories = _doc.Settings.Categories
                .Cast<Category>()
                .Where(c => c.CategoryType == CategoryType.Model && !c.IsTagCategory);

            string[] headerParts = csvLines.Length > 0 ? SplitFlexibleCsvLine(csvLines[0]) : new string[0];
            int paramColIndex;
            int dataTypeColIndex;
            DetectModelDataCsvColumns(headerParts, out paramColIndex, out dataTypeColIndex);

            foreach (string line in csvLines.Skip(1))
            {
                string[] parts = SplitFlexibleCsvLine(line);
                string csvCategoryName;
                string parameterName;
                if (!TryReadRequirementFromCsvParts(parts, paramColIndex, dataTypeColIndex, out csvCategoryName, out parameterName))
                    continue;

                Category cat = ResolveModelCategoryFromCsv(csvCategoryName, modelCategories);

                Definition def = spFile.Groups
                    .SelectMany(g => g.Definitions.Cast<Definition>())
                    .FirstOrDefault(d => Normalize(d.Name) == Normalize(parameterName));

                string stato = cat != null && def != null ? "OK" : "ERRORE";
                int rowIndex = grid.Rows.Add(
                    csvCategoryName,
                    parameterName,
                    $"{cat?.Name} / {def?.Name}",
                    stato);

                grid.Rows[rowIndex].DefaultCellStyle.BackColor =
                    stato == "OK" ? Color.LightGreen : Color.LightCoral;

                previewData.Add(new RowData
                {
                    Categoria = cat,
                    Definizione = def,
                    CategoriaCsv = csvCategoryName,
                    NomeParametro = parameterName,
                    Stato = stato
                });
            }

            // Auto-assegna automaticamente senza chiedere
            using (Transaction t = new Transaction(_doc, "Assign saved CSV"))
            {
                t.Start();
                // Only `Definizione` is checked here, not `Stato`, so "ERRORE" rows whose category
                // alone failed to resolve are bound too, using whatever categories the keyword
                // expansion finds.
                foreach (RowData row in previewData)
                {
                    if (row.Definizione != null)
                        BindSharedParameterToRequirement(row);
                }
                t.Commit();
            }
            // The cache of bound shared parameter names is discarded because the bindings just
            // changed.
            cachedBoundSharedParameterNames = null;

            btnApply.Enabled = true;
        }

        /// <summary>
        /// Adds one category to a definition's binding while keeping the categories it already has.
        /// Binding-map changes must run inside an open transaction, as the caller provides.
        /// </summary>
        private void BindSharedParameterToCategory(Definition definition, Category category)
        {
            if (definition == null || category == null)
                return;

            BindingMap bindingMap = _doc.ParameterBindings;
            // Using the definition already in the binding map means a parameter present in the
            // document has its binding extended rather than getting a second entry.
            Definition targetDefinition = FindExistingBoundDefinition(definition) ?? definition;
            Binding currentBinding = bindingMap[targetDefinition];

            // A binding cannot be edited in place, so a fresh set is built from the current
            // categories and the new binding replaces the old one whole.
            CategorySet targetCategories = _doc.Application.Create.NewCategorySet();
            CategorySet currentCategories = GetBindingCategories(currentBinding);

            if (currentCategories != null)
            {
                foreach (Category c in currentCategories)
                    if (c != null)
                        targetCategories.Insert(c);
            }

            bool alreadyPresent = false;
            foreach (Category c in targetCategories)
            {
                // Categories are compared by id value rather than by reference, because the same
                // category can arrive as different objects.
                if (c != null && GetElementIdValue(c.Id) == GetElementIdValue(category.Id))
                {
                    alreadyPresent = true;
                    break;
                }
            }

            if (!alreadyPresent)
                targetCategories.Insert(category);

            // The result is always an instance binding; an existing type binding is replaced by an
            // instance binding over the same categories plus the new one.
            Binding newBinding = _doc.Application.Create.NewInstanceBinding(targetCategories);
            bool bindingChanged;
            if (currentBinding == null)
                bindingChanged = bindingMap.Insert(targetDefinition, newBinding, GroupTypeId.Data);
            else
                bindingChanged = bindingMap.ReInsert(targetDefinition, newBinding, GroupTypeId.Data);

            // If `Insert` reports no change for a definition that had no binding, `ReInsert` is
            // tried as a second attempt with the same binding.
            if (!bindingChanged && currentBinding == null)
                bindingMap.ReInsert(targetDefinition, newBinding, GroupTypeId.Data);
        }

        /// <summary>
        /// Binds the row's definition to every category resolved for it; rows without a definition
        /// do nothing.
        /// </summary>
        private void BindSharedParameterToRequirement(RowData row)
        {
            if (row == null || row.Definizione == null)
                return;

            foreach (Category category in ResolveModelCategoriesForRequirement(row.CategoriaCsv, row.Categoria))
                BindSharedParameterToCategory(row.Definizione, category);
        }

        /// <summary>
        /// Several keyword groups can fire for one name, and the id set removes duplicates. For
        /// example, a normalized name containing "arredifissi" also contains "arredi", so it gets
        /// Furniture and Casework, and the second Casework add is dropped.
        /// </summary>
        private List<Category> ResolveModelCategoriesForRequirement(string categoryName, Category fallbackCategory)
        {
            List<Category> result = new List<Category>();
            HashSet<long> ids = new HashSet<long>();

            // If `GetCategory` returns null, reading `category.Id` throws before the null check;
            // the empty catch absorbs that, so the category is simply skipped.
            Action<BuiltInCategory> add = delegate(BuiltInCategory builtIn)
            {
                try
                {
                    Category category = Category.GetCategory(_doc, builtIn);
                    long categoryId = GetElementIdValue(category.Id);
                    if (category != null && !ids.Contains(categoryId))
                    {
                        result.Add(category);
                        ids.Add(categoryId);
                    }
                }
                catch
                {
                }
            };

            // The fallback uses -1 as its id only when it is null, and a null category is never
            // added.
            Action<Category> addCategory = delegate(Category category)
            {
                long categoryId = category != null ? GetElementIdValue(category.Id) : -1;
                if (category != null && !ids.Contains(categoryId))
                {
                    result.Add(category);
                    ids.Add(categoryId);
                }
            };

            string normalizedName = Normalize(categoryName);
            // Matching is by substring, so a name containing "column" also covers "columns", and
            // one containing "scale" selects Stairs wherever it appears.
            if (normalizedName.Contains("muri") ||
                normalizedName.Contains("wall") ||
                normalizedName.Contains("facciatacontinua") ||
                normalizedName.Contains("facciatecontinue") ||
                normalizedName.Contains("curtainwall"))
            {
                add(BuiltInCategory.OST_Walls);
            }
            if (normalizedName.Contains("paviment") ||
                normalizedName.Contains("solaio") ||
                normalizedName == "floors")
            {
                add(BuiltInCategory.OST_Floors);
            }
            if (normalizedName.Contains("porte") ||
                normalizedName.Contains("door"))
            {
                add(BuiltInCategory.OST_Doors);
            }
            if (normalizedName.Contains("finestre") ||
                normalizedName.Contains("finestra") ||
                normalizedName.Contains("window"))
            {
                add(BuiltInCategory.OST_Windows);
            }
            if (normalizedName.Contains("arredi") ||
                normalizedName.Contains("arredo") ||
                normalizedName.Contains("furniture"))
            {
                add(BuiltInCategory.OST_Furniture);
                add(BuiltInCategory.OST_Casework);
            }
            if (normalizedName.Contains("arredifissi") || normalizedName.Contains("casework"))
            {
                add(BuiltInCategory.OST_Casework);
            }
            if (normalizedName.Contains("modellogenerico") ||
                normalizedName.Contains("modelligenerici") ||
                normalizedName.Contains("genericmodel"))
            {
                add(BuiltInCategory.OST_GenericModel);
            }
            if (normalizedName.Contains("telaiostrutturale") ||
                normalizedName.Contains("structuralframing") ||
                normalizedName.Contains("travi") ||
                normalizedName.Contains("beam"))
            {
                add(BuiltInCategory.OST_StructuralFraming);
            }
            if (normalizedName.Contains("pilastri") ||
                normalizedName.Contains("colonne") ||
                normalizedName.Contains("columns") ||
                normalizedName.Contains("column"))
            {
                add(BuiltInCategory.OST_Columns);
                add(BuiltInCategory.OST_StructuralColumns);
            }
            if (normalizedName.Contains("fondazioni") ||
                normalizedName.Contains("foundation") ||
                normalizedName.Contains("footing") ||
                normalizedName.Contains("pile"))
            {
                add(BuiltInCategory.OST_StructuralFoundation);
            }
            if (normalizedName.Contains("tetti") || normalizedName.Contains("roof"))
            {
                add(BuiltInCategory.OST_Roofs);
            }
            if (normalizedName.Contains("controsoffitti") || normalizedName.Contains("ceilings"))
            {
                add(BuiltInCategory.OST_Ceilings);
            }
            if (normalizedName.Contains("bordisolaio") || normalizedName.Contains("slabedge"))
            {
                add(BuiltInCategory.OST_EdgeSlab);
            }
            if (normalizedName.Contains("ringhiere") || normalizedName.Contains("railing") || normalizedName.Contains("parapetti"))
            {
                add(BuiltInCategory.OST_Railings);
            }
            if (normalizedName.Contains("scale") || normalizedName.Contains("stairs"))
            {
                add(BuiltInCategory.OST_Stairs);
            }
            if (normalizedName.Contains("rampe") || normalizedName.Contains("ramp"))
            {
                add(BuiltInCategory.OST_Ramps);
            }
            if (normalizedName.Contains("topografia") ||
                normalizedName.Contains("toposolid") ||
                normalizedName.Contains("solidotopografico"))
            {
                add(BuiltInCategory.OST_Toposolid);
            }

            // The CSV-resolved category is added last, after the keyword categories, and only if
            // not already present. With no keyword match the list holds just this category, or
            // nothing.
            addCategory(fallbackCategory);
            return result;
        }

        /// <summary>
        /// Returns the categories of an instance or type binding; null for a null binding or any
        /// other binding kind, which the caller treats as no existing categories.
        /// </summary>
        private CategorySet GetBindingCategories(Binding binding)
        {
            if (binding == null)
                return null;

            InstanceBinding instanceBinding = binding as InstanceBinding;
            if (instanceBinding != null)
                return instanceBinding.Categories;

            TypeBinding typeBinding = binding as TypeBinding;
            if (typeBinding != null)
                return typeBinding.Categories;

            return null;
        }

        /// <summary>
        /// Searches the document's binding map for a definition matching this one. A GUID match
        /// (external definitions only) returns at once; otherwise the first normalized-name match
        /// is returned, or null.
        /// </summary>
        private Definition FindExistingBoundDefinition(Definition definition)
        {
            if (definition == null)
                return null;

            string normalizedName = Normalize(definition.Name);
            Guid? externalGuid = null;
            ExternalDefinition externalDefinition = definition as ExternalDefinition;
            if (externalDefinition != null)
                externalGuid = externalDefinition.GUID;

            // A name match is kept aside, so a GUID match later in the map still wins.
            Definition byName = null;
            // The iterator starts before the first entry, so `MoveNext` must be called before
            // reading `Key`.
            DefinitionBindingMapIterator iterator = _doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                Definition boundDefinition = iterator.Key;
                if (boundDefinition == null)
                    continue;

                ExternalDefinition boundExternal = boundDefinition as ExternalDefinition;
                if (externalGuid.HasValue && boundExternal != null && boundExternal.GUID == externalGuid.Value)
                    return boundDefinition;

                if (byName == null && Normalize(boundDefinition.Name) == normalizedName)
                    byName = boundDefinition;
            }

            return byName;
        }

        /// <summary>
        /// Looks up a dimension on the family type first, then on the instance. Values come from
        /// `AsDouble`, so they are in Revit internal units (feet for lengths).
        /// </summary>
        private double? GetSmartValue(FamilyInstance el, string targetName)
        {
            string lowerTargetName = targetName.ToLower();
            FamilySymbol sym = el.Symbol;

            // MAPPATURA UNIVERSALE PER FAMIGLIE CUSTOM
            Dictionary<string, string[]> mappa = new Dictionary<string, string[]>
            {
                { "altezza", new[] { "Altezza", "Height", "Door Panel Height" } },
                { "larghezza", new[] { "Larghezza", "Width", "Door Panel Width" } },
                { "lunghezza", new[] { "Lunghezza", "Length" } },
                { "spessore", new[] { "Spessore", "Thickness", "Depth" } }
            };

            // For example, "Larghezza porta" contains "larghezza", so the type parameters
            // "Larghezza", "Width" and "Door Panel Width" are tried in that order, and the first
            // one with a value is returned.
            foreach (var key in mappa.Keys)
            {
                if (lowerTargetName.Contains(key))
                {
                    foreach (string candidateName in mappa[key])
                    {
                        Parameter typeParameter = sym.LookupParameter(candidateName);
                        if (typeParameter != null && typeParameter.HasValue) return typeParameter.AsDouble();
                    }
                }
            }

            // Fallback standard
            Parameter p = null;
            // Only one branch runs, so a name containing both "altezza" and "area" reads the
            // height. The `??` only falls back when a parameter is absent, not when it exists
            // without a value.
            if (lowerTargetName.Contains("altezza"))
                p = el.get_Parameter(BuiltInParameter.DOOR_HEIGHT) ?? el.get_Parameter(BuiltInParameter.WINDOW_HEIGHT);
            else if (lowerTargetName.Contains("larghezza"))
                p = el.get_Parameter(BuiltInParameter.DOOR_WIDTH) ?? el.get_Parameter(BuiltInParameter.WINDOW_WIDTH);
            else if (lowerTargetName.Contains("volume"))
                p = el.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            else if (lowerTargetName.Contains("area"))
                p = el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);

            // Returns null when nothing matched or the parameter has no value.
            return p != null && p.HasValue ? p.AsDouble() : (double?)null;
        }

        /// <summary>
        /// Case-insensitive substring test for "coordinata" or "coordinate"; a null or blank name
        /// is never a coordinate.
        /// </summary>
        private bool IsCoordinateParameterName(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                return false;

            string normalized = parameterName.ToLower();
            return normalized.Contains("coordinata") || normalized.Contains("coordinate");
        }

        private string GetBoundingBoxCoordinateString(Element element)
        {
            // A null view asks for the model bounding box; elements with no geometry return null,
            // which yields an empty string.
            BoundingBoxXYZ bb = element.get_BoundingBox(null);
            if (bb == null)
                return "";

            XYZ center = new XYZ(
                (bb.Min.X + bb.Max.X) * 0.5,
                (bb.Min.Y + bb.Max.Y) * 0.5,
                (bb.Min.Z + bb.Max.Z) * 0.5);

            // Feet to meters
            const double footToMeter = 0.3048;
            // For example, Min.X 0 and Max.X 10 ft give a centre of 5 ft, which is 1.524 m,
            // printed as "X=1.524". Interpolation uses the current culture, so the decimal
            // separator follows the user's locale.
            return $"X={(center.X * footToMeter):0.###}; Y={(center.Y * footToMeter):0.###}; Z={(center.Z * footToMeter):0.###}";
        }
    }
}
