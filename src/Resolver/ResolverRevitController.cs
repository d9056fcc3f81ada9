/*
 * Connects a ResolverPanel to one open Revit document and recognizes the loaded BCF package's
 * components in that model. Start builds a match index and an iterator over the model's elements.
 * A WinForms timer then has Tick advance that iterator in slices of about 50 ms, so Revit's UI
 * keeps responding. Complete resolves every component against the index and hands the results to
 * the panel. A model stamp, built from the document version and a process-wide change counter,
 * lets Complete rescan when the model changed mid-scan and lets Restore reuse saved matches only
 * for an unchanged model. Dispose detaches what the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace VALVINO.Resolver {
  sealed class ResolverRevitController : IDisposable {
    readonly ResolverPanel panel;
    readonly Document document;
    readonly UIApplication application;
    /// <summary>
    /// Tick stops this timer while it works and restarts it afterwards, so work slices never
    /// overlap.
    /// </summary>
    readonly Timer timer = new Timer { Interval = 15 };
    /// <summary>
    /// Non-null only while a scan is running; Tick and Cancel use it to tell a running scan from an
    /// idle controller.
    /// </summary>
    IEnumerator<int> scan;
    ResolverMatchIndex index;
    List<BcfComponent> components;
    int scanned, errors;
    bool disposed;
    string scanStamp;
    readonly ResolverModelOrigins modelOrigins;
    /// <summary>
    /// Random once per process, so a modified-document stamp from one Revit session can never equal
    /// one from another.
    /// </summary>
    static readonly string ProcessSession = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Gives each unsaved document one stable random id for as long as the document object lives,
    /// without keeping the document alive.
    /// </summary>
    static readonly ConditionalWeakTable<Document, SessionIdentity> UnsavedIdentities = new ConditionalWeakTable<Document, SessionIdentity>();
    readonly string currentModelIdentity;
    /// <summary>
    /// Shared by all controllers: the DocumentChanged handler is attached once per process and
    /// bumps the counter for a change in any document.
    /// </summary>
    static bool tracking;
    static long changeGeneration;

    public ResolverRevitController(ResolverPanel panel, Document document, UIApplication application) {
      this.panel = panel; this.document = document; this.application = application;
      if (!tracking) {
        application.Application.DocumentChanged += delegate { changeGeneration++; };
        tracking = true;
      }
      panel.GetModelStamp = Stamp;
      panel.RestoreMatches = Restore;
      // Computed once here, before the session store and origin records that are keyed by it are
      // created.
      currentModelIdentity = ModelIdentity();
      modelOrigins = new ResolverModelOrigins(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALVINO BIM Composer", "Resolver", "ModelOrigins", application.Application.VersionNumber));
      panel.ResolveOrigins = ResolveOrigins;
      panel.ConfigureSession(new ResolverSessionStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALVINO BIM Composer", "Resolver"), currentModelIdentity));
      panel.ScanRequested += Start;
      panel.CancelRequested += Cancel;
      panel.LocateRequested += Locate;
      timer.Tick += Tick;
    }
    /// <summary>
    /// Cloud models are identified by project and model GUID, and workshared attached models by
    /// their central path. Otherwise the local PathName is used, and an unsaved document gets its
    /// per-document session id. The path is upper-cased, so "c:\a.rvt" and "C:\A.rvt" give the same
    /// identity, e.g. "version|C:\A.RVT|projectInfoUniqueId".
    /// </summary>
    string ModelIdentity() {
      string path = document.PathName;
      if (document.IsModelInCloud) {
        ModelPath cloud = document.GetCloudModelPath();
        path = "cloud:" + cloud.GetProjectGUID().ToString() + ":" + cloud.GetModelGUID().ToString();
      }
      else if (document.IsWorkshared && !document.IsDetached) {
        ModelPath central = document.GetWorksharingCentralModelPath();
        if (central != null) path = ModelPathUtils.ConvertModelPathToUserVisiblePath(central);
      }
      if (string.IsNullOrEmpty(path)) path = "unsaved:" + UnsavedIdentities.GetValue(document, delegate { return new SessionIdentity(); }).Value;
      return application.Application.VersionNumber + "|" + path.ToUpperInvariant() + "|" + document.ProjectInformation?.UniqueId;
    }
    /// <summary>
    /// The stamp is VersionGUID|NumberOfSaves|saved for an unmodified document. For a modified one
    /// the last part becomes the process id plus the change counter, so every edit gives a new
    /// stamp. Any failure yields null, which makes Restore refuse and makes Complete skip its
    /// change check.
    /// </summary>
    string Stamp() {
      try {
        using (DocumentVersion version = Document.GetDocumentVersion(document))
          return version.VersionGUID.ToString() + "|" + version.NumberOfSaves.ToString() + "|" + (document.IsModified ? ProcessSession + ":" + changeGeneration.ToString() : "saved");
      }
      catch { return null; }
    }
    /// <summary>
    /// Invariant culture keeps the id text free of locale digit grouping, so it compares equal to
    /// stored and BCF ids.
    /// </summary>
    static string Id(ElementId id) { return id.Value.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// A partial recognition is resolved against an empty record list. A complete one goes through
    /// modelOrigins.Update, with a flag that is true only for a saved, unmodified document that has
    /// a stamp and a file path or cloud location.
    /// </summary>
    ResolverOriginSnapshot ResolveOrigins(BcfPackage package, Dictionary<string, ResolverMatch> results, bool complete) {
      if (!complete) return ResolverModelOrigins.Resolve(currentModelIdentity, document.Title, results, new ResolverOriginRecord[0]);
      string stamp = Stamp();
      bool current = !document.IsModified && !string.IsNullOrEmpty(stamp) && (!string.IsNullOrEmpty(document.PathName) || document.IsModelInCloud);
      return modelOrigins.Update(Path.GetFileName(package.SourcePath), currentModelIdentity, document.Title, stamp, results, current);
    }
    /// <summary>
    /// The type is the element itself when it is an ElementType, otherwise its type element.
    /// Without a type, FamilyType falls back to the element's name.
    /// </summary>
    ResolverCandidate Candidate(Element element) {
      ElementType type = element as ElementType ?? document.GetElement(element.GetTypeId()) as ElementType;
      return new ResolverCandidate {
        Id = Id(element.Id), UniqueId = element.UniqueId, Model = document.Title + " (corrente)", Key = "host:" + element.UniqueId,
        Category = element.Category?.Name ?? "", FamilyType = type == null ? element.Name : type.FamilyName + " / " + type.Name,
        Target = new ResolverRevitTarget { ElementId = element.Id, UniqueId = element.UniqueId }
      };
    }
    /// <summary>
    /// All or nothing: any failed check or exception returns null rather than a partial result.
    /// Recognition must have completed, and the saved stamp must equal the current one.
    /// </summary>
    Dictionary<string, ResolverMatch> Restore(ResolverSession state) {
      if (!state.RecognitionComplete || string.IsNullOrEmpty(state.Stamp) || state.Stamp != Stamp()) return null;
      try {
        var current = new HashSet<string>(panel.AllComponents.Select(c => c.Key), StringComparer.Ordinal);
        // Equal counts plus every saved key present mean the saved key set matches the panel's.
        // Duplicate saved keys make restored.Add throw, and that also ends in null.
        if (state.Matches.Count != current.Count || state.Matches.Any(m => !current.Contains(m.Key))) return null;
        var restored = new Dictionary<string, ResolverMatch>(StringComparer.Ordinal);
        foreach (var match in state.Matches) {
          var item = new ResolverMatch { Status = match.Status, Method = match.Method };
          foreach (var saved in match.Candidates) {
            Element element = string.IsNullOrEmpty(saved.UniqueId) ? null : document.GetElement(saved.UniqueId);
            // A candidate counts only if its UniqueId still resolves to an element with the same
            // id text; a reused or changed id rejects the whole restore.
            if (element == null || Id(element.Id) != saved.Id) return null;
            item.Candidates.Add(Candidate(element));
          }
          restored.Add(match.Key, item);
        }
        return restored;
      }
      catch { return null; }
    }

    /// <summary>
    /// Stop first discards any running scan, so a new request always restarts from scratch.
    /// </summary>
    void Start() {
      Stop();
      if (panel.Package == null || disposed) return;
      panel.ClearMatches();
      components = panel.AllComponents.ToList();
      // With no components, an empty result is published at once as complete, and no timer is
      // started.
      if (components.Count == 0) { panel.SetMatches(new Dictionary<string, ResolverMatch>(), "BCF importato: nessun componente selezionato nelle segnalazioni.", true); return; }
      // The stamp is captured before scanning so that Complete can detect edits made while the
      // scan ran.
      index = new ResolverMatchIndex(); scanned = errors = 0; scanStamp = Stamp(); scan = Scan().GetEnumerator();
      panel.SetBusy(true, "Riconoscimento nel modello corrente...", 0); timer.Start();
    }
    IEnumerable<int> Scan() {
      FilteredElementCollector elements = new FilteredElementCollector(document).WhereElementIsNotElementType();
      // At least 1, so the percentage below never divides by zero on an empty model.
      int total = Math.Max(1, elements.GetElementCount());
      // Empty strings are excluded, so elements without an IFC GUID never match components that
      // lack one.
      HashSet<string> guids = new HashSet<string>(components.Select(c => c.IfcGuid).Where(s => s != ""), StringComparer.Ordinal);
      HashSet<string> authoringToolIds = new HashSet<string>(components.Select(c => c.AuthoringToolId).Where(s => s != ""), StringComparer.Ordinal);
      foreach (Element element in elements) {
        scanned++;
        try {
          if (!element.IsValidObject || element.Category == null) continue;
          ElementType type = document.GetElement(element.GetTypeId()) as ElementType;
          string guid = element.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString() ?? "";
          // The authoring-tool id is compared with the element id in invariant culture, so digit
          // grouping or locale never affects matching, and with the element's UniqueId.
          string idText = element.Id.Value.ToString(CultureInfo.InvariantCulture);
          if (guids.Contains(guid) || authoringToolIds.Contains(idText) || authoringToolIds.Contains(element.UniqueId)) index.AddHost(element, type, guid, idText);
          FamilyInstance instance = element as FamilyInstance;
          if (instance != null) {
            // Sub-components of family instances are matched the same three ways but recorded
            // under their parent; ids of zero or below are skipped.
            foreach (ElementId childId in instance.GetSubComponentIds()) {
              Element child = document.GetElement(childId);
              if (child == null || child.Id.Value <= 0) continue;
              string childGuid = child.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString() ?? "";
              string childIdText = child.Id.Value.ToString(CultureInfo.InvariantCulture);
              if (guids.Contains(childGuid) || authoringToolIds.Contains(childIdText) || authoringToolIds.Contains(child.UniqueId)) index.AddSub(element, child.Id, childGuid, childIdText);
            }
          }
          // Every element without an IFC GUID is also added as a fallback, whether or not it
          // matched above.
          if (guid == "") index.AddFallback(element, type);
        }
        catch { errors++; }
        // Progress is yielded every 20 elements, e.g. 500 of 1000 elements gives 50.
        if (scanned % 20 == 0) yield return Math.Min(100, scanned * 100 / total);
      }
      yield return 100;
    }
    void Tick(object sender, EventArgs args) {
      if (scan == null) return; timer.Stop();
      try {
        Stopwatch stopwatch = Stopwatch.StartNew(); int percent = 0;
        // Runs MoveNext until 50 ms elapse; the percent shown is the last value yielded in this
        // slice.
        while (stopwatch.ElapsedMilliseconds < 50) { if (!scan.MoveNext()) { Complete(); return; } percent = scan.Current; }
        panel.SetBusy(true, "Modello corrente: " + scanned.ToString("N0") + " elementi letti | " + percent.ToString() + "%", percent); timer.Start();
      }
      catch (Exception error) { Stop(); panel.ClearMatches(); panel.SetBusy(false, "Riconoscimento interrotto: nessun risultato parziale utilizzabile.", 0); panel.Error(error.Message); }
    }
    void Complete() {
      Stop();
      // If the model changed since Start, recognition restarts rather than publishing matches from
      // an outdated model.
      if (scanStamp != null && scanStamp != Stamp()) { Start(); return; }
      // Each component is resolved once by its Key; a duplicate Key makes ToDictionary throw,
      // which Tick's handler reports.
      Dictionary<string, ResolverMatch> results = components.ToDictionary(c => c.Key, c => index.Resolve(c, false), StringComparer.Ordinal);
      int found = results.Values.Count(m => m.Found != null);
      string suffix = (errors > 0 ? " | " + errors.ToString() + " elementi non leggibili" : "") + (panel.Package.Warnings.Count > 0 ? " | " + panel.Package.Warnings.Count.ToString() + " avvisi BCF" : "");
      // The final flag is true only when no element failed to read.
      panel.SetMatches(results, panel.Package.FileName + " | BCF " + panel.Package.Version + " | " + panel.Package.Topics.Count.ToString() + " segnalazioni | " + found.ToString() + "/" + results.Count.ToString() + " riferimenti riconosciuti nel modello corrente" + suffix, errors == 0);
    }
    /// <summary>
    /// Only acts during a scan, and clears matches so nothing partial is left showing.
    /// </summary>
    void Cancel() {
      if (scan == null) return;
      Stop(); panel.ClearMatches(); panel.SetBusy(false, "Riconoscimento sospeso; riprendera' all'apertura della tab.", 0);
    }
    /// <summary>
    /// Disposing the iterator ends Scan where it was paused; setting scan to null marks the
    /// controller idle.
    /// </summary>
    void Stop() { timer.Stop(); scan?.Dispose(); scan = null; }
    /// <summary>
    /// Refuses unless the active document is the scanned one. If any candidate no longer resolves
    /// to an element with the same UniqueId, nothing is selected and recognition restarts.
    /// </summary>
    void Locate(List<ResolverCandidate> candidates, bool focus) {
      if (application.ActiveUIDocument == null || !application.ActiveUIDocument.Document.Equals(document)) { panel.Error("Il documento attivo non corrisponde al modello analizzato."); return; }
      try {
        List<ElementId> elementIds = new List<ElementId>();
        foreach (ResolverCandidate candidate in candidates) {
          ResolverRevitTarget target = candidate.Target as ResolverRevitTarget;
          Element element = target == null ? null : document.GetElement(target.ElementId);
          if (element == null || element.UniqueId != target.UniqueId) { Start(); panel.Error("Elemento modificato o eliminato. Riconoscimento in aggiornamento."); return; }
          elementIds.Add(element.Id);
        }
        application.ActiveUIDocument.Selection.SetElementIds(elementIds);
        application.ActiveUIDocument.RefreshActiveView();
      }
      catch (Exception error) { panel.Error("Impossibile selezionare gli elementi: " + error.Message); }
    }
    /// <summary>
    /// Idempotent; unhooking the panel events and callbacks keeps the panel from calling into a
    /// disposed controller.
    /// </summary>
    public void Dispose() {
      if (disposed) return; disposed = true; Stop(); timer.Dispose();
      panel.ScanRequested -= Start; panel.CancelRequested -= Cancel; panel.LocateRequested -= Locate;
      panel.GetModelStamp = null; panel.RestoreMatches = null; panel.ResolveOrigins = null;
    }

    /// <summary>
    /// A new random id per instance; ModelIdentity creates one per unsaved document through
    /// UnsavedIdentities.
    /// </summary>
    sealed class SessionIdentity { public readonly string Value = Guid.NewGuid().ToString("N"); }
  }
}
