/*
 * Converts a Revit parameter into an IdsProperty that IDS checks can compare, settling its
 * reported IFC data type, whether that type is verified, and a number in SI or project units. Read
 * first rejects declared IFC types outside the supported lists, then branches on storage type:
 * strings keep their text, integers become booleans or integers, and doubles are converted from
 * Revit internal units through a unit taken from SiUnits or the project settings, or kept raw when
 * unitless. Any case it cannot resolve returns early with an Uncertainty message and no number.
 * Reflected unit lookups and per-spec valid-unit lists are cached in two static dictionaries
 * shared by all calls.
 */
using Autodesk.Revit.DB;
using VALVINO.Ids;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace VALVINO;

internal static class RevitIdsPropertyReader
{
    /// <summary>
    /// Maps each supported IFC measure type to the name of a UnitTypeId property. Order matters,
    /// because Read takes the first entry whose unit is valid for a spec as that spec's native SI
    /// pair, so for a length spec IFCLENGTHMEASURE wins over the positive and non-negative
    /// variants.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] SiUnits =
    {
        Pair("IFCLENGTHMEASURE", "Meters"), Pair("IFCPOSITIVELENGTHMEASURE", "Meters"), Pair("IFCNONNEGATIVELENGTHMEASURE", "Meters"),
        Pair("IFCAREAMEASURE", "SquareMeters"), Pair("IFCVOLUMEMEASURE", "CubicMeters"),
        Pair("IFCPLANEANGLEMEASURE", "Radians"), Pair("IFCPOSITIVEPLANEANGLEMEASURE", "Radians"),
        Pair("IFCMASSMEASURE", "Kilograms"), Pair("IFCFORCEMEASURE", "Newtons"), Pair("IFCPRESSUREMEASURE", "Pascals"),
        Pair("IFCMASSDENSITYMEASURE", "KilogramsPerCubicMeter"), Pair("IFCTHERMALTRANSMITTANCEMEASURE", "WattsPerSquareMeterKelvin"),
        Pair("IFCELECTRICCURRENTMEASURE", "Amperes"), Pair("IFCTHERMODYNAMICTEMPERATUREMEASURE", "Kelvin"),
        Pair("IFCFREQUENCYMEASURE", "Hertz"), Pair("IFCPOWERMEASURE", "Watts"), Pair("IFCTIMEMEASURE", "Seconds"),
        Pair("IFCLINEARVELOCITYMEASURE", "MetersPerSecond")
    };

    /// <summary>
    /// IFC types read as plain text; a string parameter keeps its declared type only when that type
    /// appears here.
    /// </summary>
    private static readonly string[] TextTypes =
        { "IFCLABEL", "IFCTEXT", "IFCIDENTIFIER", "IFCGLOBALLYUNIQUEID", "IFCDATE", "IFCDATETIME", "IFCTIME", "IFCDURATION", "IFCURIREFERENCE" };
    /// <summary>
    /// IFC types treated as numbers without a physical unit; on a measurable Revit spec they need a
    /// unit chosen from numericUnits.
    /// </summary>
    private static readonly string[] GenericNumbers =
        { "IFCREAL", "IFCNUMBER", "IFCRATIOMEASURE", "IFCPOSITIVERATIOMEASURE", "IFCNORMALISEDRATIOMEASURE" };

    /// <summary>
    /// Cache of UnitTypeId lookups by property name; null results are cached too, so a name with no
    /// matching property is reflected on only once.
    /// </summary>
    private static readonly Dictionary<string, ForgeTypeId?> Units = new(StringComparer.Ordinal);
    /// <summary>
    /// Cache of the units Revit accepts for each spec, keyed by the spec's TypeId string.
    /// </summary>
    private static readonly Dictionary<string, List<ForgeTypeId>> ValidUnits = new(StringComparer.Ordinal);

    private static List<ForgeTypeId> UnitsFor(ForgeTypeId spec)
    {
        if (!ValidUnits.TryGetValue(spec.TypeId, out var units))
        {
            units = UnitUtils.GetValidUnits(spec).ToList();
            ValidUnits[spec.TypeId] = units;
        }
        return units;
    }

    private static KeyValuePair<string, string> Pair(string type, string unit) => new(type, unit);

    private static ForgeTypeId? Unit(string name)
    {
        if (!Units.TryGetValue(name, out var value))
        {
            // Reads the public static UnitTypeId property of that name by reflection, so the
            // strings in SiUnits resolve at run time; a missing property gives null.
            value = typeof(UnitTypeId).GetProperty(name, BindingFlags.Static | BindingFlags.Public)?.GetValue(null) as ForgeTypeId;
            Units[name] = value;
        }
        return value;
    }

