/*
 * Works out which changed elements in an ICP package are voids, using an IFC file in STEP form
 * found next to the package, and drops changes on voids that the native candidates do not cover.
 * FindForPackage tries the paths from NearbyFiles in order and returns the first that Load
 * accepts. Load reads the statements produced by StepPrefixes and checks the header, the file
 * terminator and that there is exactly one IFCPROJECT whose GlobalId equals the package's. It then
 * records which wanted GUIDs are voids, and FilterUnmatchedVoids uses that set to filter the
 * changes.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace VALVINO;

internal sealed class IcpIfcReference
{
    /// <summary>
    /// Group 1 is the entity name and group 2 is a 22-character GlobalId whose first character is
    /// 0–3, read only when it is the first argument.
    /// </summary>
    private static readonly Regex RootRecord = new(
        "^#[0-9]+\\s*=\\s*(IFC[A-Z0-9_]+)\\s*\\(\\s*'([0-3][0-9A-Za-z_$]{21})'\\s*[,)]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> SubtractionClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "IFCOPENINGELEMENT", "IFCOPENINGSTANDARDCASE", "IFCVOIDINGFEATURE",
        "IFCCHAMFEREDGEFEATURE", "IFCROUNDEDEDGEFEATURE", "IFCEARTHWORKSCUT"
    };
    private static readonly HashSet<string> ProvisionClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "IFCBUILDINGELEMENTPROXY", "IFCVIRTUALELEMENT"
    };
    /// <summary>
    /// Matches only a schema list holding just IFC2X3, which switches provision detection to the
    /// older proxy form.
    /// </summary>
    private static readonly Regex Ifc2X3Schema = new(
        "^FILE_SCHEMA\\s*\\(\\s*\\(\\s*'IFC2X3'\\s*\\)\\s*\\)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly HashSet<string> voidGuids;
    private IcpIfcReference(string path, HashSet<string> voidGuids)
    {
        FilePath = path;
        this.voidGuids = voidGuids;
    }
    internal string FilePath { get; }

    /// <summary>
    /// Keeps only changes whose Property fails IcpParameterNames.IsIdentifier; only these GUIDs are
    /// looked for in the IFC.
    /// </summary>
    internal static IcpChange[] InformativeChanges(IcpPackage package)
        => package.Changes.Where(change => !IcpParameterNames.IsIdentifier(change.Property)).ToArray();

    /// <summary>
    /// excludedCount counts distinct void GUIDs removed, not changes. For example, voids {A,B},
    /// native {A} and changes B, B, C give the result [C] with excludedCount 1.
    /// </summary>
    internal static IcpChange[] FilterUnmatchedVoids(
        IcpChange[] changes, IcpIfcReference? reference,
        IEnumerable<string> nativeCandidateGuids, out int excludedCount)
    {
        excludedCount = 0;
        // With no reference or no voids, the array comes back unchanged and excludedCount is 0.
        if (reference == null || reference.voidGuids.Count == 0) return changes;
        var unmatched = new HashSet<string>(reference.voidGuids, StringComparer.Ordinal);
        unmatched.ExceptWith(nativeCandidateGuids);
        if (unmatched.Count == 0) return changes;
        unmatched.IntersectWith(changes.Select(change => change.ElementGuid));
        excludedCount = unmatched.Count;
        return excludedCount == 0 ? changes : changes.Where(change => !unmatched.Contains(change.ElementGuid)).ToArray();
    }

    /// <summary>
    /// Backslashes become slashes so any model path yields its last segment. For example, model
    /// "C:\m\Casa.rvt" with "/x/p.icp" gives /x/Casa.ifc, /x/Casa-modificato.ifc, then /x/p.ifc.
    /// </summary>
    internal static IEnumerable<string> NearbyFiles(string icpPath, string modelName)
    {
        var icp = Path.GetFullPath(icpPath);
        var dir = Path.GetDirectoryName(icp)!;
        var slash = modelName.Replace('\\', '/');
        var name = slash[(slash.LastIndexOf('/') + 1)..];
        // A name with invalid file-name characters skips both model-based candidates, leaving only
        // the ICP-based path.
        if (name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
        {
            var stem = Path.GetFileNameWithoutExtension(name);
            if (!string.IsNullOrWhiteSpace(stem))
            {
                yield return Path.Combine(dir, stem + ".ifc");
                yield return Path.Combine(dir, stem + "-modificato.ifc");
            }
        }
        yield return Path.ChangeExtension(icp, ".ifc");
    }

    internal static IcpIfcReference? FindForPackage(string icpPath, IcpPackage package)
    {
        // Case-insensitive Distinct stops the same file being loaded twice. Load failures of the
        // listed types move on to the next candidate, while other exceptions propagate.
        foreach (var candidate in NearbyFiles(icpPath, package.ModelName).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(candidate)) continue;
            try { return Load(candidate, package); }
            catch (Exception exc) when (exc is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    internal static IcpIfcReference Load(string path, IcpPackage package)
    {
        var wanted = new HashSet<string>(InformativeChanges(package).Select(change => change.ElementGuid), StringComparer.Ordinal);
        var present = new HashSet<string>(StringComparer.Ordinal);
        var voidGuids = new HashSet<string>(StringComparer.Ordinal);
        int projects = 0;
        string? projectGuid = null;
        bool sawHeader = false;
        bool inData = false;
        bool terminated = false;
        bool legacyProvision = false;

        using var reader = new StreamReader(path);
        foreach (var statement in StepPrefixes(reader))
        {
            if (!sawHeader)
            {
                if (!statement.Equals("ISO-10303-21", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Il riferimento deve essere un file IFC in formato STEP.");
                sawHeader = true;
                continue;
            }
            // DATA and ENDSEC toggle inData, so only records between them are read as entities.
            if (statement.Equals("DATA", StringComparison.OrdinalIgnoreCase)) { inData = true; continue; }
            if (statement.Equals("ENDSEC", StringComparison.OrdinalIgnoreCase)) { inData = false; continue; }
            if (statement.Equals("END-ISO-10303-21", StringComparison.OrdinalIgnoreCase))
            {
                // The file counts as complete only if the end marker comes after ENDSEC.
                terminated = !inData;
                break;
            }
            if (!inData)
            {
                if (Ifc2X3Schema.IsMatch(statement)) legacyProvision = true;
                continue;
            }
            if (statement.Length == 0 || statement[0] != '#') continue;
            var match = RootRecord.Match(statement);
            if (!match.Success) continue;
            var entity = match.Groups[1].Value;
            var guid = match.Groups[2].Value;
            // Projects are counted before the wanted filter, so every IFCPROJECT counts toward the
            // uniqueness check.
            if (entity.Equals("IFCPROJECT", StringComparison.OrdinalIgnoreCase))
            {
                projects++;
                projectGuid = guid;
            }
            if (!wanted.Contains(guid)) continue;
            // A GlobalId that appears twice is removed from the voids and, because it is already
            // in present, is never added again.
            if (!present.Add(guid))
            {
                voidGuids.Remove(guid);
                continue;
            }
            if (SubtractionClasses.Contains(entity) || IsProvisionForVoid(entity, statement, legacyProvision))
                voidGuids.Add(guid);
        }
        if (!terminated || projects != 1)
            throw new InvalidDataException("L’IFC di riferimento è incompleto o non contiene un progetto univoco.");
        if (!string.Equals(projectGuid, package.ProjectGuid, StringComparison.Ordinal))
            throw new InvalidDataException("Il GlobalId del progetto IFC non coincide con quello dell’ICP.");
        return new IcpIfcReference(path, voidGuids);
    }

    /// <summary>
    /// IFC2X3 needs an IFCBUILDINGELEMENTPROXY whose fifth argument is 'ProvisionForVoid'.
    /// Otherwise either provision class qualifies through its ninth argument .PROVISIONFORVOID.
    /// </summary>
    private static bool IsProvisionForVoid(string entity, string statement, bool legacy)
    {
        if (!ProvisionClasses.Contains(entity)) return false;
        return legacy
            ? entity.Equals("IFCBUILDINGELEMENTPROXY", StringComparison.OrdinalIgnoreCase)
                && string.Equals(StepArgument(statement, 4), "'ProvisionForVoid'", StringComparison.OrdinalIgnoreCase)
            : string.Equals(StepArgument(statement, 8), ".PROVISIONFORVOID.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the trimmed text of the zero-based top-level argument in the first parenthesised
    /// list, or null if there are fewer arguments. For example, "#5=IFCX('a',(1,2),'b')" at index 1
    /// gives "(1,2)".
    /// </summary>
    private static string? StepArgument(string statement, int index)
    {
        var start = statement.IndexOf('(') + 1;
        int depth = 0;
        bool quoted = false;
        for (int i = start; i < statement.Length; i++)
        {
            var c = statement[i];
            // A doubled quote inside a string is an escaped quote and does not end the string.
            if (c == '\'') { if (quoted && i + 1 < statement.Length && statement[i + 1] == '\'') i++; else quoted = !quoted; continue; }
            if (quoted) continue;
            if (c == '(') { depth++; continue; }
            if (c == ')' && depth > 0) { depth--; continue; }
            // Only a comma or closing parenthesis at depth 0 ends an argument.
            if (depth != 0 || (c != ',' && c != ')')) continue;
            if (index-- == 0) return statement[start..i].Trim();
            // The closing parenthesis of the list stops the scan.
            if (c == ')') break;
            start = i + 1;
        }
        return null;
    }

    /// <summary>
    /// Yields each statement ended by a semicolon outside quotes, with comments turned into a space
    /// and unquoted whitespace collapsed. Text after the last semicolon is never yielded.
    /// </summary>
    private static IEnumerable<string> StepPrefixes(TextReader reader)
    {
        var prefix = new StringBuilder(120);
        bool quoted = false, retainLongPrefix = false;
        int limit = 512;
        int value;
        while ((value = reader.Read()) != -1)
        {
            var c = (char)value;
            if (c == '\'')
            {
                if (quoted && reader.Peek() == '\'')
                {
                    reader.Read();
                    if (prefix.Length < limit) prefix.Append("''");
                    continue;
                }
                quoted = !quoted;
            }
            else if (!quoted && c == '/' && reader.Peek() == '*')
            {
                reader.Read();
                int previous;
                // Reads until the character just read is '*' and the next is '/'. End of input
                // here makes the next line throw.
                do { previous = value = reader.Read(); }
                while (value != -1 && (previous != '*' || reader.Peek() != '/'));
                if (value == -1) throw new InvalidDataException("Commento IFC incompleto.");
                reader.Read();
                c = ' ';
            }
            else if (!quoted && c == ';')
            {
                if (prefix.Length > 0) yield return prefix.ToString().TrimEnd();
                prefix.Clear(); retainLongPrefix = false; limit = 512;
                continue;
            }
            // At 512 characters the prefix is checked once. A provision-class record gets 8192 so
            // its ninth argument survives, while other records stop growing.
            if (prefix.Length >= limit)
            {
                if (!retainLongPrefix)
                {
                    retainLongPrefix = true;
                    var match = RootRecord.Match(prefix.ToString());
                    if (match.Success && ProvisionClasses.Contains(match.Groups[1].Value)) limit = 8192;
                }
                // Characters past the limit are dropped, but quote tracking continues so the
                // statement still ends at the right semicolon.
                if (prefix.Length >= limit) continue;
            }
            if (!quoted && char.IsWhiteSpace(c))
            {
                // Leading whitespace is dropped and runs of whitespace become one space, which
                // keeps the anchored patterns matching.
                if (prefix.Length > 0 && prefix[^1] != ' ') prefix.Append(' ');
            }
            else prefix.Append(c);
        }
    }
}
