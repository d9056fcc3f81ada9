/*
 * Builds lookup tables of model elements and resolves a BCF component against them. Callers Add
 * candidates with their IFC GUIDs. Resolve then tries the component's IFC GUID, cross-checked
 * against an authoring-tool UniqueId; failing a GUID, it tries the UniqueId alone, and a numeric
 * element ID only when the model is explicit. The number of candidates left decides the status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VALVINO.Resolver {
  internal sealed class ResolverCandidate {
    public string Key, Model, Id, UniqueId, Category, FamilyType;
    public object Target;
  }

  internal sealed class ResolverMatch {
    public List<ResolverCandidate> Candidates = new List<ResolverCandidate>();
    /// <summary>
    /// Null unless exactly one candidate remains and the status is Riconosciuto, so Ambiguo or
    /// Identificativi discordanti results never expose a candidate.
    /// </summary>
    public ResolverCandidate Found { get { return Candidates.Count == 1 && Status == "Riconosciuto" ? Candidates[0] : null; } }
    public string Status, Method;
  }

  internal sealed class ResolverMatchIndex {
    readonly Dictionary<string, List<ResolverCandidate>> guids = new Dictionary<string, List<ResolverCandidate>>(StringComparer.Ordinal);
    /// <summary>
    /// UniqueIds compare ignoring case; GUIDs and numeric IDs compare exactly.
    /// </summary>
    readonly Dictionary<string, List<ResolverCandidate>> uniqueIds = new Dictionary<string, List<ResolverCandidate>>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<ResolverCandidate>> ids = new Dictionary<string, List<ResolverCandidate>>(StringComparer.Ordinal);

    public void Add(ResolverCandidate candidate, IEnumerable<string> ifcGuids) {
      // Invalid GUIDs are dropped, and repeated ones are added once.
      foreach (var guid in ifcGuids.Where(IfcIdentifier.IsValid).Distinct()) AddTo(guids, guid, candidate);
      AddTo(uniqueIds, candidate.UniqueId, candidate);
      AddTo(ids, candidate.Id, candidate);
    }
    static void AddTo(Dictionary<string, List<ResolverCandidate>> map, string key, ResolverCandidate item) {
      if (string.IsNullOrEmpty(key)) return; List<ResolverCandidate> values; if (!map.TryGetValue(key, out values)) map.Add(key, values = new List<ResolverCandidate>());
      // A candidate appears once per key, judged by its Key, so repeated Add calls do not create
      // false ambiguity.
      if (!values.Any(v => v.Key == item.Key)) values.Add(item);
    }
    static List<ResolverCandidate> Get(Dictionary<string, List<ResolverCandidate>> map, string key) {
      // Returns a copy, so Resolve can narrow its candidate list without changing the index.
      List<ResolverCandidate> values; return key != null && map.TryGetValue(key, out values) ? values.ToList() : new List<ResolverCandidate>();
    }
    public ResolverMatch Resolve(BcfComponent component, bool explicitModel) {
      var match = new ResolverMatch { Status = "Non trovato", Method = "Nessuna corrispondenza certa nel perimetro selezionato" };
      bool revitTag = component.OriginatingSystem.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0;
      if (component.IfcGuid != "") {
        // A malformed GUID stops here rather than falling back to other identifiers.
        if (!IfcIdentifier.IsValid(component.IfcGuid)) { match.Status = "GUID non valido"; match.Method = "Identificativo IFC non valido; nessun ripiego per ID"; return match; }
        match.Candidates = Get(guids, component.IfcGuid); match.Method = "GUID IFC (parametro IFC / identificativo di esportazione Revit)";
        var byUnique = revitTag ? Get(uniqueIds, component.AuthoringToolId) : new List<ResolverCandidate>();
        // When both lookups hit, only candidates found by both survive; if none agree, the GUID
        // candidates are returned with the discordant status.
        if (byUnique.Count > 0 && match.Candidates.Count > 0) {
          var same = match.Candidates.Where(c => byUnique.Any(u => u.Key == c.Key)).ToList();
          if (same.Count == 0) { match.Status = "Identificativi discordanti"; return match; }
          match.Candidates = same;
        }
        if (match.Candidates.Count == 0) { match.Method = "GUID IFC non trovato: verificare modello, revisione e impostazioni di esportazione"; return match; }
      } else if (revitTag && component.AuthoringToolId != "") {
        match.Candidates = Get(uniqueIds, component.AuthoringToolId); match.Method = "UniqueId Revit";
        // Numeric IDs are tried only after the UniqueId finds nothing, and only for a positive
        // long; the invariant-culture string normalises the input, so 007 is looked up as 7.
        long id; if (match.Candidates.Count == 0 && long.TryParse(component.AuthoringToolId, out id) && id > 0) {
          if (!explicitModel) { match.Status = "Riferimento insufficiente"; match.Method = "Solo ID numerico: manca un GUID IFC o UniqueId verificabile. L'ID potrebbe appartenere a un altro modello."; return match; }
          match.Candidates = Get(ids, id.ToString(CultureInfo.InvariantCulture)); match.Method = "ID Revit nel modello associato dall'utente (verificare la revisione)";
        }
      } else { match.Status = "Riferimento insufficiente"; match.Method = "Nessun GUID IFC o identificativo Revit verificabile"; return match; }
      // One candidate gives Riconosciuto, several give Ambiguo, none gives Non trovato.
      match.Status = match.Candidates.Count == 1 ? "Riconosciuto" : match.Candidates.Count > 1 ? "Ambiguo" : "Non trovato";
      if (match.Candidates.Count > 1) match.Method += "; piu' corrispondenze: identificativo non univoco";
      return match;
    }
  }
}