    public static bool GenericNumber(string type) => GenericNumbers.Contains(type);

    /// <summary>
    /// numericUnits is only compared with "SI" and "PROJECT"; any other value leaves measures on
    /// plain integers and generic numbers on measurable specs unverified. doc is read only in the
    /// "PROJECT" branch.
    /// </summary>
    public static IdsProperty Read(Parameter p, string set, string name, string declared, string numericUnits, Document? doc)
    {
        // Present is false for a string parameter holding only whitespace, so blank text counts as
        // missing even when Revit reports a value.
        IdsProperty result = new()
        {
            Set = set,
            Name = name,
            ParameterName = p.Definition.Name,
            Identity = RevitCalculationParameters.Identity(p),
            Text = Text(p),
            Present = p.HasValue && (p.StorageType != StorageType.String || !string.IsNullOrWhiteSpace(p.AsString()))
        };

        ForgeTypeId? dataType = null;
        // An empty declared type means no type was requested and passes on. A non-empty type found
        // in no supported list stops here, with only set, names, identity, text and presence
        // filled in.
        if (declared != "" && !TextTypes.Contains(declared) && !GenericNumber(declared) && !SiUnits.Any(x => x.Key == declared)
            && !new[] { "IFCINTEGER", "IFCPOSITIVEINTEGER", "IFCCOUNTMEASURE", "IFCBOOLEAN", "IFCLOGICAL" }.Contains(declared))
        {
            result.Uncertainty = "Tipo IFC non supportato dal confronto Revit: " + declared;
            return result;
        }

        // GetDataType may throw or return null; either way the property is returned without a
        // type.
        try { dataType = p.Definition.GetDataType(); }
        catch { result.Uncertainty = "Tipo del parametro Revit non disponibile."; return result; }
        if (dataType == null)
        {
            result.Uncertainty = "Tipo del parametro Revit non disponibile.";
            return result;
        }

        if (p.StorageType == StorageType.String)
        {
            // Text parameters report their declared type when it is a text type, otherwise
            // IFCTEXT, and count as verified only when some type was declared.
            result.DataType = TextTypes.Contains(declared) ? declared : "IFCTEXT";
            result.TypeVerified = declared != "";
            if (declared != "" && !TextTypes.Contains(declared) && !IdsValue.IsNumberType(declared)
                && declared != "IFCBOOLEAN" && declared != "IFCLOGICAL")
            {
                result.TypeVerified = false;
                result.Uncertainty = "Tipo IFC non supportato dal confronto testuale: " + declared;
            }
            return result;
        }

        if (p.StorageType == StorageType.Integer)
        {
            // An integer parameter is a yes/no flag when its spec TypeId contains "bool" or
            // "yesno" in any letter case; then a stored 2 gives Text "true", while 0 or no value
            // gives "false".
            bool yesNo = (dataType.TypeId ?? "").IndexOf("bool", StringComparison.OrdinalIgnoreCase) >= 0
                         || (dataType.TypeId ?? "").IndexOf("yesno", StringComparison.OrdinalIgnoreCase) >= 0;
            result.IsBoolean = yesNo; result.IsNumeric = !yesNo; result.TypeVerified = true;
            if (yesNo)
            {
                result.DataType = declared == "IFCLOGICAL" ? declared : "IFCBOOLEAN";
                result.Text = p.HasValue && p.AsInteger() != 0 ? "true" : "false";
                return result;
            }
            // Count, positive-integer and generic number types are reported as declared; any other
            // declared type is reported as IFCINTEGER unless the check below accepts it as a
            // measure.
            result.DataType = new[] { "IFCCOUNTMEASURE", "IFCPOSITIVEINTEGER" }.Contains(declared) || GenericNumber(declared) ? declared : "IFCINTEGER";
            if (p.HasValue) result.Number = p.AsInteger();
            // A measure declared on a plain integer is accepted only under "SI" and only for types
            // in SiUnits, since the integer carries no unit; for example IFCLENGTHMEASURE with
            // "PROJECT" stays unverified and is reported as IFCINTEGER.
            if (IdsValue.IsNumberType(declared) && !GenericNumber(declared) && declared != "IFCINTEGER" && declared != "IFCPOSITIVEINTEGER" && declared != "IFCCOUNTMEASURE")
            {
                result.TypeVerified = numericUnits == "SI" && SiUnits.Any(x => x.Key == declared);
                if (result.TypeVerified) result.DataType = declared;
                else result.Uncertainty = "Conferma SI per interpretare il numero come misura IFC.";
            }
            return result;
        }

        // Storage types other than string, integer and double, such as element ids, return with
        // only the basic fields set.
        if (p.StorageType != StorageType.Double) return result;
        result.IsNumeric = true;

        try
        {
            if (UnitUtils.IsMeasurableSpec(dataType))
            {
                result.NativeMeasure = true;
                var valid = UnitsFor(dataType);
                // native is the first SiUnits pair whose unit Revit accepts for this spec, for
                // example Meters for a length spec; its Key is null when no pair fits.
                var native = SiUnits.FirstOrDefault(pair => Unit(pair.Value) != null && valid.Any(u => u == Unit(pair.Value)));
                // A generic number needs a unit: "SI" takes the native SI unit, and "PROJECT"
                // takes the unit the document formats this spec in. Either choice must also be one
                // of the spec's valid units.
                if (GenericNumber(declared))
                {
                    ForgeTypeId? chosen = null;
                    if (numericUnits == "SI" && native.Key != null) chosen = Unit(native.Value);
                    else if (numericUnits == "PROJECT" && doc != null) chosen = doc.GetUnits().GetFormatOptions(dataType).GetUnitTypeId();
                    if (chosen == null || !valid.Any(u => u == chosen))
                    {
                        result.Uncertainty = "Il parametro Revit ha unita di misura, mentre l'IDS richiede un numero generico: scala di esportazione non determinabile automaticamente.";
                        return result;
                    }
                    result.DataType = declared; result.ExportTypeConfirmed = result.TypeVerified = true;
                    if (p.HasValue) result.Number = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), chosen);
                }
                else
                {
                    // A declared measure is used when its SI unit is valid for the spec;
                    // otherwise, and when nothing was declared, the native pair is reported. For
                    // example, an area spec declared as IFCLENGTHMEASURE fails the match and
                    // reports IFCAREAMEASURE in square meters.
                    var match = SiUnits.FirstOrDefault(pair => pair.Key == declared && valid.Any(u => u == Unit(pair.Value)));
                    var chosen = match.Key != null ? match : native;
                    if (chosen.Key == null) { result.Uncertainty = "Conversione SI della misura Revit non disponibile."; return result; }
                    result.DataType = chosen.Key; result.TypeVerified = true;
                    // The null-forgiving operator relies on chosen being a pair whose unit was
                    // already found among the valid units.
                    if (p.HasValue) result.Number = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), Unit(chosen.Value)!);
                }
            }
            else if (dataType == SpecTypeId.Number)
            {
                // Unitless Revit numbers keep their raw value; a declared generic type is kept,
                // and anything else is reported as IFCREAL.
                result.DataType = declared == "" || !GenericNumber(declared) ? "IFCREAL" : declared;
                result.TypeVerified = true;
                if (p.HasValue) result.Number = p.AsDouble();
                // A declared SI measure on a unitless number is accepted only under "SI", which
                // takes the raw value as already being in that SI unit.
                if (SiUnits.Any(pair => pair.Key == declared))
                {
                    result.TypeVerified = numericUnits == "SI";
                    if (result.TypeVerified) result.DataType = declared;
                    else result.Uncertainty = "Il parametro Revit e un numero senza unita: non e possibile identificarlo automaticamente come misura fisica IFC.";
                }
            }
            else result.Uncertainty = "Grandezza numerica Revit non riconosciuta.";
            // Any number that WeightDensity.Finite rejects is dropped, and the property is marked
            // unverified.
            if (result.Number is { } number && !WeightDensity.Finite(number))
            {
                result.TypeVerified = false;
                result.Number = null;
                result.Uncertainty = "Valore numerico non finito.";
            }
        }
        catch
        {
            // A conversion or unit query that throws leaves the property unverified and without a
            // number.
            result.TypeVerified = false;
            result.Number = null;
            result.Uncertainty = "Conversione del valore numerico non disponibile.";
        }
        return result;
    }

    /// <summary>
    /// Gives display text: strings as stored, integers in invariant culture, and other storage
    /// through Revit's formatted value string. It returns an empty string when there is no value.
    /// Read uses it first and later overwrites the text for yes/no parameters.
    /// </summary>
    public static string Text(Parameter p)
    {
        if (p == null || !p.HasValue) return "";
        if (p.StorageType == StorageType.String) return p.AsString() ?? "";
        if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(CultureInfo.InvariantCulture);
        return p.AsValueString() ?? "";
    }
}
