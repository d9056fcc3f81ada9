/*
 * Detects whether an update changed, added or removed model elements by fingerprinting them before
 * writing and again afterwards. Capture maps each selected element id to a SHA-256 fingerprint.
 * Verify recomputes fingerprints over the same selection and throws if an id is new, if a
 * fingerprint differs, or if the count has dropped. Fingerprint gathers labelled text lines from
 * link transforms, bounding box, location and tessellated geometry, sorts them and hashes the
 * joined text. IcpModelIdentity separately rejects a package whose project GlobalId or target
 * elements cannot be found in the open model.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;

namespace VALVINO;

/// <summary>
/// Impronta degli elementi del modello. Geometria, posizione e perimetro sono inclusi,
/// così un aggiornamento che li modificasse o rimuovesse un elemento viene rilevato.
/// </summary>
internal static class IcpModelGeometry
{
    /// <summary>
    /// Link instances are always kept. Any other non-type element is kept only when it has a model
    /// category and is not an opening, a family or a sketch plane, so elements with a null category
    /// are excluded.
    /// </summary>
    internal static IEnumerable<Element> Elements(Document document) =>
        new FilteredElementCollector(document).WhereElementIsNotElementType()
            .Where(element => element is RevitLinkInstance || (element is not Opening && element.Category is
                { CategoryType: CategoryType.Model } && element is not Family && element is not SketchPlane));

    /// <summary>Prima di scrivere, registra l’impronta di ogni elemento del modello.</summary>
    internal static Dictionary<ElementId, string> Capture(Document document)
    {
        // Verify must use the same detail level, or every fingerprint would differ.
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        using var hash = SHA256.Create();
        // ToDictionary enumerates eagerly, so all hashing finishes before the using statement
        // disposes the shared SHA256 instance.
        return Elements(document).ToDictionary(element => element.Id, element => Fingerprint(element, options, hash));
    }

    /// <summary>Rilegge dopo l’aggiornamento e interrompe se un elemento è cambiato o è stato rimosso.</summary>
    internal static void Verify(Document document, Dictionary<ElementId, string> prior)
    {
        var options = new Options { DetailLevel = ViewDetailLevel.Fine };
        var current = new HashSet<ElementId>();
        using var hash = SHA256.Create();
        foreach (var element in Elements(document))
        {
            var id = element.Id;
            current.Add(id);
            // An id missing from prior also fails here, so newly added elements are rejected as
            // well as changed ones.
            if (!prior.TryGetValue(id, out var fingerprint) || fingerprint != Fingerprint(element, options, hash))
                throw new InvalidOperationException(
                    $"L’aggiornamento modificherebbe la geometria o il perimetro del modello all’ID {id}. Importazione annullata.");
        }
        // Every id in current was found in prior, so a lower count can only mean prior ids have
        // disappeared. For example, with 10 captured ids and 9 matched now, one element was
        // removed.
        if (current.Count != prior.Count)
            throw new InvalidOperationException("L’aggiornamento rimuoverebbe elementi del modello. Importazione annullata.");
    }

    /// <summary>
    /// A link contributes only its total transform, not the geometry of the linked model. Other
    /// elements contribute box, location and geometry lines.
    /// </summary>
    private static string Fingerprint(Element element, Options options, HashAlgorithm hash)
    {
        var parts = new List<string>();
        if (element is RevitLinkInstance link)
            AddTransform(link.GetTotalTransform(), parts, "link");
        else
        {
            var box = element.get_BoundingBox(null);
            if (box is not null)
            {
                AddTransform(box.Transform, parts, "box");
                parts.Add("bounds " + Point(box.Min) + " " + Point(box.Max));
            }
            if (element.Location is LocationPoint point)
                parts.Add("location " + Point(point.Point) + " " + Number(point.Rotation));
            else if (element.Location is LocationCurve { Curve: { IsBound: true } curve })
                parts.Add("location " + CurveShape(curve));
            AddGeometry(element.get_Geometry(options), parts);
        }
        // Sorting makes the hash independent of the order in which geometry items, faces and
        // triangles are enumerated. Duplicate lines are kept.
        parts.Sort(StringComparer.Ordinal);
        // The lines are joined with newlines, encoded as UTF-8 and hashed, and the 32-byte digest
        // is returned as a 44-character Base64 string.
        return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts))));
    }

    /// <summary>
    /// Rounding to 7 decimals hides floating-point noise smaller than the rounding step. For
    /// example, 1.00000004 becomes "1" and 1.23456789 becomes "1.2345679". Invariant culture keeps
    /// the decimal point independent of locale.
    /// </summary>
    private static string Number(double value) => Math.Round(value, 7).ToString("R", CultureInfo.InvariantCulture);

    private static string Point(XYZ point) => Number(point.X) + "," + Number(point.Y) + "," + Number(point.Z);

    /// <summary>
    /// A transform is written as its origin followed by its three basis vectors.
    /// </summary>
    private static void AddTransform(Transform transform, List<string> parts, string label) =>
        parts.Add(label + " " + Point(transform.Origin) + " " + Point(transform.BasisX) + " " + Point(transform.BasisY) + " " + Point(transform.BasisZ));

    /// <summary>Una curva tessellata in senso inverso ha la stessa geometria: il simbolo canonico è il valore minore.</summary>
    private static string CurveShape(Curve curve)
    {
        // An unbound curve has no endpoints to tessellate, so only its type name is recorded.
        if (!curve.IsBound) return curve.GetType().Name;
        var points = curve.Tessellate().Select(Point).ToArray();
        var reversed = string.Join(" ", points.Reverse());
        var direct = string.Join(" ", points);
        // The ordinally smaller ordering is chosen, so a curve traversed in either direction
        // yields the same text. For example, "0,0,0 1,0,0" wins over "1,0,0 0,0,0".
        return string.CompareOrdinal(direct, reversed) <= 0 ? direct : reversed;
    }

    /// <summary>Ordina i vertici di ogni triangolo, così la diversa enumerazione nativa non conta.</summary>
    private static void AddMesh(Mesh mesh, List<string> parts)
    {
        for (var index = 0; index < mesh.NumTriangles; index++)
        {
            var triangle = mesh.get_Triangle(index);
            var vertices = new[] { Point(triangle.get_Vertex(0)), Point(triangle.get_Vertex(1)), Point(triangle.get_Vertex(2)) };
            // Sorting only fixes the vertex order within a triangle. The order of the triangles
            // themselves is neutralised later by the sort in Fingerprint.
            Array.Sort(vertices, StringComparer.Ordinal);
            parts.Add("triangle " + string.Join(" ", vertices));
        }
    }

    private static void AddGeometry(GeometryElement? geometry, List<string> parts)
    {
        if (geometry is null) return;
        foreach (var item in geometry)
        {
            // GetInstanceGeometry yields the instance's geometry already placed in model
            // coordinates, so moving an instance changes its triangles.
            if (item is GeometryInstance instance)
                AddGeometry(instance.GetInstanceGeometry(), parts);
            else if (item is Solid solid)
            {
                // Solids without faces add nothing at all. A solid's volume is recorded alongside
                // its triangulated faces.
                if (solid.Faces.Size > 0) parts.Add("volume " + Number(solid.Volume));
                // Geometry items of any type not matched by these branches are not fingerprinted.
                foreach (Face face in solid.Faces) AddMesh(face.Triangulate(), parts);
            }
            else if (item is Mesh mesh)
                AddMesh(mesh, parts);
            else if (item is Curve curve)
                parts.Add("curve " + CurveShape(curve));
            else if (item is PolyLine line)
                parts.Add("polyline " + string.Join(" ", line.GetCoordinates().Select(Point)));
            else if (item is Autodesk.Revit.DB.Point point)
                parts.Add("point " + Point(point.Coord));
        }
    }
}

/// <summary>Segnala che l’ICP non corrisponde al modello Revit aperto.</summary>
internal sealed class IcpModelMismatchException(string message) : InvalidOperationException(message);

/// <summary>
/// Checks that an ICP package belongs to the open project and addresses elements that can be
/// identified in it, throwing IcpModelMismatchException otherwise.
/// </summary>
internal static class IcpModelIdentity
{
    internal static void RequireProject(IcpPackage package, string revitName, IEnumerable<string> projectGuids)
    {
        // The GUIDs are materialised once because they are read twice: for the match and for the
        // error message.
        var candidates = projectGuids.ToArray();
        // Any single ordinal match among the candidates is enough to pass. When there are no
        // candidates, the message shows "non disponibile".
        if (candidates.Contains(package.ProjectGuid, StringComparer.Ordinal)) return;

        throw new IcpModelMismatchException(
            "Questo ICP non appartiene al progetto Revit aperto. Nessuna correzione è stata applicata." +
            Environment.NewLine + Environment.NewLine +
            "Modello Revit: " + revitName + Environment.NewLine +
            "Modello IFC dell’ICP: " + package.ModelName + Environment.NewLine +
            "GlobalId atteso dall’ICP: " + package.ProjectGuid + Environment.NewLine +
            "GlobalId del progetto aperto: " + (candidates.FirstOrDefault() ?? "non disponibile") + Environment.NewLine + Environment.NewLine +
            "Apri il modello nativo da cui è stato esportato l’IFC e ricarica l’ICP.");
    }

    internal static void RequireTargets(IcpPackage package, IEnumerable<string> uniqueMatches, IEnumerable<IcpChange>? changes = null)
    {
        // Uses the supplied changes, or the package's informative changes when none are given.
        // Context changes that address the project GUID itself are dropped, since they point at
        // the project rather than at an element.
        var expected = (changes ?? IcpIfcReference.InformativeChanges(package))
            .Where(change => !change.IsContext || change.ElementGuid != package.ProjectGuid)
            .Select(change => change.ElementGuid).Distinct(StringComparer.Ordinal).ToArray();
        // The check passes when nothing is expected, or when at least one expected GUID is among
        // the unique matches; a single hit is enough.
        if (expected.Length == 0 || uniqueMatches.Intersect(expected, StringComparer.Ordinal).Any()) return;

        throw new IcpModelMismatchException(
            "Il GlobalId di progetto coincide, ma nessuna delle " + expected.Length + " istanze interessate dall’ICP è identificabile in modo univoco nel modello aperto." + Environment.NewLine +
            "Potrebbe essere un modello diverso o una copia non corrispondente all’esportazione IFC. Nessuna correzione è stata applicata." + Environment.NewLine +
            "Verifica il modello nativo e ricarica l’ICP.");
    }
}
