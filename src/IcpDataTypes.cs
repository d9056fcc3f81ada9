/*
 * Normalizes ICP data-type names and values into IcpParameterKind, picks one kind for a parameter
 * from all its values or changes, and maps kinds to Pset type names and display labels. Canonical
 * is the single gate for accepted type aliases, and every other method builds on Kind, which calls
 * it.
 */
namespace VALVINO;

internal static class IcpDataTypes
{
    /// <summary>
    /// Trims the name and lowercases it, then maps the accepted aliases to one canonical name. For
    /// example, " IfcReal " becomes "number". A null, empty or unknown name throws.
    /// </summary>
    internal static string Canonical(string? type)
    {
        switch ((type ?? "").Trim().ToLowerInvariant())
        {
            case "text":
                return "text";
            case "label":
            case "shorttext":
            case "short_text":
            case "short-text":
            case "ifclabel":
                return "label";
            case "multiline":
            case "longtext":
            case "multilinetext":
            case "multiline_text":
            case "ifctext":
                return "multiline";
            case "bool":
            case "ifcboolean":
            case "boolean":
                return "boolean";
            case "ifcinteger":
            case "integer":
            case "int":
                return "integer";
            case "real":
            case "decimal":
            case "ifcreal":
            case "number":
            case "double":
                return "number";
            case "hyperlink":
            case "url":
            case "uri":
            case "ifcurireference":
                return "url";
        }
        throw new InvalidDataException("Tipo di dato ICP non supportato: " + type + ".");
    }

    internal static IcpParameterKind Kind(IcpValue? value)
    {
        if (value == null) throw new InvalidDataException("Il nuovo parametro richiede un valore tipizzato.");
        switch (Canonical(value.Type))
        {
            case "boolean": return IcpParameterKind.Boolean;
            case "integer": return IcpParameterKind.Integer;
            case "number": return IcpParameterKind.Number;
            case "url": return IcpParameterKind.Url;
            case "multiline": return IcpParameterKind.MultilineText;
            // Plain "text" becomes MultilineText when its value contains a CR or LF; "label" falls
            // through to the default and becomes Text.
            case "text": return value.Value?.IndexOfAny(new[] { '\r', '\n' }) >= 0 ? IcpParameterKind.MultilineText : IcpParameterKind.Text;
            default: return IcpParameterKind.Text;
        }
    }

    internal static bool IsText(IcpValue? value) =>
        value != null && Kind(value) is IcpParameterKind.Text or IcpParameterKind.MultilineText;

    /// <summary>
    /// Duplicate kinds are removed first, so repeated kinds are fine, and an empty input throws.
    /// </summary>
    internal static IcpParameterKind Resolve(IEnumerable<IcpValue> values)
    {
        var kinds = values.Select(Kind).Distinct().ToArray();
        if (kinds.Length == 0) throw new InvalidDataException("Il nuovo parametro non contiene valori tipizzati.");
        // A mix of Text and MultilineText is allowed and resolves to MultilineText, so a single
        // multiline value widens the whole parameter.
        if (kinds.All(kind => kind is IcpParameterKind.Text or IcpParameterKind.MultilineText))
            return kinds.Contains(IcpParameterKind.MultilineText)
                ? IcpParameterKind.MultilineText
                : IcpParameterKind.Text;
        // Any other mix, such as Integer with Number, is rejected instead of falling back to text.
        if (kinds.Length != 1)
            throw new InvalidDataException("Lo stesso nuovo parametro contiene tipi di dato diversi. Correggi i tipi nell’IFC oppure usa nomi Revit distinti; non saranno convertiti automaticamente in testo.");
        return kinds[0];
    }

    // I riferimenti documentali sono valori singoli (per esempio
    // «C:\progetto\spec.pdf» o «https://…»). Un elenco di collegamenti oppure
    // qualunque stringa non assoluta resta testo esplicito.
    internal static bool IsSingleLink(string? value)
    {
        // Rejects values with leading or trailing whitespace or control characters, including line
        // breaks, and any relative string such as "docs/spec.pdf".
        if (string.IsNullOrWhiteSpace(value) || value != value.Trim() ||
            value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out var uri)) return false;
        // Only file URIs, and well-formed http or https URIs, count; other schemes such as ftp
        // return false.
        return uri.IsFile ||
               ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && uri.IsWellFormedOriginalString());
    }

    internal static IcpParameterKind ForChanges(IEnumerable<IcpChange> changes)
    {
        var items = changes.ToArray();
        // Il contesto documentale può esistere senza modifiche richieste; un
        // riferimento URL rimane URL.
        if (items.Length > 0 && items.All(change => change.IsDocumentContext))
        {
            var kinds = items.Select(change => Kind(change.After)).ToArray();
            // Document-context values may only be text or URLs; any other kind throws.
            if (kinds.Any(valueKind => valueKind is not IcpParameterKind.Text and not IcpParameterKind.MultilineText and not IcpParameterKind.Url))
                throw new InvalidDataException("I riferimenti documentali richiedono testo o collegamenti URL.");
            // The result is Url only when every value is either typed as a URL or is a single
            // link; otherwise it is MultilineText.
            return items.All(change => Kind(change.After) == IcpParameterKind.Url ||
                                      IsSingleLink(change.After.Value))
                ? IcpParameterKind.Url : IcpParameterKind.MultilineText;
        }
        // Resolve runs before the context check, so a mixed-kind or empty list throws even when
        // every change is context.
        var kind = Resolve(items.Select(change => change.After));
        // referenceDocs da solo non è una richiesta di modifica, ma i suoi “link”
        // sono riferimenti operativi e vengono comunque generati come testo.
        return items.All(change => change.IsContext) ? IcpParameterKind.MultilineText : kind;
    }

    /// <summary>
    /// Text becomes "Label" only when shortText is requested. MultilineText and Url are both
    /// written as "Text".
    /// </summary>
    internal static string PsetType(IcpParameterKind kind, bool shortText = false)
    {
        switch (kind)
        {
            case IcpParameterKind.Boolean: return "Boolean";
            case IcpParameterKind.Integer: return "Integer";
            case IcpParameterKind.Number: return "Real";
            case IcpParameterKind.Text: return shortText ? "Label" : "Text";
            case IcpParameterKind.MultilineText: return "Text";
            case IcpParameterKind.Url: return "Text";
            default: throw new InvalidDataException("Tipo di parametro non supportato nella configurazione Pset.");
        }
    }

    /// <summary>
    /// Returns the Italian user-facing label for each kind; any kind without its own case,
    /// including Text, shows as "Testo".
    /// </summary>
    internal static string Label(IcpParameterKind kind)
    {
        switch (kind)
        {
            case IcpParameterKind.Boolean: return "Sì/No (vero/falso)";
            case IcpParameterKind.Integer: return "Intero";
            case IcpParameterKind.Number: return "Numero (decimale, senza unità)";
            case IcpParameterKind.MultilineText: return "Testo multilinea";
            case IcpParameterKind.Url: return "URL (collegamento)";
            default: return "Testo";
        }
    }
}
