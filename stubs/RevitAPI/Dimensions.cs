// Stand-in for Revit's API (not Revit's code): dimensions, for the auto-dimension code that no
// tab opens. A dimension keeps its line and the elements of its references; no drawing is made.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; }
    }

    public partial class ReferenceArray : IEnumerable
    {
        readonly List<Reference> list = new List<Reference>();
        public int Size => list.Count;
        public void Append(Reference reference) => list.Add(reference);
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public partial class Dimension : Element { }
}

namespace Autodesk.Revit.DB
{
    public enum ShellLayerType { Exterior, Interior }

    public static partial class HostObjectUtils
    {
        /// <summary>One reference to the wall for each side.</summary>
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) =>
            new List<Reference> { new Reference(hostObject) };
    }

    public partial class Reference
    {
        /// <summary>
        /// This stub builds the string from the element id alone, so every reference to one element
        /// gives the same text. Revit's string names the particular face or edge.
        /// </summary>
        public string ConvertToStableRepresentation(Document document) => ElementId + ":SURFACE";
    }

    public partial class Element
    {
        public void ChangeTypeId(ElementId typeId)
        {
            Document.CheckModifiable();
            TypeId = typeId;
        }

        /// <summary>A box's top and bottom faces, as the only geometry.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            var g = new GeometryElement();
            // The options are ignored here, and only an element with a box gets geometry: two
            // faces facing up and down. Revit returns the element's full geometry as the options
            // ask.
            if (Box != null)
                g.Objects.Add(new Solid(new Face[] { new PlanarFace(this, XYZ.BasisZ), new PlanarFace(this, XYZ.BasisZ * -1) }));
            return g;
        }
    }

    public partial class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract partial class GeometryObject { }

    public partial class GeometryElement : IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Objects = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces) { Faces = new List<Face>(faces); }
        public IList<Face> Faces { get; }
    }

    public abstract partial class Face : GeometryObject
    {
        public Reference Reference { get; protected set; }
    }

    public partial class PlanarFace : Face
    {
        internal PlanarFace(Element element, XYZ normal) { Reference = new Reference(element); FaceNormal = normal; }
        public XYZ FaceNormal { get; }
    }

    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document document;
        internal Document(Autodesk.Revit.DB.Document document) { this.document = document; }

        /// <summary>A dimension element owned by the view, along the line, with its references.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (references.Size < 2) throw new ArgumentException("A dimension needs two references.");
            var d = new Dimension { CategoryId = BuiltInCategory.OST_Dimensions, OwnerView = view.Id, Loc = new LocationCurve { Curve = line } };
            return document.Add(d);
        }
    }
}
