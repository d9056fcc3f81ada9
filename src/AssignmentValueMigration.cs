/*
 * Records a shared parameter's values before its binding changes between instance and type, then
 * writes them back and checks them once the new binding exists. Capture reads each in-scope
 * element's own value and keys it by the element that must receive it: the same element, the
 * instance's type, or every instance of a type. It refuses conversions that would lose or merge
 * differing values. Restore must run after the binding has been changed. It checks that mode,
 * categories and group came out as requested, then writes each value and re-reads it after a
 * regeneration.
 */
using Autodesk.Revit.DB;

namespace VALVINO;

internal sealed class AssignmentValueMigration
{
    private readonly Guid guid;
    private readonly ElementId definitionId;
    private readonly bool restoreGroupVariance;
    /// <summary>
    /// Maps the receiving element to its value. For a type-to-instance conversion it ends up keyed
    /// by instances, not by the types that were read.
    /// </summary>
    private readonly Dictionary<ElementId, StoredValue> values = new();

    private AssignmentValueMigration(Guid guid, ElementId definitionId, bool restoreGroupVariance)
    {
        this.guid = guid;
        this.definitionId = definitionId;
        this.restoreGroupVariance = restoreGroupVariance;
    }

    internal static AssignmentValueMigration Capture(
        Document document,
        Guid guid,
        IEnumerable<long> oldCategoryIds,
        bool fromType,
        bool toType)
    {
        var shared = SharedParameterElement.Lookup(document, guid)
                     ?? throw new InvalidOperationException("Definizione del parametro condiviso non disponibile nel modello.");
        // Group variance is restored only when both sides are instance bindings and the definition
        // currently varies across groups.
        var migration = new AssignmentValueMigration(guid, shared.Id,
            !fromType && !toType && shared.GetDefinition().VariesAcrossGroups);
        var categories = new HashSet<long>(oldCategoryIds);
        // Caches the scope decision per element category id, so each category's parent chain is
        // walked once.
        var cachedCategories = new Dictionary<ElementId, bool>();
        using var collector = new FilteredElementCollector(document);
        foreach (var element in fromType
                     ? collector.WhereElementIsElementType()
                     : collector.WhereElementIsNotElementType())
        {
            if (!InScope(element.Category, categories, cachedCategories)) continue;
            // Only a value held by the element itself counts; a missing parameter or an empty
            // string gives null, and the element is skipped.
            var stored = StoredValue.Read(OwnedParameter(element, guid, shared.Id));
            if (stored == null) continue;
            Element target = element;
            // Instance-to-type: the value moves to the instance's type, so an instance whose type
            // element is missing stops the whole capture.
            if (!fromType && toType)
            {
                target = document.GetElement(element.GetTypeId()) as ElementType
                         ?? throw new InvalidOperationException(
                             $"L’istanza {element.Id.Value} ha un valore e non ha un tipo a cui trasferirlo.");
            }
            // Two instances of one type that carry different values cannot share one type value,
            // so this throws. Equal values are merged silently.
            if (migration.values.TryGetValue(target.Id, out var existing) && !existing.SameAs(stored))
            {
                throw new InvalidOperationException(
                    $"Le istanze del tipo «{target.Name}» (ID {target.Id.Value}) hanno valori diversi. Conversione non applicata.");
            }
            migration.values[target.Id] = stored;
        }
        // Type-to-instance: values read from types are pushed out to every instance of those types
        // before the target check below.
        if (fromType && !toType && migration.values.Count > 0)
            migration.DistributeToInstances(document);
        // When the mode changes, a target that already holds a different value would be
        // overwritten, so that case is rejected here.
        if (fromType != toType)
        {
            foreach (var value in migration.values)
            {
                var existing = StoredValue.Read(OwnedParameter(document.GetElement(value.Key), guid, shared.Id));
                if (existing != null && !existing.SameAs(value.Value))
                    throw new InvalidOperationException(
                        $"Il parametro di destinazione sull’elemento {value.Key.Value} contiene già un valore diverso.");
            }
        }
        return migration;
    }

    private void DistributeToInstances(Document document)
    {
        // The type values are copied first, because the loop refills the same dictionary with
        // instance keys.
        var types = new Dictionary<ElementId, StoredValue>(values);
        var unusedTypes = new HashSet<ElementId>(types.Keys);
        values.Clear();
        // Every instance in the document is scanned, with no category filter, so any instance
        // whose type holds a value receives it.
        using var collector = new FilteredElementCollector(document).WhereElementIsNotElementType();
        foreach (var element in collector)
        {
            var typeId = element.GetTypeId();
            if (typeId == null || !types.TryGetValue(typeId, out var stored)) continue;
            values.Add(element.Id, stored);
            unusedTypes.Remove(typeId);
        }
        // A type with a value and no instances would lose that value, so the first such type
        // aborts the capture.
        if (unusedTypes.Count > 0)
        {
            var typeId = unusedTypes.First();
            throw new InvalidOperationException(
                $"Il tipo «{document.GetElement(typeId)?.Name}» (ID {typeId.Value}) ha un valore da conservare e nessuna istanza.");
        }
    }

