/*
 * Builds Italian-language diagnoses for BCF topics: a title, a clash scope, the models where the
 * fix can be made, and evidence text. ForComponent judges one component from its match and origin.
 * Create deduplicates a topic's selected components and gets each origin from getOrigin or from
 * the match delegate. It then classifies the clash by the models those origins name, and finally
 * replaces Context with the list of destinations.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace VALVINO.Resolver {
  internal sealed class ResolverDiagnosis {
    static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Matches whole words only, ignoring case, so "Clashes" counts but "Clashing" does not; Create
    /// tests it against the topic type plus title.
    /// </summary>
    static readonly Regex Clash = new Regex(@"\b(clash|clashes|collision|collisione|interferenza|interferenze)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string Title, Context = "", Evidence = "";
    public bool CanResolveInCurrent;

    public string ResolutionStatus { get { return CanResolveInCurrent ? "Risolvibile nel modello corrente" : "Non risolvibile nel modello corrente"; } }
    public string Summary { get { return Title + (Context == "" ? "" : " | " + Context); } }
    public ResolverClashScope Scope;

    /// <summary>
    /// Collapses whitespace runs, line breaks included, to one space and trims; null gives an empty
    /// string.
    /// </summary>
    internal static string OneLine(string value) { return Spaces.Replace(value ?? "", " ").Trim(); }
    internal static string ModelName(BcfModelReference model) {
      var name = model.FileName;
      if (string.IsNullOrWhiteSpace(name)) { Uri parsed; name = Uri.TryCreate(model.Reference, UriKind.Absolute, out parsed) ? Uri.UnescapeDataString(parsed.AbsolutePath) : model.Reference; }
      name = OneLine((name ?? "").Replace('\\', '/').Split('/').Last());
      if (name.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
      return name == "" && model.IfcProject != "" ? "IFC " + model.IfcProject : name;
    }

    /// <summary>
    /// Resolvable in the current model needs exactly one recognised candidate and an origin that is
    /// not Conflicting. Failing that, the destination is the component's declared model, then an
    /// external origin's model name.
    /// </summary>
    internal static ResolverDiagnosis ForComponent(BcfTopic topic, BcfComponent component, ResolverMatch match, ResolverComponentOrigin origin) {
      var diagnosis = new ResolverDiagnosis { Title = OneLine(topic != null ? topic.Title : null), CanResolveInCurrent = match != null && match.Found != null && (origin == null || origin.Kind != ResolverOriginKind.Conflicting) };
      string destination = "da identificare";
      if (diagnosis.CanResolveInCurrent) destination = "corrente";
      else if ((origin == null || origin.Kind != ResolverOriginKind.Conflicting) && !string.IsNullOrWhiteSpace(component.DeclaredModel)) {
        destination = ModelName(new BcfModelReference { FileName = component.DeclaredModel });
        diagnosis.Evidence = "Modello IFC dichiarato per questo GUID nei metadati VALVINO del BCF: " + component.DeclaredModel + ".";
      }
      else if (origin != null && origin.Kind == ResolverOriginKind.External && !string.IsNullOrWhiteSpace(origin.ModelName)) destination = OneLine(origin.ModelName);
      diagnosis.Context = "Risolvibile nel modello " + destination;
      // Joins the declared-model note, the origin evidence and the match status (or a placeholder
      // when there is none) with CRLF.
      diagnosis.Evidence = diagnosis.Evidence + "\r\n" + (origin == null ? null : origin.Evidence) + "\r\n" + ((match == null ? null : match.Status) ?? "Da analizzare");
      return diagnosis;
    }

    public static ResolverDiagnosis Create(BcfTopic topic, Func<BcfComponent,ResolverMatch> match, Func<BcfComponent, ResolverComponentOrigin> getOrigin = null) {
      var diagnosis = new ResolverDiagnosis { Title = OneLine(topic != null ? topic.Title : null) };
      if (topic == null) return diagnosis;
      // Only components with role Selezionato are judged, and duplicates by Key keep their first
      // occurrence, so origins below stays index-aligned with comps.
      var comps = topic.Components.Where(c => c.Role == "Selezionato").GroupBy(c => c.Key).Select(g => g.First()).ToList();
      var origins = comps.Select(c => {
        // A null origin from getOrigin becomes a fresh one; without getOrigin, only a found match
        // yields a Current origin keyed by the found element.
        if (getOrigin != null) return getOrigin(c) ?? new ResolverComponentOrigin();
        var found = match(c) != null ? match(c).Found : null;
        return found != null ? new ResolverComponentOrigin { Kind = ResolverOriginKind.Current, ModelId = "current", ModelName = "Corrente", ElementKey = found.Key } : new ResolverComponentOrigin();
      }).ToList();
      // Membership is settled only with at least two components, every origin Current or External,
      // and at least two distinct element keys, so two components resolving to the same element
      // fall to the Unknown branch.
      bool originsKnown = comps.Count >= 2 && origins.All(o => o.Kind == ResolverOriginKind.Current || o.Kind == ResolverOriginKind.External) && origins.Select(o => o.ElementKey).Distinct(StringComparer.Ordinal).Count() >= 2;
      var knownModels = origins.Where(o => o.Kind == ResolverOriginKind.Current || o.Kind == ResolverOriginKind.External).GroupBy(o => o.ModelId, StringComparer.Ordinal).Select(g => g.First()).ToList();
      bool current = origins.Any(o => o.Kind == ResolverOriginKind.Current);
      // The index i works because origins was built from comps in the same order.
      diagnosis.CanResolveInCurrent = comps.Where((c, i) => origins[i].Kind == ResolverOriginKind.Current).Any(c => match(c) != null && match(c).Found != null);
      var nonCurrentExternals = knownModels.Where(o => o.Kind == ResolverOriginKind.External).ToList();
      // Branches are tried in order: for example, origins Current plus an External model named MEP
      // give CurrentAndExternal with Corrente VS MEP; external models are counted after grouping
      // by ModelId.
      if(!Clash.IsMatch(topic.Type + " " + topic.Title)) diagnosis.Scope=ResolverClashScope.NotClash;
      else if (originsKnown && current && nonCurrentExternals.Count == 0) { diagnosis.Scope=ResolverClashScope.InternalCurrent; diagnosis.Context="Interna al modello corrente"; }
      else if (originsKnown && current) { diagnosis.Scope=ResolverClashScope.CurrentAndExternal; diagnosis.Context="Corrente VS "+string.Join(" VS ", nonCurrentExternals.Select(o=>OneLine(o.ModelName))); }
      else if (originsKnown && knownModels.Count==1) { diagnosis.Scope=ResolverClashScope.InternalExternal; diagnosis.Context="Interna al modello esterno: "+OneLine(knownModels[0].ModelName); }
      else if (originsKnown && knownModels.Count>1) { diagnosis.Scope=ResolverClashScope.BetweenExternal; diagnosis.Context="Tra modelli esterni: "+string.Join(" VS ", knownModels.Select(o=>OneLine(o.ModelName))); }
      else { diagnosis.Scope=ResolverClashScope.Unknown; diagnosis.Context=current ? "Coinvolge il corrente; altre appartenenze non determinabili" : "Appartenenza non determinabile"; }
      // Evidence captures the scope Context before Context is replaced below with the destination
      // list.
      diagnosis.Evidence = diagnosis.Context + "\r\n" + string.Join(Environment.NewLine, origins.Select(o => o.Evidence).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct())
        + "\r\nRisolvibile indica un modello con elementi della segnalazione identificati: la correzione resta da effettuare e verificare. Gli ID Revit sono disponibili soltanto per elementi riconosciuti nel modello corrente.";
      var destinations = new List<string>();
      if (diagnosis.CanResolveInCurrent) destinations.Add("corrente");
      // External names are deduplicated ignoring case, and an empty name gets a placeholder label.
      destinations.AddRange(nonCurrentExternals.Select(o=>OneLine(o.ModelName)).Select(n=>n==""?"esterno non nominato":n).Distinct(StringComparer.OrdinalIgnoreCase));
      diagnosis.Context = "Risolvibile nel modello " + (destinations.Count==0 ? "da identificare" : string.Join(", ", destinations));
      if (origins.Any(o => o.Kind == ResolverOriginKind.Unknown || o.Kind == ResolverOriginKind.Conflicting) || comps.Count == 0) diagnosis.Evidence += "\r\nAppartenenze mancanti o ambigue: nessun modello non verificato viene indicato come destinazione della correzione.";
      // Models declared at topic level go into the evidence only, never into the destinations.
      var declared = topic.Models.Select(ModelName).Where(n => n != "").Distinct(StringComparer.OrdinalIgnoreCase).ToList();
      if (declared.Count > 0) diagnosis.Evidence += "\r\nIFC dichiarati nel BCF (non prova di appartenenza dei singoli componenti): " + string.Join("; ", declared);
      return diagnosis;
    }
  }
}
