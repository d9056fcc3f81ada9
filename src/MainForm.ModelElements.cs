/*
 * Resolves a list-item label to elements of the open document `_doc`, and reads a numeric value
 * from such an element. `GetCompileElements` falls back to type elements when nothing placed
 * matches, so a label still resolves to something. `GetReviewElements` returns only non-type
 * elements. Both test labels in a fixed order: a family/type pair accepted by
 * `TryParseLoadableTypeListItem`, exact host labels, then labels with a host prefix and a type
 * name, then family name and category name. `GetSmartValueForCompileElement` sends family
 * instances to `GetSmartValue` and picks a parameter for other elements by keywords in the target
 * name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Xml.XPath;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ClosedXML.Excel;

namespace VALVINO
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns the elements a compile label refers to, taking the first rule below that
        /// applies. For a family/type pair or a prefixed host label, an empty instance set is
        /// replaced by the matching type element. That way a type with no placed elements can still
        /// be read.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.Element> GetCompileElements(string familyName)
        {
            string rawFamily; string rawType;
            // When the label parses as a family/type pair, both names must match exactly. Any
            // other label falls through to the host and family rules below.
            if (TryParseLoadableTypeListItem(familyName, out rawFamily, out rawType))
            {
                // Keeps only model, non-tag categories, and guards the null category, symbol and
                // family chain before comparing names.
                var rawFamilyInstances = new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(x => x.Category != null && x.Category.CategoryType == CategoryType.Model && !x.Category.IsTagCategory
                             && x.Symbol != null && x.Symbol.Family != null && x.Symbol.Family.Name == rawFamily && x.Symbol.Name == rawType)
                    .Cast<Element>().ToList();
                if (rawFamilyInstances.Count > 0) return rawFamilyInstances;
                // No instance of the pair exists, so the `FamilySymbol` with the same family and
                // type name is returned instead. This list may also be empty.
                return new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                    .Where(x => x.Family != null && x.Family.Name == rawFamily && x.Name == rawType && x.Category != null && x.Category.CategoryType == CategoryType.Model)
                    .Cast<Element>().ToList();
            }
            // This label and "Facciate continue" both collect `Wall` and split it on
            // `IsCurtainWall`, so each wall lands in exactly one of the two lists.
            if (familyName == "Muri") return new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => !IsCurtainWall(x)).Cast<Element>().ToList();
            if (familyName == "Pavimenti") return new FilteredElementCollector(_doc).OfClass(typeof(Floor)).Cast<Element>().ToList();
            if (familyName == "Tetti") return new FilteredElementCollector(_doc).OfClass(typeof(RoofBase)).Cast<Element>().ToList();
            if (familyName == "Controsoffitti") return new FilteredElementCollector(_doc).OfClass(typeof(Ceiling)).Cast<Element>().ToList();
            if (familyName == "Facciate continue") return new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => IsCurtainWall(x)).Cast<Element>().ToList();
            // Host categories without a dedicated class filter go through the category helper,
            // which yields an empty list instead of throwing.
            if (familyName == "Bordi solaio") return GetModelElementsByBuiltInCategory(BuiltInCategory.OST_EdgeSlab);
            if (familyName == "Ringhiere") return GetModelElementsByBuiltInCategory((BuiltInCategory)(-2000175));
            if (familyName == "Solido topografico") return GetModelElementsByBuiltInCategory(BuiltInCategory.OST_Toposolid);
            // Prefixed labels carry a type name after the prefix. For example, "Muri - Base 200"
            // gives `tn` = "Base 200", and only walls whose `WallType.Name` equals it exactly are
            // kept. Because these prefix checks run before the family-name rule, a label starting
            // with one of them never reaches that rule.
            if (familyName.StartsWith("Muri - "))
            {
                var tn = familyName.Substring("Muri - ".Length);
                // The `as` cast yields null when the element's type is not a `WallType`, and such
                // walls are skipped.
                var els = new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => { var wt = _doc.GetElement(x.GetTypeId()) as WallType; return wt != null && wt.Name == tn; }).Cast<Element>().ToList();
                // With no placed walls of that type, the first `WallType` with that name is added,
                // so the list holds at most one type element.
                if (els.Count == 0) { var wt = new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>().FirstOrDefault(x => x.Name == tn); if (wt != null) els.Add(wt); }
                return els;
            }
            if (familyName.StartsWith("Pavimenti - "))
            {
                var tn = familyName.Substring("Pavimenti - ".Length);
                var els = new FilteredElementCollector(_doc).OfClass(typeof(Floor)).Cast<Floor>().Where(x => { var ft = _doc.GetElement(x.GetTypeId()) as FloorType; return ft != null && ft.Name == tn; }).Cast<Element>().ToList();
                if (els.Count == 0) { var ft = new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>().FirstOrDefault(x => x.Name == tn); if (ft != null) els.Add(ft); }
                return els;
            }
            if (familyName.StartsWith("Tetti - "))
            {
                var tn = familyName.Substring("Tetti - ".Length);
                var els = new FilteredElementCollector(_doc).OfClass(typeof(RoofBase)).Cast<RoofBase>().Where(x => { var rt = _doc.GetElement(x.GetTypeId()) as RoofType; return rt != null && rt.Name == tn; }).Cast<Element>().ToList();
                if (els.Count == 0) { var rt = new FilteredElementCollector(_doc).OfClass(typeof(RoofType)).Cast<RoofType>().FirstOrDefault(x => x.Name == tn); if (rt != null) els.Add(rt); }
                return els;
            }
            if (familyName.StartsWith("Controsoffitti - "))
            {
                var tn = familyName.Substring("Controsoffitti - ".Length);
                var els = new FilteredElementCollector(_doc).OfClass(typeof(Ceiling)).Cast<Ceiling>().Where(x => { var ct = _doc.GetElement(x.GetTypeId()) as CeilingType; return ct != null && ct.Name == tn; }).Cast<Element>().ToList();
                if (els.Count == 0) { var ct = new FilteredElementCollector(_doc).OfClass(typeof(CeilingType)).Cast<CeilingType>().FirstOrDefault(x => x.Name == tn); if (ct != null) els.Add(ct); }
                return els;
            }

            // Generic family-name rule: matches every type of the family, comparing the family
            // name only.
            var familyInstances = new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(x => x.Category != null
                         && x.Category.CategoryType == CategoryType.Model
                         && !x.Category.IsTagCategory
                         && x.Symbol != null
                         && x.Symbol.Family != null
                         && x.Symbol.Family.Name == familyName)
                .Cast<Element>().ToList();
            if (familyInstances.Count > 0) return familyInstances;

            // With no instance of a family by that name, the label is tried as a category name.
            // That lookup excludes `FamilyInstance`, which the query above already covered.
            var extraModelCat = GetModelElementsByCategoryName(familyName);
            if (extraModelCat.Count > 0) return extraModelCat;

            // Last fallback: every `FamilySymbol` of the named family in a model category, or an
            // empty list.
            return new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(x => x.Family != null && x.Family.Name == familyName && x.Category != null && x.Category.CategoryType == CategoryType.Model)
                .Cast<Element>().ToList();
        }
        /// <summary>
        /// Collects non-type elements of one built-in category, keeping model, non-tag categories.
        /// Any exception from the collector or filter produces an empty list, so callers only test
        /// `Count`.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.Element> GetModelElementsByBuiltInCategory(Autodesk.Revit.DB.BuiltInCategory category)
        {
            try
            {
                return new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .OfCategory(category)
                    .WhereElementIsNotElementType()
                    .Where(x => x.Category != null && x.Category.CategoryType == Autodesk.Revit.DB.CategoryType.Model && !x.Category.IsTagCategory)
                    .ToList();
            }
            catch
            {
                return new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
            }
        }
        /// <summary>
        /// Scans all non-type elements in the document for a category whose name, after
        /// `Normalize`, equals the normalized argument. A null or blank name returns an empty list
        /// without scanning.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.Element> GetModelElementsByCategoryName(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
                return new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();

            // The key is normalized once here, while each element's category name is normalized
            // inside the filter, so both sides go through the same transformation.
            var key = Normalize(categoryName);
            try
            {
                return new Autodesk.Revit.DB.FilteredElementCollector(_doc)
                    .WhereElementIsNotElementType()
                    .Where(x => x != null
                             && !(x is Autodesk.Revit.DB.FamilyInstance)
                             && x.Category != null
                             && x.Category.CategoryType == Autodesk.Revit.DB.CategoryType.Model
                             && !x.Category.IsTagCategory
                             && Normalize(x.Category.Name) == key)
                    .ToList();
            }
            catch
            {
                return new System.Collections.Generic.List<Autodesk.Revit.DB.Element>();
            }
        }

        /// <summary>
        /// Mirrors `GetCompileElements` but never returns type elements, so an unplaced type gives
        /// an empty list. The category-name lookup also comes before the family-name lookup here.
        /// If a label matches both a category and a family, review returns the category's
        /// non-instance elements, while compile returns the family's instances.
        /// </summary>
        private System.Collections.Generic.List<Autodesk.Revit.DB.Element> GetReviewElements(string familyName)
        {
            string rawFamily; string rawType;
            // A parsed family/type pair returns only matching instances, possibly none, and has no
            // symbol fallback.
            if (TryParseLoadableTypeListItem(familyName, out rawFamily, out rawType))
            {
                return new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                    .Where(x => x.Category != null && x.Category.CategoryType == CategoryType.Model && !x.Category.IsTagCategory
                             && x.Symbol != null && x.Symbol.Family != null && x.Symbol.Family.Name == rawFamily && x.Symbol.Name == rawType)
                    .Cast<Element>().ToList();
            }
            if (familyName == "Muri") return new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => !IsCurtainWall(x)).Cast<Element>().ToList();
            if (familyName == "Pavimenti") return new FilteredElementCollector(_doc).OfClass(typeof(Floor)).Cast<Element>().ToList();
            if (familyName == "Tetti") return new FilteredElementCollector(_doc).OfClass(typeof(RoofBase)).Cast<Element>().ToList();
            if (familyName == "Controsoffitti") return new FilteredElementCollector(_doc).OfClass(typeof(Ceiling)).Cast<Element>().ToList();
            if (familyName == "Facciate continue") return new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => IsCurtainWall(x)).Cast<Element>().ToList();
            if (familyName == "Bordi solaio") return GetModelElementsByBuiltInCategory(BuiltInCategory.OST_EdgeSlab);
            if (familyName == "Ringhiere") return GetModelElementsByBuiltInCategory((BuiltInCategory)(-2000175));
            if (familyName == "Solido topografico") return GetModelElementsByBuiltInCategory(BuiltInCategory.OST_Toposolid);
            // These prefix branches match compile's type-name filters but stop at the instance
            // list, without adding the type element.
            if (familyName.StartsWith("Muri - ")) { var tn = familyName.Substring("Muri - ".Length); return new FilteredElementCollector(_doc).OfClass(typeof(Wall)).Cast<Wall>().Where(x => { var wt = _doc.GetElement(x.GetTypeId()) as WallType; return wt != null && wt.Name == tn; }).Cast<Element>().ToList(); }
            if (familyName.StartsWith("Pavimenti - ")) { var tn = familyName.Substring("Pavimenti - ".Length); return new FilteredElementCollector(_doc).OfClass(typeof(Floor)).Cast<Floor>().Where(x => { var ft = _doc.GetElement(x.GetTypeId()) as FloorType; return ft != null && ft.Name == tn; }).Cast<Element>().ToList(); }
            if (familyName.StartsWith("Tetti - ")) { var tn = familyName.Substring("Tetti - ".Length); return new FilteredElementCollector(_doc).OfClass(typeof(RoofBase)).Cast<RoofBase>().Where(x => { var rt = _doc.GetElement(x.GetTypeId()) as RoofType; return rt != null && rt.Name == tn; }).Cast<Element>().ToList(); }
            if (familyName.StartsWith("Controsoffitti - ")) { var tn = familyName.Substring("Controsoffitti - ".Length); return new FilteredElementCollector(_doc).OfClass(typeof(Ceiling)).Cast<Ceiling>().Where(x => { var ct = _doc.GetElement(x.GetTypeId()) as CeilingType; return ct != null && ct.Name == tn; }).Cast<Element>().ToList(); }

            // A non-empty category match returns at once, before the family-instance query below
            // runs.
            var extraModelCat = GetModelElementsByCategoryName(familyName);
            if (extraModelCat.Count > 0) return extraModelCat;

            return new FilteredElementCollector(_doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(x => x.Category != null
                         && x.Category.CategoryType == CategoryType.Model
                         && !x.Category.IsTagCategory
                         && x.Symbol != null
                         && x.Symbol.Family != null
                         && x.Symbol.Family.Name == familyName)
                .Cast<Element>().ToList();
        }

        /// <summary>
        /// Returns the numeric value for `targetName`, or null when no parameter is chosen or it
        /// has no value.
        /// </summary>
        private double? GetSmartValueForCompileElement(Element el, string targetName)
        {
            FamilyInstance fi = el as FamilyInstance;
            // Family instances use their own lookup in `GetSmartValue`, and the keyword rules
            // below apply only to other elements.
            if (fi != null) return GetSmartValue(fi, targetName);

            // Lower-cased once so each `Contains` test ignores case, with Italian and English
            // keywords checked side by side.
            string lowerTargetName = targetName.ToLower();
            Parameter p = null;

            Wall w = el as Wall;
            // Curtain walls only answer area and length. Volume returns null at once, and any
            // other keyword leaves `p` null.
            if (w != null && IsCurtainWall(w))
            {
                if (lowerTargetName.Contains("volume")) return null;
                // Each lookup tries the named parameters first, passed in the order shown. If none
                // is found, `??` falls back to the built-in parameter.
                if (lowerTargetName.Contains("area")) p = LookupNativeDoubleParameter(el, "Area") ?? el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                else if (lowerTargetName.Contains("lunghezza") || lowerTargetName.Contains("length")) p = LookupNativeDoubleParameter(el, "Lunghezza", "Length") ?? el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            }
            else if (lowerTargetName.Contains("perimetro") || lowerTargetName.Contains("perimeter")) p = LookupNativeDoubleParameter(el, "Perimetro", "Perimeter");
            else if (lowerTargetName.Contains("spessore") || lowerTargetName.Contains("thickness")) p = LookupNativeDoubleParameter(el, "Spessore", "Thickness", "Default Thickness", "Width");
            else if (lowerTargetName.Contains("lunghezza") || lowerTargetName.Contains("length")) p = LookupNativeDoubleParameter(el, "Lunghezza di taglio", "Cut Length", "Lunghezza", "Length") ?? el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
            else if (lowerTargetName.Contains("volume")) p = LookupNativeDoubleParameter(el, "Volume") ?? el.get_Parameter(BuiltInParameter.HOST_VOLUME_COMPUTED);
            else if (lowerTargetName.Contains("area")) p = LookupNativeDoubleParameter(el, "Area") ?? el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            else if (lowerTargetName.Contains("altezza")) p = LookupNativeDoubleParameter(el, "Altezza", "Height") ?? el.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            else if (lowerTargetName.Contains("larghezza") || lowerTargetName.Contains("width")) p = LookupNativeDoubleParameter(el, "Larghezza", "Width");

            // `AsDouble` returns the stored value in Revit internal units, and no conversion is
            // applied here.
            return p != null && p.HasValue ? (double?)p.AsDouble() : null;
        }
    }
}
