/*
 * Finds and writes Revit element parameters for calculated values such as weights, text and
 * coordinate pairs, and tallies the outcome of a batch of writes. Each writer resolves a parameter
 * by name only when exactly one distinct parameter answers it. It then checks that the parameter
 * is a writable user parameter of a suitable storage type, and skips the Set call when the stored
 * value already equals the new one. Failures return false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;

namespace VALVINO
{
  /// <summary>
  /// Written and Skipped are counters filled by callers. Reasons deduplicates messages, and
  /// Description lists at most five of them in the set's enumeration order.
  /// </summary>
  sealed class CalculationBatchResult
  {
    public int Written;
    public int Skipped;
    public readonly HashSet<string> Reasons = new HashSet<string>();
    public string Description
    {
      get
      {
        return "Aggiornati: " + Written + "; non aggiornati: " + Skipped
          + (Reasons.Count == 0 ? "" : "\n" + string.Join("\n", Reasons.Take(5)));
      }
    }
  }

  static class RevitCalculationParameters
  {
    /// <summary>
    /// Joins the element id and parameter id with a slash; used to tell whether two Parameter
    /// objects refer to the same parameter.
    /// </summary>
    public static string Identity(Parameter p)
    {
      return p.Element.Id.Value.ToString(CultureInfo.InvariantCulture)
        + "/" + p.Id.Value.ToString(CultureInfo.InvariantCulture);
    }

    public static Parameter Resolve(Element element, string name)
    {
      if (element == null || !element.IsValidObject || string.IsNullOrWhiteSpace(name)) {
        return null;
      }
      try
      {
        // GetParameters can return several parameters with one name. Duplicates of the same
        // identity count once, and any remaining ambiguity returns null instead of picking one; an
        // API exception also gives null.
        List<Parameter> exact = element.GetParameters(name)
          .Where(p => p != null && p.Definition != null).GroupBy(Identity)
          .Select(g => g.First()).ToList();
        return exact.Count == 1 ? exact[0] : null;
      }
      catch { return null; }
    }

    public static bool IsUserParameter(Parameter p)
    {
      // Requires a writable parameter that is either shared or has a positive id, which excludes
      // built-in parameters, whose ids are negative.
      return p != null && !p.IsReadOnly && (p.IsShared || p.Id.Value > 0);
    }

    public static bool IsWeightTarget(Parameter p)
    {
      if (!IsUserParameter(p)) {
        return false;
      }
      try
      {
        if (p.StorageType == StorageType.String) {
          return true;
        }
        ForgeTypeId type = p.Definition.GetDataType();
        if (p.StorageType == StorageType.Integer) {
          return type == SpecTypeId.Int.Integer;
        }
        // Doubles qualify when they are plain numbers, or when the spec is measurable and accepts
        // kilograms as a unit, as a mass spec does.
        return p.StorageType == StorageType.Double &&
          (type == SpecTypeId.Number || (UnitUtils.IsMeasurableSpec(type)
          && UnitUtils.GetValidUnits(type).Any(
            u => u == UnitTypeId.Kilograms)));
      }
      catch { return false; }
    }

    public static bool TryWriteWeight(Element element, string name,
      string display, double kg)
    {
      return TryWriteWeight(Resolve(element, name), display, kg);
    }

    internal static bool TryWriteWeight(Parameter p, string display, double kg)
    {
      // Negative weights and values failing WeightDensity.Finite are refused before any write.
      if (!IsWeightTarget(p) || !WeightDensity.Finite(kg) || kg < 0) {
        return false;
      }
      try
      {
        if (p.StorageType == StorageType.String) {
          string text = (display ?? "").Trim();
          if (text == "") {
            // Without display text, the weight is written in the round-trip format of the current
            // culture, and a kg suffix is added unless already present. Example: 12.5 in an
            // Italian culture gives 12,5 kg.
            text = kg.ToString("R", CultureInfo.CurrentCulture);
          }
          if (!text.EndsWith(" kg", StringComparison.OrdinalIgnoreCase)) {
            text += " kg";
          }
          return p.AsString() == text || p.Set(text);
        }
        if (p.StorageType == StorageType.Integer) {
          double rounded = Math.Round(kg, 0);
          // Rounded weights above int.MaxValue are refused so the cast cannot overflow.
          return rounded <= int.MaxValue
            && ((p.HasValue && p.AsInteger() == (int)rounded) || p.Set((int)rounded));
        }
        // A Number parameter stores kilograms as given; a measurable spec takes the value
        // converted from kilograms to Revit internal units.
        double value = p.Definition.GetDataType() == SpecTypeId.Number
          ? kg : UnitUtils.ConvertToInternalUnits(kg, UnitTypeId.Kilograms);
        // Comparing first avoids a Set when the stored value already matches, and still reports
        // success.
        return (p.HasValue && p.AsDouble() == value) || p.Set(value);
      }
      catch { return false; }
    }

    public static bool IsTextTarget(Parameter p)
    {
      return IsUserParameter(p) && p.StorageType == StorageType.String;
    }

    public static bool TryWriteText(Element element, string name, string value)
    {
      Parameter p = Resolve(element, name);
      if (!IsTextTarget(p)) {
        return false;
      }
      try { return p.AsString() == (value ?? "") || p.Set(value ?? ""); }
      catch { return false; }
    }

    public static bool TryWriteCoordinatePair(Document document, Element element,
      string eastName, string east, string northName, string north, out string reason)
    {
      reason = "Parametri delle coordinate mancanti, ambigui o non modificabili.";
      Parameter eastParameter = Resolve(element, eastName);
      Parameter northParameter = Resolve(element, northName);
      if (!IsTextTarget(eastParameter) || !IsTextTarget(northParameter)
        || string.IsNullOrWhiteSpace(east) || string.IsNullOrWhiteSpace(north)) {
        return false;
      }
      // If both names resolved to one parameter, one coordinate would overwrite the other, so that
      // case is refused.
      if (Identity(eastParameter) == Identity(northParameter)) {
        reason = "Est/Ovest e Nord/Sud richiedono due parametri distinti.";
        return false;
      }
      // The subtransaction makes the pair all-or-nothing; it must run inside a transaction already
      // open on document.
      using (SubTransaction sub = new SubTransaction(document))
      {
        try
        {
          if (sub.Start() != TransactionStatus.Started) {
            return false;
          }
          // The north value is written only if the east write succeeded; a false from either Set
          // returns the default reason.
          bool first = eastParameter.AsString() == east || eastParameter.Set(east);
          bool both = first && (northParameter.AsString() == north || northParameter.Set(north));
          if (first && both && sub.Commit() == TransactionStatus.Committed) {
            reason = "";
            return true;
          }
        }
        catch { reason = "Scrittura coordinate non riuscita; nessuna delle due coordinate e stata salvata."; }
        finally
        {
          // Any path that did not commit rolls back here, undoing an east value already written.
          if (sub.GetStatus() == TransactionStatus.Started) {
            sub.RollBack();
          }
        }
      }
      return false;
    }
  }
}
