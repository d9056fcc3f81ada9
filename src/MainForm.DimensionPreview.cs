using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace VALVINO
{
/// <summary>
/// Anteprima e filtri dell'autoquotatura.
///</summary>
public partial class MainForm: Form
{
    void RefreshDimensionPreview()
    {
        dimensionPreviewRects.Clear();
        dimensionPreviewLines.Clear();

        View view = GetSelectedDimensionView();

        if (view != null)
        {
            // The same walls and floors that ESEGUI dimensions in this view, drawn by their box.
            List<Element> elements = new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(Wall))
                .Cast<Element>()
                .Concat(new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(Floor))
                    .Cast<Element>())
                .Where(x => IsElementValidForSmartDimensionMode(view, x))
                .Where(x => HasSmartDimensionMinimumThickness(view, x))
                .ToList();

            foreach (Element element in elements)
            {
                BoundingBoxXYZ box = element.get_BoundingBox(view);

                if (box == null)
                    continue;

                dimensionPreviewRects.Add(new DimensionPreviewRect
                {
                    X = box.Min.X,
                    Y = box.Min.Y,
                    W = box.Max.X - box.Min.X,
                    H = box.Max.Y - box.Min.Y,
                    ViewName = view.Name
                });
            }

            // The VALVINO dimensions already in the view, each drawn as a line along the longer
            // side of its box, through the box centre.
            foreach (Dimension dimension in new FilteredElementCollector(_doc, view.Id)
                .OfClass(typeof(Dimension))
                .Cast<Dimension>()
                .Where(IsValvinoAutoDimension))
            {
                BoundingBoxXYZ box = dimension.get_BoundingBox(view);

                if (box == null)
                    continue;

                double cx = (box.Min.X + box.Max.X) * 0.5;
                double cy = (box.Min.Y + box.Max.Y) * 0.5;
                bool horizontal = box.Max.X - box.Min.X >= box.Max.Y - box.Min.Y;

                dimensionPreviewLines.Add(new DimensionPreviewLine
                {
                    X1 = horizontal ? box.Min.X : cx,
                    Y1 = horizontal ? cy : box.Min.Y,
                    X2 = horizontal ? box.Max.X : cx,
                    Y2 = horizontal ? cy : box.Max.Y,
                    ViewName = view.Name
                });
            }
        }

        pnlDimensionPreview.Invalidate();
    }

    void PnlDimensionPreview_Paint(object sender, PaintEventArgs e)
    {
        View view = GetSelectedDimensionView();

        if (view == null)
            return;

        DrawDimensionPreviewGroup(
            e.Graphics,
            new Rectangle(
                10,
                10,
                pnlDimensionPreview.Width - 20,
                pnlDimensionPreview.Height - 20),
            view.Name);
    }

    Point DimensionPreviewPointToScreen(
        double x,
        double y,
        Rectangle canvas,
        double minX,
        double minY,
        double maxX,
        double maxY,
        double spanX,
        double spanY)
    {
        // The corner of a zero-size rectangle at the point: DimensionPreviewRectToScreen places
        // it by the same mapping, with the Y axis flipped.
        return DimensionPreviewRectToScreen(
            new DimensionPreviewRect { X = x, Y = y }, canvas, minX, minY, maxX, maxY, spanX, spanY).Location;
    }

    string GetSmartDimensionViewMode(View view)
    {
        string strategy = cmbDimensionStrategy.SelectedItem as string;

        if (strategy != null && strategy != "Auto")
            return strategy;

        // "Auto" follows the view type; plans, area plans and drafting views count as plans.
        switch (view.ViewType)
        {
            case ViewType.Section:
            case ViewType.Detail:
                return "Sezione";
            case ViewType.Elevation:
                return "Prospetto";
            default:
                return "Pianta";
        }
    }

    bool IsElementValidForSmartDimensionMode(View view, Element element)
    {
        // Walls are dimensioned in every mode; floors only in sections and elevations, where the
        // slab spacing is measured.
        if (element is Wall)
            return true;

        return element is Floor && GetSmartDimensionViewMode(view) != "Pianta";
    }

    bool HasSmartDimensionMinimumThickness(View view, Element element)
    {
        Wall wall = element as Wall;

        if (wall != null)
            return wall.Width >= SmartDimensionMinThicknessFeet;

        // A floor's thickness is the height of its box.
        BoundingBoxXYZ box = element.get_BoundingBox(view);
        return box != null && box.Max.Z - box.Min.Z >= SmartDimensionMinThicknessFeet;
    }

    // Box of the wall body as a straight rectangle: the location line widened by half the wall
    // width on each side, without the joins and openings that widen its box in the view.
    BoundingBoxXYZ GetWallRectificationBox(Wall wall, View view)
    {
        Line line = GetLine(wall);
        BoundingBoxXYZ viewBox = wall.get_BoundingBox(view);

        // A curved wall or a wall not shown in the view gets no box.
        if (line == null || viewBox == null)
            return null;

        XYZ p0 = line.GetEndPoint(0);
        XYZ p1 = line.GetEndPoint(1);
        XYZ wallDir = (p1 - p0).Normalize();
        XYZ side = new XYZ(-wallDir.Y, wallDir.X, 0) * (wall.Width * 0.5);

        List<XYZ> corners = new List<XYZ> { p0 - side, p0 + side, p1 - side, p1 + side };

        BoundingBoxXYZ box = new BoundingBoxXYZ();
        box.Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), viewBox.Min.Z);
        box.Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), viewBox.Max.Z);
        return box;
    }

    Line GetLine(Wall wall)
    {
        // Only straight walls have a line; a curved location gives null.
        LocationCurve locationCurve = wall.Location as LocationCurve;
        return locationCurve == null ? null : locationCurve.Curve as Line;
    }
}
}
