// Stand-in for Revit's API (not Revit's code): the element classes of the model: families and
// their types and instances, host objects (walls, floors, roofs, ceilings) and the standards
// that can be copied between models.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        public Category FamilyCategory => Category;
    }

    public partial class FamilySymbol : ElementType
    {
        internal ElementId FamilyId => new ElementId(long.Parse(Get("familyId", "-1")));
        public Family Family => Document.GetElement(FamilyId) as Family;
        public bool IsActive => Get("active", "0") == "1";
        public void Activate() { Document.CheckModifiable(); SetData("active", "1"); }
    }

    public partial class FamilyInstance : Element
    {
        public FamilySymbol Symbol => Document.GetElement(TypeId) as FamilySymbol;
    }

    public partial class HostObject : Element { }

    public partial class Wall : HostObject
    {
        public WallType WallType => Document.GetElement(TypeId) as WallType;
        public double Width => WallType?.Width ?? GetDouble("width");
    }

    public partial class WallType : ElementType
    {
        /// <summary>
        /// Read from stored data in this stub. Revit computes a wall type's width from its layers.
        /// </summary>
        public double Width => GetDouble("width");
        public WallKind Kind => (WallKind)Enum.Parse(typeof(WallKind), Get("kind", "Basic"));
    }

    public enum WallKind { Unknown, Basic, Curtain, Stacked }

    public partial class Floor : HostObject
    {
        public FloorType FloorType => Document.GetElement(TypeId) as FloorType;
    }

    public partial class FloorType : ElementType { }
    public partial class RoofBase : HostObject { }
    public partial class RoofType : ElementType { }
    public partial class Ceiling : HostObject { }
    public partial class CeilingType : ElementType { }

    public partial class Material : Element { }
    public partial class FillPatternElement : Element { }
    public partial class LinePatternElement : Element { }
    public partial class TextNoteType : ElementType { }
    public partial class FilledRegionType : ElementType { }
    public partial class DimensionType : ElementType { }
    public partial class ParameterFilterElement : Element { }

    public partial class ViewFamilyType : ElementType { }
}
