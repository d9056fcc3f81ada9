/*
 * Classifies Revit categories for filtering. Each predicate walks from a category up its Parent
 * chain and returns as soon as any ancestor matches a rule. A visited set makes a chain that loops
 * back end after one pass. Rules match either by ElementId built from BuiltInCategory values or by
 * the trimmed category name, compared case-insensitively, with names listed in Italian and
 * English. IsAssignmentModelCategory builds on the others: it requires IsModelCategory and rejects
 * IsImportedCadCategory before applying its own checks to each ancestor.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace VALVINO;

internal static class RevitCategoryFilters
{
    /// <summary>
    /// Matches a CAD extension at the end of the name or followed by whitespace, a parenthesis, a
    /// bracket or a colon. So "site.dwg" and "site.DWG (2)" match, but "site.dwgx" does not.
    /// </summary>
    private static readonly Regex CadFileName = new Regex(@"\.(dwg|dxf|dgn)(?:$|[\s()\[\]:])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly ElementId ImportsInFamiliesId = new((BuiltInCategory)(-2000196));
    /// <summary>
    /// Ids and names of categories that IsAssignmentModelCategory rejects when they appear anywhere
    /// in the parent chain.
    /// </summary>
    private static readonly HashSet<ElementId> AssignmentGraphicIds = new()
    {
        new((BuiltInCategory)(-2000833)),
        new((BuiltInCategory)(-2001342)),
        new((BuiltInCategory)(-2001343)),
        new((BuiltInCategory)(-2001081)),
        new((BuiltInCategory)(-2001082))
    };
    private static readonly HashSet<string> AssignmentGraphicNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Linee traiettoria di movimento", "Linee di traiettoria di movimento",
        "Path of Travel Lines", "Linee nascoste", "Hidden Lines"
    };
    /// <summary>
    /// Filled once during type initialization.
    /// </summary>
    private static readonly HashSet<ElementId> ExcludedSmartCategoryIds = BuildExcludedSmartCategoryIds();
    private static readonly HashSet<string> ExcludedSmartCategoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Disegno", "Drawing", "Drafting", "Sketch", "Sketches", "Cineprese", "Cameras",
        "Componenti della legenda", "Legend Components", "Curve di livello",
        "Curve di livello primarie", "Curve di livello secondarie", "Contours",
        "Primary Contours", "Secondary Contours", "Gruppi di proprietà", "Gruppi di proprieta",
        "Property Sets", "Origine interna", "Internal Origin", "Percorso del sole", "Sun Path",
        "Segmenti di tubazione", "Pipe Segments", "Linee", "Lines", "Linee d'asse", "Linee d’asse",
        "Linee di asse", "Center Lines", "Centre Lines", "Piani di riferimento", "Reference Planes",
        "Linee di riferimento", "Reference Lines", "Punti di riferimento", "Reference Points",
        "Griglie", "Grids", "Livelli", "Levels", "Punto base del progetto", "Project Base Point",
        "Punto rilevamento", "Survey Point", "Linee di separazione locali", "Room Separation Lines",
        "Area Boundary", "Space Separation Lines"
    };

    private static HashSet<ElementId> BuildExcludedSmartCategoryIds()
    {
        var ids = new HashSet<ElementId>();
        var builtIns = new[]
        {
            "OST_SketchLines", "OST_IOSSketchGrid", "OST_IOSSuspendedSketch",
            "OST_Cameras", "OST_Camera_Lines", "OST_LegendComponents", "OST_PreviewLegendComponents",
            "OST_TopographyContours", "OST_SecondaryTopographyContours",
            "OST_ContourLabels", "OST_ToposolidContours", "OST_ToposolidSecondaryContours",
            "OST_PropertySet", "OST_IOS_GeoSite", "OST_SunStudy", "OST_Sun", "OST_SunPath1",
            "OST_SunPath2", "OST_SunSurface", "OST_PipeSegments",
            "OST_Lines", "OST_CenterLines", "OST_CLines", "OST_ReferenceLines", "OST_ReferencePoints",
            "OST_Grids", "OST_Levels", "OST_AdaptivePoints", "OST_ProjectBasePoint",
            "OST_SharedBasePoint", "OST_LinkBasePoint", "OST_AssemblyOrigin",
            "OST_AssemblyOrigin_Points", "OST_AssemblyOrigin_Planes", "OST_AssemblyOrigin_Lines",
            "OST_IOSConstructionLine", "OST_IOSDatumPlane", "OST_IOSAligningLine",
            "OST_IOSAlignmentGraphics", "OST_IOSFreeSnapLine", "OST_IOSMeasureLine",
            "OST_IOSMeasureLineScreenSize", "OST_IOSFlipControl", "OST_IOSRoomCalculationPoint",
            "OST_RoomSeparationLines", "OST_MEPSpaceSeparationLines", "OST_AreaSchemeLines",
            "OST_PathOfTravelLines"
        };
        // Names that the loaded BuiltInCategory enum does not define are skipped instead of
        // throwing, so the set holds only ids that parse.
        foreach (string name in builtIns)
            if (Enum.TryParse(name, out BuiltInCategory builtIn))
                ids.Add(new ElementId(builtIn));
        return ids;
    }

    /// <summary>
    /// Returns true when the category or any ancestor has an excluded id or an excluded name; a
    /// null category yields false.
    /// </summary>
    internal static bool IsExcludedSmartCategory(Category? category)
    {
        var visited = new HashSet<ElementId>();
        // visited.Add returns false for an id already seen, which ends the walk if Parent leads
        // back into the chain.
        for (Category? current = category; current != null && visited.Add(current.Id); current = current.Parent)
        {
            if (ExcludedSmartCategoryIds.Contains(current.Id)) return true;
            // Trimming lets padded names match; a null name becomes empty, which none of the sets
            // contain.
            string name = (current.Name ?? "").Trim();
            if (ExcludedSmartCategoryNames.Contains(name)) return true;
        }
        return false;
    }

    /// <summary>
    /// importedCategoryIds may be null, in which case only the fixed id and the file-name pattern
    /// are tested at each level.
    /// </summary>
    internal static bool IsImportedCadCategory(Category? category, ISet<ElementId>? importedCategoryIds)
    {
        var visited = new HashSet<ElementId>();
        for (Category? current = category; current != null && visited.Add(current.Id); current = current.Parent)
        {
            if (current.Id == ImportsInFamiliesId)
                return true;
            if (importedCategoryIds != null && importedCategoryIds.Contains(current.Id))
                return true;
            string name = current.Name ?? "";
            if (CadFileName.IsMatch(name)) return true;
        }
        return false;
    }

    /// <summary>
    /// When includeHidden is false, any chain member not visible in the UI also causes rejection.
    /// </summary>
    internal static bool IsAssignmentModelCategory(Category? category, ISet<ElementId>? importedCategoryIds, bool includeHidden = false)
    {
        // A null or blank name short-circuits before any parent walk.
        if (category == null || string.IsNullOrWhiteSpace(category.Name)) return false;
        if (!IsModelCategory(category) || IsImportedCadCategory(category, importedCategoryIds)) return false;

        var visited = new HashSet<ElementId>();
        for (Category? current = category; current != null && visited.Add(current.Id); current = current.Parent)
        {
            string name = (current.Name ?? "").Trim();
            // An angle-bracketed name such as "<Name>" on a negative id is rejected; the length
            // check keeps "<>" from counting.
            if (current.Id.Value < 0 && name.Length > 2 && name[0] == '<' && name[^1] == '>')
                return false; // Revit internal categories
            if (AssignmentGraphicIds.Contains(current.Id) || AssignmentGraphicNames.Contains(name))
                return false;
            if (!includeHidden && !current.IsVisibleInUI)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rejects null, and rejects any chain member that is not a Model category or is a tag
    /// category, so a model subcategory under a non-model parent fails.
    /// </summary>
    internal static bool IsModelCategory(Category? category)
    {
        if (category == null) return false;
        var visited = new HashSet<ElementId>();
        for (Category? current = category; current != null && visited.Add(current.Id); current = current.Parent)
        {
            if (current.CategoryType != CategoryType.Model || current.IsTagCategory)
                return false;
        }
        return true;
    }
}
