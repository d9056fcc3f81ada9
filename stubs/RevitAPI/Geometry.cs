// Stand-in for Revit's API (not Revit's code): points, lines, boxes and element locations, in
// feet as Revit keeps them.
using System;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        internal static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        internal double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? this : new XYZ(X / l, Y / l, Z / l); }
        internal double DistanceTo(XYZ p) => (this - p).GetLength();
        public XYZ Add(XYZ p) => this + p;
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double v) => new XYZ(a.X * v, a.Y * v, a.Z * v);
        public static XYZ operator *(double v, XYZ a) => a * v;
        public static XYZ operator /(XYZ a, double v) => new XYZ(a.X / v, a.Y / v, a.Z / v);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public bool Enabled { get; set; } = true;
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
    }

    public partial class Line : Curve
    {
        readonly XYZ start, end;
        Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Only lines under 1e-6 feet are rejected here. Revit refuses any line shorter than
            // its short-curve tolerance, which is much larger.
            if (endpoint1.DistanceTo(endpoint2) < 1e-6) throw new ArgumentException("The curve is too short.");
            return new Line(endpoint1, endpoint2);
        }
        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;
        public override double Length => start.DistanceTo(end);
    }

    public abstract partial class Location { }

    public partial class LocationPoint : Location
    {
        public XYZ Point { get; set; }
    }

    public partial class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }
}
