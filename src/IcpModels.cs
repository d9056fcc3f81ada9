/*
 * Reads and validates an ICP manifest. The JSON is parsed through the JSON-to-XML reader into an
 * XElement tree in which each node carries a "type" attribute. Load bounds the file size and
 * reader quotas, and requires exact key sets and JSON types at every level. It then builds
 * IcpPackage, IcpChange and IcpValue objects and calls Validate. Validate checks the format,
 * version, identifiers, labels, unique property paths and value types. IcpValue.Validate also
 * rewrites Type to its canonical form.
 */
using System.Globalization;
using System.Xml;

namespace VALVINO;

/// <summary>Legge il manifesto JSON senza DTD o entità esterne; i campi sono rigidamente validati.</summary>
internal sealed class IcpPackage
{
    public string Format { get; set; }
    public int Version { get; set; }
    public string ProjectGuid { get; set; }
    public string ModelName { get; set; }
    public IcpChange[] Changes { get; set; }

    internal static IcpPackage Load(string path)
    {
        using var stream = File.OpenRead(path);
        // Empty files are rejected too, although the message names only the 8,388,608-byte upper
        // bound.
        if (stream.Length < 1 || stream.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("Il file ICP deve essere inferiore a 8 MiB.");
        // The quotas cap nesting depth, array length, read size, string size and name-table size.
        // Input that exceeds any of them makes the reader fail.
        var quotas = new XmlDictionaryReaderQuotas
        {
            MaxDepth = 8,
            MaxArrayLength = 10001,
            MaxBytesPerRead = 8 * 1024,
            MaxStringContentLength = 64 * 1024,
            MaxNameTableCharCount = 2 * 1024
        };
        using var json = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(stream, quotas);
        // The JSON reader maps each value to an element whose "type" attribute is "object",
        // "array", "string", "number", "boolean" or "null".
        var root = System.Xml.Linq.XElement.Load(json);
        CheckFields(root, "format", "version", "projectGlobalId", "modelName", "changes");
        var changesNode = CheckType(root.Element("changes"), "array");
        var package = new IcpPackage
        {
            Format = CheckType(root.Element("format"), "string").Value,
            Version = int.TryParse(CheckType(root.Element("version"), "number").Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var version) ? version : 0,
            ModelName = CheckType(root.Element("modelName"), "string").Value,
            ProjectGuid = CheckType(root.Element("projectGlobalId"), "string").Value,
            Changes = changesNode.Elements().Select(ReadChange).ToArray()
        };
        package.Validate();
        return package;
    }

    private static IcpChange ReadChange(System.Xml.Linq.XElement element)
    {
        CheckFields(element, "elementGlobalId", "propertySet", "property", "before", "after");
        return new IcpChange
        {
            ElementGuid = CheckType(element.Element("elementGlobalId"), "string").Value,
            Set = CheckType(element.Element("propertySet"), "string").Value,
            Property = CheckType(element.Element("property"), "string").Value,
            Before = ReadValue(element.Element("before")),
            After = ReadValue(element.Element("after"))
        };
    }

    /// <summary>
    /// A JSON null for before or after becomes a null IcpValue. Any other value must be an object
    /// holding exactly the string fields type and value.
    /// </summary>
    private static IcpValue? ReadValue(System.Xml.Linq.XElement element)
    {
        if ((string?)element.Attribute("type") == "null") return null;
        CheckFields(element, "type", "value");
        return new IcpValue { Type = CheckType(element.Element("type"), "string").Value, Value = CheckType(element.Element("value"), "string").Value };
    }

    /// <summary>
    /// A missing element also fails, because its null attribute never equals the requested type.
    /// The element is returned so that calls can be chained.
    /// </summary>
    private static System.Xml.Linq.XElement CheckType(System.Xml.Linq.XElement? element, string type)
    {
        if ((string?)element?.Attribute("type") != type)
            throw new InvalidDataException("Il manifesto ICP contiene tipi JSON non validi.");
        return element;
    }

    private static void CheckFields(System.Xml.Linq.XElement item, params string[] fields)
    {
        CheckType(item, "object");
        var actual = item.Elements().Select(child => child.Name.LocalName).ToArray();
        // The length check catches duplicate keys that a set comparison alone would miss. For
        // example, with fields a and b, the keys a, a, b form the set {a, b}, but there are 3 of
        // them, so the object is rejected.
        if (actual.Length != fields.Length || !new HashSet<string>(actual, StringComparer.Ordinal).SetEquals(fields))
            throw new InvalidDataException("Il manifesto ICP contiene campi mancanti, duplicati o incompatibili.");
    }

    internal void Validate()
    {
        // Header rules: Format must be "ICP", Version must be 1, and there must be between 1 and
        // 10,000 changes.
        if (Format != "ICP" || Version != 1 || !Resolver.IfcIdentifier.IsValid(ProjectGuid) ||
            !IcpValue.ValidLabel(ModelName) || Changes is null || Changes.Length == 0 || Changes.Length > 10000)
            throw new InvalidDataException("Manifesto ICP non valido o versione non supportata.");
        var paths = new HashSet<(string Guid, string Set, string Property)>();
        foreach (var change in Changes)
        {
            // An empty Set denotes a direct IFC attribute, and only Name or Description are
            // allowed there. A non-empty Set needs a valid set and property label. At least one of
            // Before and After must be present, and each (guid, set, property) path may appear
            // only once.
            if (change is null || !Resolver.IfcIdentifier.IsValid(change.ElementGuid) || change.Set is null ||
                (change.Set.Length == 0 ? change.Property != "Name" && change.Property != "Description" :
                 !IcpValue.ValidLabel(change.Set) || !IcpValue.ValidLabel(change.Property)) ||
                change.Before is null && change.After is null || !paths.Add((change.ElementGuid, change.Set, change.Property)))
                throw new InvalidDataException("L’ICP contiene un percorso di proprietà non valido o duplicato.");
            // These calls canonicalise the value types before the text check below reads them.
            change.Before?.Validate();
            change.After?.Validate();
            // Direct IFC attributes and context paths accept only values that IcpDataTypes.IsText
            // accepts. The document references path additionally allows "url".
            if ((change.Set.Length == 0 || change.IsContext) &&
                (change.Before is not null && !IcpDataTypes.IsText(change.Before) && (!change.IsDocumentContext || change.Before.Type != "url") ||
                 change.After is not null && !IcpDataTypes.IsText(change.After) && (!change.IsDocumentContext || change.After.Type != "url")))
                throw new InvalidDataException("I dati IFC di questo campo richiedono valori testuali.");
        }
    }
}

internal sealed class IcpChange
{
    public string ElementGuid { get; set; }
    public string Set { get; set; }
    public string Property { get; set; }
    public IcpValue? Before { get; set; }
    public IcpValue? After { get; set; }

