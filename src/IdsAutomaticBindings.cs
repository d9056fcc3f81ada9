/*
 * Works out which model shared parameter feeds each property an IDS document asks for, and picks
 * the IFC schema the document mostly targets. Resolve first gathers candidate set/name targets
 * from several sources: the document's simple facets, the Pset TXT mappings, the saved bindings,
 * and the qualified or pattern-matched names in the parameter catalog. It keeps only the targets
 * that some document facet accepts. Each target is then settled in turn: a single manual saved
 * binding, else mapped parameter names, else qualified catalog names, else bare names. A target
 * that ends with no single parameter, several mapped names or several IFC types becomes an issue
 * instead of a binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VALVINO
{
  static class IdsAutomaticBindings
  {
    /// <summary>
    /// Counts each IFC version once per specification, so a specification listing a version twice
    /// adds one. The previous choice is kept whenever it ties the highest count; otherwise the
    /// fixed preference order breaks the tie, with the first counted version as the fallback.
    /// Example: specifications [IFC4, IFC2X3] and [IFC2X3] give IFC2X3=2 and IFC4=1, so IFC2X3 is
    /// returned even if previous was IFC4.
    /// </summary>
    internal static string SelectSchema(Ids.IdsDocument document, string previous)
    {
      Dictionary<string, int> counts = document.Specifications.SelectMany(
        s => s.IfcVersions.Distinct()).GroupBy(v => v).ToDictionary(
        g => g.Key, g => g.Count());
      int max = counts.Values.Max();
      if (previous != null && counts.ContainsKey(previous) && counts[previous] == max) {
        return previous;
      }
      foreach (string version in new[] { "IFC4", "IFC4X3_ADD2", "IFC2X3" }) {
        if (counts.ContainsKey(version) && counts[version] == max) {
          return version;
        }
      }
      return counts.Keys.First();
    }

    internal static IdsAutomaticResult Resolve(Ids.IdsDocument document,
      IDictionary<string, string> sourceCatalog,
      IEnumerable<IdsParameterBinding> saved,
      IEnumerable<IdsAutomaticProperty> sourceMappings)
    {
      IdsAutomaticResult result = new IdsAutomaticResult();
      // The catalog maps GUID to parameter name. Keys are reparsed, rewritten in the hyphenated D
      // form and compared case-insensitively, so differently formatted GUIDs for one parameter
      // collapse into one entry. Entries with an unparsable key or a blank name are dropped.
      Dictionary<string, string> catalog = new Dictionary<string, string>(
        StringComparer.OrdinalIgnoreCase);
      foreach (KeyValuePair<string, string> item in sourceCatalog
        ?? new Dictionary<string, string>()) {
        Guid guid;
        if (Guid.TryParse(item.Key, out guid)
          && !string.IsNullOrWhiteSpace(item.Value)) {
          catalog[guid.ToString("D")] = item.Value;
        }
      }
      List<Ids.IdsFacet> properties = document.Properties.ToList();
      List<IdsAutomaticProperty> mappings = (sourceMappings
        ?? Enumerable.Empty<IdsAutomaticProperty>())
        .Where(m => m != null).ToList();
      List<IdsParameterBinding> savedBindings = (saved
        ?? Enumerable.Empty<IdsParameterBinding>())
        .Where(b => b != null).ToList();
      // Targets are keyed by MakeKey, so a set/name pair reached from several sources is kept
      // once.
      Dictionary<string, IdsAutomaticProperty> targets =
        new Dictionary<string, IdsAutomaticProperty>(StringComparer.Ordinal);
      // Adds a target only when some facet of the document accepts both the set and the name, so
      // mappings, saved bindings and catalog names for properties the IDS never asks about are
      // ignored.
      Action<string, string> addTarget = (set, name) => {
        if (!properties.Any(f => f.Set.Matches(set, "")
          && f.Name.Matches(name, ""))) {
          return;
        }
        targets[IdsParameterBinding.MakeKey(set, name)]
          = new IdsAutomaticProperty { Set = set, Name = name };
      };
      foreach (Ids.IdsFacet facet in properties) {
        if (facet.Set.Simple != null && facet.Name.Simple != null) {
          addTarget(facet.Set.Simple, facet.Name.Simple);
        }
      }
      foreach (IdsAutomaticProperty mapping in mappings) {
        addTarget(mapping.Set, mapping.Name);
        // A mapping for a Pset_ set also proposes the matching ePset_ set; the mapped-name lookup
        // below treats an ePset_X target as covered by the Pset_X mapping.
        if (mapping.Set.StartsWith("Pset_", StringComparison.Ordinal)) {
          addTarget("e" + mapping.Set, mapping.Name);
        }
      }
      foreach (IdsParameterBinding binding in savedBindings) {
        addTarget(binding.PropertySet, binding.PropertyName);
      }
      // Catalog names written as Set::Name or Set.Name propose that exact pair. Other names are
      // tried against facets whose set is fixed but whose name is not: the candidates from
      // AutomaticNames are scanned from last to first, and the first one the facet's name accepts
      // is used.
      foreach (string parameterName in catalog.Values) {
        string qualified, bare;
        if (IdsParameterBinding.SplitQualified(parameterName, out qualified, out bare)) {
          addTarget(qualified, bare);
          continue;
        }
        foreach (Ids.IdsFacet facet in properties.Where(f => f.Set.Simple != null
          && f.Name.Simple == null)) {
          string match = Ids.IdsNames.AutomaticNames(parameterName)
            .Reverse()
            .FirstOrDefault(n => facet.Name.Matches(n, ""));
          if (match != null) {
            addTarget(facet.Set.Simple, match);
          }
        }
      }
      foreach (IdsAutomaticProperty target in targets.Values) {
        string key = IdsParameterBinding.MakeKey(target.Set, target.Name);
        // A manual saved binding wins only when it is the sole non-automatic binding for this key
        // and its GUID is still in the catalog. Two such bindings fall through to automatic
        // matching.
        List<IdsParameterBinding> manual = savedBindings.Where(
          b => !b.Automatic && b.Key == key && catalog.ContainsKey(b.Guid)).ToList();
        if (manual.Count == 1) {
          result.Bindings[key] = manual[0];
          continue;
        }
        // These are the parameter names the TXT maps to this target, deduplicated
        // case-insensitively; an ePset_X target also takes mappings written for Pset_X.
        string[] mappedNames = mappings.Where(m =>
          (m.Set == target.Set
            || (target.Set.StartsWith("ePset_", StringComparison.Ordinal)
              && m.Set == target.Set.Substring(1))) && m.Name == target.Name)
          .Select(m => m.Parameter).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        List<string> guids;
        if (mappedNames.Length > 0) {
          guids = catalog.Where(p => mappedNames.Contains(
            p.Value, StringComparer.OrdinalIgnoreCase)).Select(p => p.Key).ToList();
        } else {
          // Without mappings, the lookup takes catalog names qualified with exactly this set and
          // name, compared case-sensitively.
          guids = catalog.Where(p => {
            string currentSet, currentName;
            return IdsParameterBinding.SplitQualified(p.Value, out currentSet, out currentName)
              && currentSet == target.Set && currentName == target.Name;
          }).Select(p => p.Key).ToList();
          if (guids.Count == 0) {
            // An unqualified name cannot say which set it belongs to. When another target in a
            // different set has an equivalent name, this target is reported as ambiguous rather
            // than guessed.
            if (targets.Values.Any(t => t.Set != target.Set
              && Ids.IdsNames.Equivalent(t.Name, target.Name))) {
              result.Issues.Add(new IdsAutomaticIssue {
                Set = target.Set, Name = target.Name, Ambiguous = true,
                Detail = "La stessa proprieta e richiesta in piu Pset e i nomi Revit " +
                  "non ne distinguono il gruppo. Il TXT Pset collegato deve descrivere " +
                  "le corrispondenze."
              });
              continue;
            }
            List<KeyValuePair<string, string>> bare = catalog.Where(p =>
            {
              string currentSet, currentName;
              return !IdsParameterBinding.SplitQualified(
                p.Value, out currentSet, out currentName);
            }).ToList();
            // Bare names are tried by case-insensitive equality first, and by IdsNames.Equivalent
            // only when no exact match exists.
            guids = bare.Where(p => string.Equals(
              p.Value, target.Name, StringComparison.OrdinalIgnoreCase))
              .Select(p => p.Key).ToList();
            if (guids.Count == 0) {
              guids = bare.Where(p => Ids.IdsNames.Equivalent(target.Name, p.Value))
                .Select(p => p.Key).ToList();
            }
          }
        }
        guids = guids.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Collects the distinct non-empty data types declared by the facets matching this target;
        // conflicting types block the automatic binding.
        string[] ifcTypes = properties.Where(f => f.Set.Matches(target.Set, "")
          && f.Name.Matches(target.Name, "") && f.DataType != "")
          .Select(f => f.DataType).Distinct().ToArray();
        if (guids.Count != 1 || mappedNames.Length > 1 || ifcTypes.Length > 1) {
          // Ambiguous is false only in the no-match case: zero GUIDs with at most one mapped name
          // and at most one type. The detail reports the first failing check, in the order type,
          // mapping, GUID count, missing mapped parameter, no match.
          bool ambiguous = guids.Count > 1 || mappedNames.Length > 1 || ifcTypes.Length > 1;
          result.Issues.Add(new IdsAutomaticIssue {
            Set = target.Set, Name = target.Name, Ambiguous = ambiguous,
            Detail = ifcTypes.Length > 1
              ? "L'IDS dichiara piu tipi IFC per la stessa proprieta."
              : mappedNames.Length > 1
              ? "Il TXT Pset indica piu parametri Revit per la stessa proprieta."
              : guids.Count > 1
              ? "Piu parametri condivisi corrispondono alla proprieta: " +
                "nessuna scelta automatica arbitraria."
              : mappedNames.Length > 0
              ? "Il parametro indicato dal TXT Pset non e presente tra i " +
                "parametri condivisi del modello."
              : "Nessun parametro condiviso del modello corrisponde " +
                "automaticamente alla proprieta IDS."
          });
          continue;
        }
        // Only targets with exactly one GUID, at most one mapped name and at most one IFC type
        // reach this point; an undeclared type is stored as an empty string.
        result.Bindings[key] = new IdsParameterBinding {
          PropertySet = target.Set, PropertyName = target.Name, Guid = guids[0],
          IfcType = ifcTypes.FirstOrDefault() ?? "", Automatic = true
        };
      }
      return result;
    }
  }

  /// <summary>
  /// Links one IDS property set and name to a shared parameter GUID, with its IFC type,
  /// numeric-unit mode and whether it was chosen automatically; it round-trips through a single
  /// pipe-separated state line.
  /// </summary>
  sealed class IdsParameterBinding
  {
    public string PropertySet = "";
    public string PropertyName = "";
    public string Guid = "";
    public string IfcType = "";
    public string NumericUnits = "";
    public bool Automatic;
    public string Key { get { return MakeKey(PropertySet, PropertyName); } }

    public string ToStateLine()
    {
      // Set and name are percent-escaped so a pipe inside them cannot shift the fields; the GUID,
      // type and units are written raw. Example: set Pset_A, name B, type IFCLABEL, no units,
      // automatic gives IDSBIND|Pset_A|B|g|IFCLABEL||AUTO, where g is the GUID.
      return "IDSBIND|" + Uri.EscapeDataString(PropertySet) + "|"
        + Uri.EscapeDataString(PropertyName) + "|" + Guid + "|"
        + IfcType + "|" + NumericUnits + (Automatic ? "|AUTO" : "");
    }

    public static bool TryReadState(string line, out IdsParameterBinding binding)
    {
      binding = null;
      string[] fields = (line ?? "").Split('|');
      Guid guid;
      // A line needs at least five fields, the IDSBIND tag, a parseable GUID and an IFC type that
      // is either empty or IFC followed by capital letters. Anything else is rejected with binding
      // left null.
      if (fields.Length < 5 || fields[0] != "IDSBIND" || !System.Guid.TryParse(fields[3], out guid)
        || (fields[4] != "" && !Regex.IsMatch(fields[4], "^IFC[A-Z]+$")))
      {
        return false;
      }
      try
      {
        // The GUID is normalized to D form so it matches catalog keys. Units other than SI or
        // PROJECT, or a missing sixth field, become empty. Only a seventh field equal to AUTO
        // marks the binding automatic.
        binding = new IdsParameterBinding {
          PropertySet = Uri.UnescapeDataString(fields[1]), PropertyName = Uri.UnescapeDataString(fields[2]),
          Guid = guid.ToString("D"), IfcType = fields[4], NumericUnits = fields.Length >= 6
            && (fields[5] == "SI" || fields[5] == "PROJECT") ? fields[5] : "",
          Automatic = fields.Length > 6 && fields[6] == "AUTO"
        };
        return true;
      }
      catch (UriFormatException)
      {
        return false;
      }
    }

    /// <summary>
    /// Prefers the first :: that is not at position zero, otherwise the first dot, and splits
    /// there. Example: A.B.C gives set A and name B.C. Returns false when the chosen separator
    /// starts the text or nothing follows it; then set is empty and name holds the whole text, or
    /// empty for null.
    /// </summary>
    public static bool SplitQualified(string text, out string set, out string name)
    {
      set = "";
      name = text ?? "";
      int split = name.IndexOf("::", StringComparison.Ordinal);
      int width = 2;
      if (split < 1)
      {
        split = name.IndexOf('.');
        width = 1;
      }
      if (split < 1 || split + width >= name.Length)
      {
        return false;
      }
      set = name.Substring(0, split);
      name = name.Substring(split + width);
      return true;
    }

    public static string MakeKey(string set, string name)
    {
      // The set-length prefix keeps keys distinct where plain concatenation would collide: set AB
      // with name C gives 2:ABC, while set A with name BC gives 1:ABC.
      return (set ?? "").Length + ":" + (set ?? "") + (name ?? "");
    }
  }
}
