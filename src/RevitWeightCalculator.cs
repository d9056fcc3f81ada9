/*
 * Computes an element's weight per material from the volume Revit reports for each material and a
 * density resolved by material name. Calculate walks the distinct material ids and passes each
 * positive volume to AddPart, which converts it to cubic meters and multiplies by the density.
 * Unreadable materials, invalid volumes and missing densities are collected as text issues. When
 * no part results and the element has exactly one readable material, a caller-supplied fallback
 * volume may stand in. ElementWeightResult sums the parts and counts as Complete only with no
 * issues and a positive, finite total.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALVINO;

internal sealed class MaterialWeightPart
{
    public string MaterialName = null!;
    public double VolumeM3;
    public double DensityKgM3;
    public double WeightKg;
    public bool HasDensity;
}

internal sealed class ElementWeightResult
{
    public readonly List<MaterialWeightPart> Parts = new();
    public readonly List<string> Issues = new();
    public bool UsedFallback;
    public double VolumeM3 => Parts.Sum(p => p.VolumeM3);
    public double WeightKg => Parts.Sum(p => p.WeightKg);
    /// <summary>
    /// Because a missing density always adds an issue, any part with zero weight makes the whole
    /// result incomplete.
    /// </summary>
    public bool Complete => Issues.Count == 0 && Parts.Count > 0 && WeightDensity.Finite(WeightKg) && WeightKg > 0;
}

internal static class RevitWeightCalculator
{
    public static ElementWeightResult Calculate(Document doc, Element element, IDictionary<string, double> densities,
        Func<double?>? fallbackVolume)
    {
        var result = new ElementWeightResult();
        var retrievedMaterials = new List<Material>();
        var volumeIssues = new List<string>();
        try
        {
            // Passing false leaves paint materials out; ids are deduplicated by numeric value,
            // keeping the first, so no material is counted twice.
            var ids = element.GetMaterialIds(false).GroupBy(id => id.Value).Select(group => group.First()).ToList();
            foreach (var id in ids)
            {
                if (doc.GetElement(id) is not Material material)
                {
                    result.Issues.Add("Materiale non leggibile: " + id.Value);
                    continue;
                }
                retrievedMaterials.Add(material);
                double internalVolume;
                // A volume that cannot be read goes to volumeIssues rather than Issues, so a
                // successful fallback below can discard it.
                try { internalVolume = element.GetMaterialVolume(id); }
                catch
                {
                    volumeIssues.Add("Volume non disponibile: " + material.Name);
                    continue;
                }
                // A volume of exactly zero adds neither a part nor an issue.
                if (!WeightDensity.Finite(internalVolume) || internalVolume < 0)
                    result.Issues.Add("Volume non valido: " + material.Name);
                else if (internalVolume > 0)
                    AddPart(result, material.Name, internalVolume, densities);
            }

            // The fallback is tried only when nothing else went wrong and there is a single
            // material, since a total volume cannot be split among several. fallbackVolume is
            // called only after the earlier conditions hold, and its value must be in internal
            // units because AddPart converts it.
            if (result.Parts.Count == 0 && ids.Count == 1 && retrievedMaterials.Count == 1
                && result.Issues.Count == 0 && fallbackVolume != null
                && fallbackVolume() is { } fallback && WeightDensity.Finite(fallback) && fallback > 0)
            {
                AddPart(result, retrievedMaterials[0].Name, fallback, densities);
                result.UsedFallback = true;
                volumeIssues.Clear();
            }

            result.Issues.AddRange(volumeIssues);
            if (result.Parts.Count == 0)
                result.Issues.Add(retrievedMaterials.Count > 1
                    ? "Volumi per materiale non disponibili; il volume totale non puo essere assegnato al primo materiale."
                    : "Volume o materiale non disponibile.");
            if (!WeightDensity.Finite(result.WeightKg) || !WeightDensity.Finite(result.VolumeM3))
                result.Issues.Add("Risultato numerico non valido.");
        }
        catch (Exception ex)
        {
            // Any other exception becomes one issue, and parts added before it stay in the result.
            result.Issues.Add("Calcolo non completato: " + ex.Message);
        }
        return result;
    }

    private static void AddPart(ElementWeightResult result, string name, double internalVolume,
        IDictionary<string, double> densities)
    {
        // When TryResolve fails, the part is still recorded with its volume and zero weight, and
        // an issue is added below.
        var hasDensity = WeightDensity.TryResolve(name, densities, out var density);
        // Revit's internal volume unit is cubic feet; for example, 1 cubic foot is about 0.0283
        // m³, which gives about 68 kg at a density of 2400 kg/m³.
        var volume = UnitUtils.ConvertFromInternalUnits(internalVolume, UnitTypeId.CubicMeters);
        if (!WeightDensity.Finite(volume) || volume <= 0)
        {
            result.Issues.Add("Volume non valido: " + name);
            return;
        }
        result.Parts.Add(new MaterialWeightPart
        {
            MaterialName = name,
            VolumeM3 = volume,
            DensityKgM3 = hasDensity ? density : 0,
            HasDensity = hasDensity,
            WeightKg = hasDensity ? volume * density : 0
        });
        if (!hasDensity) result.Issues.Add("Densita mancante o ambigua: " + name);
    }
}