    /// <summary>
    /// Three fixed set and property pairs count as context paths.
    /// </summary>
    internal bool IsContext => (Set == "VALVINO_ICP_Documenti" && Property == "Riferimenti") ||
                               (Set == "VALVINO_ICP_4D" && Property == "Attività") ||
                               (Set == "VALVINO_ICP_5D" && Property == "Voci");
    internal bool IsDocumentContext => Set == "VALVINO_ICP_Documenti" && Property == "Riferimenti";
    /// <summary>
    /// For example, Set "" with Property "Name" gives "IFC.Name", and Set "Pset" with Property
    /// "Code" gives "Pset.Code".
    /// </summary>
    internal string Path => Set.Length == 0 ? "IFC." + Property : Set + "." + Property;
}

internal sealed class IcpValue
{
    public string Type { get; set; }
    public string Value { get; set; }

    /// <summary>
    /// A label must be non-blank and at most 255 characters long.
    /// </summary>
    internal static bool ValidLabel(string text) => !string.IsNullOrWhiteSpace(text) && text.Length <= 255;

    internal void Validate()
    {
        // A null value, or one longer than 16,384 characters, is rejected before the type is
        // examined.
        if (Value is null || Value.Length > 16 * 1024)
            throw new InvalidDataException("Valore informativo ICP assente o troppo lungo.");
        // The switch below sees the canonical type name, and the stored Type is replaced with it.
        Type = IcpDataTypes.Canonical(Type);
        // For example, an integer accepts "-12" but not "1.5". A number accepts "1e3", but rejects
        // "NaN" and infinities once they are parsed. A label rejects line breaks, and any unknown
        // type fails.
        bool valid = Type switch
        {
            "boolean" => Value is "true" or "false",
            "integer" => int.TryParse(Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
            "text" or "multiline" => true,
            "label" => Value.Length <= 255 && Value.IndexOfAny(['\r', '\n']) < 0,
            "url" => Value.Length == 0 || IcpDataTypes.IsSingleLink(Value),
            "number" => double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) &&
                        !double.IsNaN(number) && !double.IsInfinity(number),
            _ => false
        };
        if (!valid) throw new InvalidDataException("Tipo o valore informativo ICP non supportato.");
    }
}
