/*
 * Decides which elements count as physical model instances for weight work, and which id a weight
 * is tied to. IsModeledInstance starts from the broader SmartComplianceModelElements rule, then
 * drops project information, families, groups, openings, spatial elements, zones, systems, point
 * clouds, analytical elements and imported CAD. Finally it rejects any element whose category, or
 * any parent of that category, is in NonPhysicalCategories.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;

namespace VALVINO;

internal static class RevitWeightModelElements
{
    internal static bool IsModeledInstance(Element element)
    {
        if (!SmartComplianceModelElements.IsModeledInstance(element)
            || SmartComplianceModelElements.IsProjectInformation(element)
            || element is Family
            || element is Group
            || element is Opening
            || element is SpatialElement
            || element is Autodesk.Revit.DB.Mechanical.Zone
            || element is MEPSystem
            || element is PointCloudInstance
            || element is AnalyticalElement
            || RevitCategoryFilters.IsImportedCadCategory(element.Category, null))
        {
            return false;
        }
        // Walking up Category.Parent excludes a subcategory whenever any ancestor category is
        // listed.
        for (Category? category = element.Category; category != null; category = category.Parent)
            if (NonPhysicalCategories.Contains(category.Id)) return false;
        return true;
    }

    /// <summary>
    /// Weights are tied to the element type when there is one, so all instances of a type share one
    /// id; an element without a valid type id uses its own id.
    /// </summary>
    internal static ElementId TypeOrInstanceId(Element element)
    {
        var typeId = element.GetTypeId();
        return typeId != null && typeId != ElementId.InvalidElementId ? typeId : element.Id;
    }

    private static readonly HashSet<ElementId> NonPhysicalCategories = new()
    {
        new ElementId((BuiltInCategory)(-2002000L)),
        new ElementId((BuiltInCategory)(-2000173L)),
        new ElementId((BuiltInCategory)(-2000320L)),
        new ElementId((BuiltInCategory)(-2000321L)),
        new ElementId((BuiltInCategory)(-2000322L)),
        new ElementId((BuiltInCategory)(-2000323L)),
        new ElementId((BuiltInCategory)(-2003403L)),
        new ElementId((BuiltInCategory)(-2003422L)),
        new ElementId((BuiltInCategory)(-2003411L)),
        new ElementId((BuiltInCategory)(-2003417L)),
        new ElementId((BuiltInCategory)(-2001095L))
    };
}