    private static bool InScope(Category? category, ISet<long> categories,
        Dictionary<ElementId, bool> cached)
    {
        if (category == null) return false;
        if (cached.TryGetValue(category.Id, out var known)) return known;
        // Walks from the category up through its parents, so a subcategory is in scope when any
        // ancestor's id is listed.
        for (var current = category; current != null; current = current.Parent)
        {
            if (categories.Contains(current.Id.Value)) return cached[category.Id] = true;
        }
        return cached[category.Id] = false;
    }

    private static Parameter? OwnedParameter(Element? element, Guid guid, ElementId definitionId)
    {
        var parameter = element?.get_Parameter(guid);
        // Accepts the parameter only if it is this shared definition and its owner is the queried
        // element itself.
        return parameter != null && parameter.Id == definitionId && parameter.Element?.Id == element!.Id
            ? parameter
            : null;
    }

    internal void Restore(Document document, bool bindAsType, ForgeTypeId group,
        ISet<ElementId> expectedCategories)
    {
        // Regenerates first so that bindings and parameters reflect the rebinding before they are
        // inspected.
        document.Regenerate();
        var shared = SharedParameterElement.Lookup(document, guid);
        if (shared == null || shared.Id != definitionId)
            throw new InvalidOperationException("Revit non ha mantenuto la definizione condivisa originale.");
        var definition = shared.GetDefinition();
        var finalCategories = new HashSet<ElementId>();
        var iterator = document.ParameterBindings.ForwardIterator();
        iterator.Reset();
        while (iterator.MoveNext())
        {
            if (iterator.Key is not InternalDefinition key || key.Id != definitionId) continue;
            // Every binding of this definition must be of the requested kind: a TypeBinding when
            // bindAsType is true, otherwise anything else is rejected.
            if (iterator.Current is not ElementBinding binding || binding is TypeBinding != bindAsType)
                throw new InvalidOperationException("Revit non ha applicato la modalità Istanza / Tipo richiesta.");
            foreach (Category category in binding.Categories) finalCategories.Add(category.Id);
        }
        // The union of bound categories must match the expected set exactly, with nothing extra or
        // missing, and the group must match too.
        if (!finalCategories.SetEquals(expectedCategories) || definition.GetGroupTypeId() != group)
            throw new InvalidOperationException("Revit non ha confermato tutte le categorie e il gruppo richiesti.");
        if (restoreGroupVariance && !definition.VariesAcrossGroups)
            definition.SetAllowVaryBetweenGroups(document, true);
        foreach (var value in values)
        {
            var parameter = OwnedParameter(document.GetElement(value.Key), guid, definitionId);
            // Parameters that already hold the same value are not written, and a false from Write
            // aborts with an exception.
            if (!value.Value.SameAs(StoredValue.Read(parameter)) && !value.Value.Write(parameter))
                throw new InvalidOperationException(
                    $"Impossibile trasferire il valore sull’elemento {value.Key.Value}. Parametro e valori originali conservati.");
        }
        // With nothing written there is nothing to verify, so the second regeneration is skipped.
        if (values.Count == 0) return;
        // Values are read back after regeneration to confirm that they survived it, not only that
        // Set returned true.
        document.Regenerate();
        foreach (var value in values)
        {
            var parameter = OwnedParameter(document.GetElement(value.Key), guid, definitionId);
            if (!value.Value.SameAs(StoredValue.Read(parameter)))
                throw new InvalidOperationException(
                    $"Revit non ha mantenuto il valore sull’elemento {value.Key.Value}. Parametro e valori originali conservati.");
        }
    }

    /// <summary>
    /// A snapshot of one parameter value together with its storage type, used to compare values and
    /// write them back.
    /// </summary>
    private sealed class StoredValue
    {
        private readonly StorageType storage;
        private readonly object value;

        private StoredValue(StorageType storage, object value) => (this.storage, this.value) = (storage, value);

        internal static StoredValue? Read(Parameter? parameter)
        {
            if (parameter == null || !parameter.HasValue) return null;
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    var text = parameter.AsString();
                    // An empty string counts as no value, so it is never captured or restored.
                    return text is { Length: > 0 } ? new StoredValue(StorageType.String, text) : null;
                case StorageType.Integer:
                    return new StoredValue(StorageType.Integer, parameter.AsInteger());
                case StorageType.Double:
                    return new StoredValue(StorageType.Double, parameter.AsDouble());
                case StorageType.ElementId:
                    // The id is kept as its long Value and rebuilt into a new ElementId by Write.
                    return new StoredValue(StorageType.ElementId, parameter.AsElementId().Value);
                default:
                    throw new InvalidOperationException("Il parametro contiene un valore di cui Revit non espone il tipo di memorizzazione.");
            }
        }

        /// <summary>
        /// Compares storage type and boxed value with Equals, so doubles must match exactly. For
        /// example, 1.0 and 1.0000001 count as different values.
        /// </summary>
        internal bool SameAs(StoredValue? other) =>
            other != null && other.storage == storage && Equals(value, other.value);

        internal bool Write(Parameter? parameter)
        {
            // Returns false instead of throwing when the parameter is missing, read-only or of
            // another storage type.
            if (parameter == null || parameter.IsReadOnly || parameter.StorageType != storage) return false;
            return storage switch
            {
                StorageType.String => parameter.Set((string)value),
                StorageType.Integer => parameter.Set((int)value),
                StorageType.Double => parameter.Set((double)value),
                StorageType.ElementId => parameter.Set(new ElementId((long)value)),
                _ => false
            };
        }
    }
}
