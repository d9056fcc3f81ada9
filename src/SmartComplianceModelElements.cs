/*
 * Holds the general rule for which elements are modeled instances, plus a helper that checks
 * whether copies agree on a value. IsModeledInstance accepts project information first. Otherwise
 * it requires a non-excluded model category on the element and, for family instances, on the
 * symbol and family categories too. It then rejects anything owned by a view, and finally rejects
 * views, levels, grids, reference planes, sketches, links and similar kinds by type.
 */
using Autodesk.Revit.DB;
using System;

namespace VALVINO;

/// <summary>
/// A group compares every added value only with the one it was created with, not with each other.
/// </summary>
internal sealed class SmartComplianceCopyGroup
{
    private readonly bool numeric;
    private readonly double firstValue;
    private readonly string? firstText;
    internal int ElementCount { get; private set; }
    internal bool HasConflict { get; private set; }

    internal SmartComplianceCopyGroup(bool numeric, double value, string? text)
    {
        this.numeric = numeric;
        firstValue = value;
        firstText = text;
        ElementCount = 1;
    }

    internal void Add(double value, string? text)
    {
        ElementCount++;
        // The |= keeps HasConflict set once any value differed. Numbers count as different beyond
        // 1e-9, so with a first value of 2.0, adding 2.0000000005 keeps no conflict while
        // 2.00000001 sets it; text must match exactly by ordinal comparison.
        HasConflict |= numeric
            ? Math.Abs(firstValue - value) > 0.000000001
            : !string.Equals(firstText, text, StringComparison.Ordinal);
    }
}

internal static class SmartComplianceModelElements
{
    private static readonly ElementId LegendCategoryId = new((BuiltInCategory)(-2000575L));

    internal static bool IsProjectInformation(Element? element)
    {
        return element is ProjectInfo
            || (element != null && element.Category != null
                && element.Category.Id == new ElementId(BuiltInCategory.OST_ProjectInformation));
    }

    internal static bool IsModeledInstance(Element? element)
    {
        if (element == null || !element.IsValidObject || element is ElementType) return false;
        // Project information is accepted before the category checks below, which it would
        // otherwise fail.
        if (IsProjectInformation(element)) return true;
        if (!RevitCategoryFilters.IsModelCategory(element.Category)
            || RevitCategoryFilters.IsExcludedSmartCategory(element.Category)
            || element.ViewSpecific) return false;
        // A family instance is also rejected when its symbol's category or its family's category
        // fails the same model and exclusion tests, even if the instance's own category passes.
        if (element is FamilyInstance familyInstance && familyInstance.Symbol is FamilySymbol symbol
            && ((symbol.Category != null
                    && (!RevitCategoryFilters.IsModelCategory(symbol.Category)
                        || RevitCategoryFilters.IsExcludedSmartCategory(symbol.Category)))
                || (symbol.Family?.FamilyCategory != null
                    && (!RevitCategoryFilters.IsModelCategory(symbol.Family.FamilyCategory)
                        || RevitCategoryFilters.IsExcludedSmartCategory(symbol.Family.FamilyCategory)))))
        {
            return false;
        }
        // Elements in the LegendCategoryId category, and any element with a valid owner view, are
        // rejected because they belong to a view rather than the model.
        if (element.Category.Id == LegendCategoryId) return false;
        var ownerViewId = element.OwnerViewId;
        if (ownerViewId != null && ownerViewId != ElementId.InvalidElementId) return false;

        return !(element is DatumPlane
            || element is MultiSegmentGrid
            || element is CurveElement
            || element is ImportInstance
            || element is View
            || element is GraphicsStyle
            || element is Material
            || element is Sketch
            || element is SketchPlane
            || element is ReferencePlane
            || element is Level
            || element is Grid
            || element is BasePoint
            || element is ReferencePoint
            || element is RevitLinkInstance);
    }
}
