/*
 * Records which weight was written to a parameter, using a Revit extensible-storage schema
 * attached to an element. CreateSchema is needed only when FindSchema returns null, since both use
 * the same fixed GUID. Record saves the type-or-instance id, the parameter id and the parameter's
 * value as text. IsAssigned later returns true only if the element still carries that entity for
 * the same id and the parameter's current text matches the saved text exactly, so any later change
 * to the value reads as unassigned.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Globalization;
using System.Linq;

namespace VALVINO;

internal static class RevitWeightAssignments
{
    private static readonly Guid SchemaId = new Guid("3d56af1d-6230-4b21-8d3f-24d06aa047ff");

    internal static Schema? FindSchema() => Schema.Lookup(SchemaId);

    internal static Schema CreateSchema()
    {
        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName("ValvinoWeightAssignmentV1");
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Public);
        builder.AddSimpleField("TypeOrInstanceId", typeof(ElementId));
        builder.AddSimpleField("ParameterId", typeof(ElementId));
        builder.AddSimpleField("Value", typeof(string));
        return builder.Finish();
    }

    /// <summary>
    /// Throws when the parameter has no value or an unsupported storage type. SetEntity replaces
    /// any earlier entity of this schema on the element, so each element holds one record.
    /// </summary>
    internal static void Record(Schema schema, Element element, ElementId typeOrInstanceId, Parameter parameter)
    {
        var value = ParameterValue(parameter)
            ?? throw new InvalidOperationException("Il peso scritto non è leggibile nel parametro.");
        var entity = new Entity(schema);
        entity.Set(schema.GetField("TypeOrInstanceId"), typeOrInstanceId);
        entity.Set(schema.GetField("ParameterId"), parameter.Id);
        entity.Set(schema.GetField("Value"), value);
        element.SetEntity(entity);
    }

    internal static bool IsAssigned(Schema? schema, Element? element, ElementId typeOrInstanceId)
    {
        if (schema == null || element == null || !element.IsValidObject) return false;
        var entity = element.GetEntity(schema);
        if (!entity.IsValid() || entity.Get<ElementId>(schema.GetField("TypeOrInstanceId")) != typeOrInstanceId)
            return false;
        var parameterId = entity.Get<ElementId>(schema.GetField("ParameterId"));
        // The parameter is looked up again by id among the element's own parameters; if none
        // matches, current is null and the result is false.
        var current = ParameterValue(element.Parameters.Cast<Parameter>().FirstOrDefault(p => p != null && p.Id == parameterId));
        return current != null && string.Equals(current, entity.Get<string>(schema.GetField("Value")), StringComparison.Ordinal);
    }

    private static string? ParameterValue(Parameter? parameter)
    {
        if (parameter == null || !parameter.HasValue) return null;
        return parameter.StorageType switch
        {
            StorageType.String => parameter.AsString(),
            StorageType.Integer => parameter.AsInteger().ToString(CultureInfo.InvariantCulture),
            StorageType.Double => parameter.AsDouble().ToString("R", CultureInfo.InvariantCulture),
            _ => null
        };
    }
}
