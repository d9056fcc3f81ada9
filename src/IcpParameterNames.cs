/*
 * Matches Revit parameter names against ICP property paths and recognises identity parameters.
 * IsIdentifier tests the whole name as a Guid or a known normalised identifier, then splits
 * camel-case and acronym names into tokens. StoredIfcGuids uses it to collect valid IFC GlobalIds.
 * Find searches in stages: set-qualified names, then the bare property, then names prefixed with
 * "ICP - ". Each stage is tried first exactly and then ignoring whitespace, underscores and
 * hyphens, and the first non-empty result is returned. IcpImportConflicts flags fields that share
 * a destination.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VALVINO;

/// <summary>Riconosce i parametri di identità in qualunque lingua, rendendo canonici casing e segmentazione.</summary>
internal static class IcpParameterNames
{
    /// <summary>Riconosce un nome di parametro che è un Guid o designa un identificativo, anche come parte di un nome composto.</summary>
    internal static bool IsIdentifier(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // For example, "IFC_GUID" normalises to "ifcguid" and matches as a whole name.
        if (Guid.TryParse(name.Trim(), out _) || Identifiers.Contains(Normalize(name))) return true;
        // For example, "ParentGuidValue" becomes "Parent Guid Value", whose token "guid" matches.
        var tokens = Regex.Replace(name.Normalize(NormalizationForm.FormKC), "([a-z0-9])([A-Z])", "$1 $2");
        // This splits acronyms, so "IFCGuid" becomes "IFC Guid".
        tokens = Regex.Replace(tokens, "([A-Z])([A-Z][a-z])", "$1 $2");
        var parts = Regex.Split(tokens, @"[^\p{L}\p{Nd}]+").Select(Normalize).Where(token => token.Length > 0).ToArray();
        // A token "global" or "unique" immediately followed by "id" also counts. For example,
        // "Global Id Host" normalises to "globalidhost", which is not in the set, but its tokens
        // match this way.
        return parts.Any(token => Identifiers.Contains(token)) || parts.Where((token, index) => index + 1 < parts.Length && token is "global" or "unique" && parts[index + 1] == "id").Any();
    }

    /// <summary>Nomi normalizzati dei parametri di identità.</summary>
    private static readonly HashSet<string> Identifiers = new(StringComparer.Ordinal)
    {
        "guid", "globalid", "uniqueid", "ifcguid", "ifcglobalid", "ifcprojectguid", "ifcsiteguid",
        "ifcbuildingguid", "ifctypeguid", "ifcelementguid", "revituniqueid"
    };

    /// <summary>
    /// Keeps only the letters and digits left after NFKC normalisation, in lower case. A null name
    /// gives an empty string.
    /// </summary>
    internal static string Normalize(string name) =>
        new string((name ?? "").Normalize(NormalizationForm.FormKC).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Raccoglie i GlobalId IFC validi memorizzati nei parametri di identità.</summary>
    internal static string[] StoredIfcGuids<T>(IEnumerable<T> source, Func<T, string> name, Func<T, string?> value) =>
        source.Where(item => IsIdentifier(name(item))).Select(item => value(item)?.Trim())
            .Where(Resolver.IfcIdentifier.IsValid).Distinct(StringComparer.Ordinal).ToArray();

    private static string Canonical(string name, bool fold)
    {
        var value = (name ?? "").Normalize(NormalizationForm.FormKC).Trim();
        // Folding removes whitespace, underscores and hyphens, so "Pset_Wall Common" becomes
        // "PsetWallCommon".
        return fold ? new string(value.Where(c => !char.IsWhiteSpace(c) && c != '_' && c != '-').ToArray()) : value;
    }

    private static bool Same(string a, string b, bool fold) => string.Equals(
        Canonical(a, fold), Canonical(b, fold), StringComparison.OrdinalIgnoreCase);

    /// <summary>Corrispondenza esatta del nome, senza rimuovere spazi e separatori.</summary>
    internal static T[] FindMapped<T>(IEnumerable<T> source, Func<T, string> name, string mappedName) =>
        source.Where(parameter => Same(name(parameter), mappedName, false)).ToArray();

    private static bool Qualified(string name, string set, string property, bool fold)
    {
        // The split positions are taken from the unfolded, trimmed name, and each half is then
        // compared with the requested folding. Every occurrence of each separator is tried, so
        // "A.B.C" can match set "A.B" with property "C", or set "A" with property "B.C".
        name = Canonical(name, false);
        foreach (var separator in new[] { ".", "::", ":", "/", "\\" })
            for (var index = name.IndexOf(separator, StringComparison.Ordinal); index >= 0;
                 index = name.IndexOf(separator, index + separator.Length, StringComparison.Ordinal))
                if (Same(name[..index], set, fold) && Same(name[(index + separator.Length)..], property, fold))
                    return true;
        var close = name.IndexOf(']');
        // The bracket form is "[Set]Property". Requiring close > 1 rules out an empty set inside
        // the brackets.
        return name.StartsWith("[", StringComparison.Ordinal) && close > 1 &&
               Same(name[1..close], set, fold) && Same(name[(close + 1)..], property, fold);
    }

    internal static T[] Find<T>(IEnumerable<T> source, Func<T, string> name, IcpChange change, bool repeated)
    {
        // The source is materialised because it is enumerated once per stage and folding mode.
        var parameters = source.ToArray();
        foreach (var fold in new[] { false, true })
        {
            // A direct IFC attribute is looked up as "Ifc" plus the property, such as "IfcName".
            var exact = parameters.Where(p => change.Set.Length == 0
                ? Same(name(p), "Ifc" + change.Property, fold)
                : Qualified(name(p), change.Set, change.Property, fold)).ToArray();
            if (exact.Length > 0) return exact;
        }
        // Direct IFC attributes have no fallback stages.
        if (change.Set.Length == 0) return [];
        // The bare property name is tried only when repeated is false.
        if (!repeated)
            foreach (var fold in new[] { false, true })
            {
                var bare = parameters.Where(p => Same(name(p), change.Property, fold)).ToArray();
                if (bare.Length > 0) return bare;
            }
        foreach (var fold in new[] { false, true })
        {
            var qualified = parameters.Where(p =>
            {
                var parameterName = Canonical(name(p), false);
                // The six-character prefix "ICP - " is compared case-insensitively, and the
                // remainder must be a qualified name such as "ICP - Pset.Code".
                return parameterName.StartsWith("ICP - ", StringComparison.OrdinalIgnoreCase) &&
                       Qualified(parameterName[6..], change.Set, change.Property, fold);
            }).ToArray();
            if (qualified.Length > 0) return qualified;
        }
        return [];
    }
}

internal static class IcpImportConflicts
{
    /// <summary>
    /// Fields with a null destination are ignored. Every member of a group sharing a destination is
    /// returned; for example, destinations "A", "A" and "B" flag the first two fields.
    /// </summary>
    internal static HashSet<T> DuplicateDestinations<T>(IEnumerable<T> source, Func<T, string?> destination) => new(
        source.Select(field => (Field: field, Destination: destination(field))).Where(item => item.Destination is not null)
            .GroupBy(item => item.Destination!, StringComparer.Ordinal).Where(group => group.Count() > 1)
            .SelectMany(group => group.Select(item => item.Field)));
}
