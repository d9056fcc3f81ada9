/*
 * Auto-dimensions walls in the checked Revit views and draws a per-view preview of the dimension
 * geometry on a WinForms panel. The click handler runs a single transaction. For each view it
 * deletes the dimensions recognised as VALVINO automatic ones, collects the walls and floors that
 * pass the mode and thickness filters, and calls the creation helpers in an order chosen by the
 * view mode, adding up their counts. The wall thickness helpers dimension a wall between its first
 * exterior and first interior side face, apply the chosen dimension type and mark the result as
 * automatic, returning false instead of throwing. The preview reads the shared
 * dimensionPreviewRects and dimensionPreviewLines lists, filtered by view name, and the handler
 * refreshes and invalidates the panel after the commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System.Xml.Linq;
using Form = System.Windows.Forms.Form;
using Panel = System.Windows.Forms.Panel;
using View = Autodesk.Revit.DB.View;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace VALVINO
{
/// <summary>
/// Form principale VALVINO.
///</summary>
public partial class MainForm: Form
{
    /// <summary>
    /// Paints one view's preview tile: background, borders, title and counts first, then the
    /// element rectangles and the dimension lines. All of them are scaled into a single bounding
    /// box that covers both lists.
    /// </summary>
    void DrawDimensionPreviewGroup(Graphics graphics, Rectangle canvas, string viewName)
    {
        // Only entries whose ViewName equals viewName exactly are drawn in this tile.
        List<DimensionPreviewRect> elements = dimensionPreviewRects
            .Where(r => r.ViewName == viewName)
            .ToList();

        List<DimensionPreviewLine> dimensions = dimensionPreviewLines
            .Where(l => l.ViewName == viewName)
            .ToList();

        using (SolidBrush backBrush = new SolidBrush(Color.FromArgb(30, 34, 40)))
        {
            graphics.FillRectangle(backBrush, canvas);
        }

        using (Pen borderPen = new Pen(Color.FromArgb(82, 90, 102), 1))
        {
            graphics.DrawRectangle(borderPen, canvas);
        }

        // Semi-transparent blue inner frame, inset 2 px so that it does not overlap the 1 px outer
        // border.
        using (Pen innerPen = new Pen(Color.FromArgb(70, 0, 122, 255), 3))
        {
            graphics.DrawRectangle(
                innerPen,
                new Rectangle(
                    canvas.Left + 2,
                    canvas.Top + 2,
                    canvas.Width - 4,
                    canvas.Height - 4));
        }

        using (Font titleFont = new Font("Segoe UI", 8, FontStyle.Bold))
        using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(232, 236, 241)))
        {
            graphics.DrawString(viewName, titleFont, titleBrush, canvas.Left + 8, canvas.Top + 6);
        }

        string countText =
            elements.Count + " elementi  |  " +
            dimensions.Count + " quote";

        using (Font countFont = new Font("Segoe UI", 7, FontStyle.Bold))
        using (SolidBrush countBrush = new SolidBrush(Color.FromArgb(80, 225, 140)))
        {
            // The counts text is anchored at a fixed 115 px from the right edge rather than
            // measured, so it starts at the same offset whatever its length.
            graphics.DrawString(countText, countFont, countBrush, canvas.Right - 115, canvas.Top + 7);
        }

        // Plot area below the 28 px title band, with 10 px side margins and 10 px left at the
        // bottom.
        Rectangle drawing = new Rectangle(
            canvas.Left + 10,
            canvas.Top + 28,
            canvas.Width - 20,
            canvas.Height - 38);

        // An empty view still gets its frame, title and "0 elementi | 0 quote". Returning here
        // also keeps Min/Max from running on empty sequences.
        if (elements.Count == 0 && dimensions.Count == 0)
            return;

        // When there are no elements, the starting bounds come from the dimension endpoints. The
        // block below then widens them to include the dimensions in every case.
        double minX = elements.Count > 0 ? elements.Min(r => r.X) : dimensions.Min(l => Math.Min(l.X1, l.X2));
        double minY = elements.Count > 0 ? elements.Min(r => r.Y) : dimensions.Min(l => Math.Min(l.Y1, l.Y2));
        double maxX = elements.Count > 0 ? elements.Max(r => r.X + r.W) : dimensions.Max(l => Math.Max(l.X1, l.X2));
        double maxY = elements.Count > 0 ? elements.Max(r => r.Y + r.H) : dimensions.Max(l => Math.Max(l.Y1, l.Y2));

        if (dimensions.Count > 0)
        {
            minX = Math.Min(minX, dimensions.Min(l => Math.Min(l.X1, l.X2)));
            minY = Math.Min(minY, dimensions.Min(l => Math.Min(l.Y1, l.Y2)));
            maxX = Math.Max(maxX, dimensions.Max(l => Math.Max(l.X1, l.X2)));
            maxY = Math.Max(maxY, dimensions.Max(l => Math.Max(l.Y1, l.Y2)));
        }

        // Spans are floored at 0.01 so the scaling divisions never divide by zero, for example
        // when all points coincide.
        double spanX = Math.Max(0.01, maxX - minX);
        double spanY = Math.Max(0.01, maxY - minY);

        foreach (DimensionPreviewRect r in elements)
        {
            Rectangle screenRect = DimensionPreviewRectToScreen(r, drawing, minX, minY, maxX, maxY, spanX, spanY);

            using (SolidBrush elementBrush = new SolidBrush(Color.FromArgb(135, 90, 170, 220)))
            {
                graphics.FillRectangle(elementBrush, screenRect);
            }

            using (Pen elementPen = new Pen(Color.FromArgb(45, 140, 210), 1))
            {
                graphics.DrawRectangle(elementPen, screenRect);
            }
        }

        foreach (DimensionPreviewLine d in dimensions)
        {
            Point p1 = DimensionPreviewPointToScreen(
                d.X1,
                d.Y1,
                drawing,
                minX,
                minY,
                maxX,
                maxY,
                spanX,
                spanY);

            Point p2 = DimensionPreviewPointToScreen(
                d.X2,
                d.Y2,
                drawing,
                minX,
                minY,
                maxX,
                maxY,
                spanX,
                spanY);

            using (Pen dimPen = new Pen(Color.FromArgb(80, 225, 140), 2))
            {
                graphics.DrawLine(dimPen, p1, p2);
            }
        }
    }

    /// <summary>
    /// Maps model coordinates to pixels, scaling X and Y independently, so the preview fills the
    /// area without keeping the aspect ratio. Y is flipped: the model top (r.Y + r.H) maps to the
    /// screen top. Example: minX 0, spanX 10, Left 10, Width 200, r.X 5 gives x = 10 + 100 = 110.
    /// </summary>
    Rectangle DimensionPreviewRectToScreen(
        DimensionPreviewRect r,
        Rectangle canvas,
        double minX,
        double minY,
        double maxX,
        double maxY,
        double spanX,
        double spanY)
    {
        int x = canvas.Left + (int)(((r.X - minX) / spanX) * canvas.Width);
        int y = canvas.Top + (int)(((maxY - (r.Y + r.H)) / spanY) * canvas.Height);
        // Width and height are at least 5 px, so thin or short elements stay visible.
        int width = Math.Max(5, (int)((r.W / spanX) * canvas.Width));
        int height = Math.Max(5, (int)((r.H / spanY) * canvas.Height));
        return new Rectangle(x, y, width, height);
    }

    void DrawDimensionPreviewTicks(Graphics graphics, Rectangle rect)
    {
        using (Pen pen = new Pen(Color.FromArgb(130, 35, 85, 130), 1))
        {
            int y = rect.Bottom + 8;
            graphics.DrawLine(pen, rect.Left, y, rect.Right, y);
            graphics.DrawLine(pen, rect.Left, y - 4, rect.Left, y + 4);
            graphics.DrawLine(pen, rect.Right, y - 4, rect.Right, y + 4);
        }
    }

    /// <summary>
    /// Runs the whole batch in one transaction, so all deletions and creations across the views are
    /// committed together.
    /// </summary>
    void BtnExecuteDimensions_Click(object sender, EventArgs e)
    {
        // Nothing is opened or changed when no view is checked.
        List<View> views = GetCheckedDimensionViews();

        if (views.Count == 0)
        {
            MessageBox.Show("Seleziona almeno una vista 2D.");
            return;
        }

        int created = 0;
        int deleted = 0;

        using (Transaction t = new Transaction(_doc, "VALVINO Autoquotatura"))
        {
            t.Start();

            // The type may come back null; the thickness helpers then leave the new dimensions on
            // their default type.
            DimensionType dimensionType = GetSelectedDimensionType();

            foreach (View view in views)
            {
                // Rilancio idempotente: prima elimina solo le quote automatiche VALVINO
                // sulla vista corrente, poi ricrea le quote pulite.
                deleted += DeleteExistingAutoDimensions(view);

                string viewMode = GetSmartDimensionViewMode(view);

                // Walls are kept only when Location is a LocationCurve, because the thickness
                // helpers cast Location to LocationCurve directly.
                List<Wall> walls = new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(w => w.Location is LocationCurve)
                    .Where(w => IsElementValidForSmartDimensionMode(view, w))
                    .Where(w => HasSmartDimensionMinimumThickness(view, w))
                    .ToList();

                List<Floor> floors = new FilteredElementCollector(_doc, view.Id)
                    .OfClass(typeof(Floor))
                    .Cast<Floor>()
                    .Where(f => IsElementValidForSmartDimensionMode(view, f))
                    .Where(f => HasSmartDimensionMinimumThickness(view, f))
                    .ToList();

                // Section and elevation views get section, floor spacing, thickness (up to 36) and
                // overall wall dimensions. Any other mode gets overall wall, plan wall and
                // thickness dimensions (up to 48).
                if (viewMode == "Sezione" || viewMode == "Prospetto")
                {
                    created += TryCreateReadableSectionDimensions(view, walls, floors, dimensionType);
                    created += TryCreateFloorSpacingDimensions(view, floors, dimensionType);
                    created += TryCreateSelectedWallThicknessDimensions(view, walls, dimensionType, 36);
                    created += TryCreateOverallWallDimensions(view, walls, dimensionType);
                }
                else
                {
                    created += TryCreateOverallWallDimensions(view, walls, dimensionType);
                    created += TryCreateReadablePlanWallDimensions(view, walls, dimensionType);
                    created += TryCreateSelectedWallThicknessDimensions(view, walls, dimensionType, 48);
                }
            }

            t.Commit();
        }

        // The preview is rebuilt after the commit so that it reflects the dimensions now in the
        // document.
        RefreshDimensionPreview();
        pnlDimensionPreview.Invalidate();
        MessageBox.Show("Autoquotatura completata. Quote create: " + created + ". Quote VALVINO aggiornate: " + deleted);
    }

    /// <summary>
    /// Collects the ids first and deletes them in one call. Returns how many were removed, and 0
    /// without calling Delete when none match.
    /// </summary>
    int DeleteExistingAutoDimensions(View view)
    {
        List<ElementId> ids = new FilteredElementCollector(_doc, view.Id)
            .OfClass(typeof(Dimension))
            .Cast<Dimension>()
            .Where(IsValvinoAutoDimension)
            .Select(d => d.Id)
            .ToList();

        if (ids.Count == 0)
            return 0;

        _doc.Delete(ids);
        return ids.Count;
    }

    // Crea la quota dello spessore sulle facce esterna e interna della parete,
    // con la linea di quota perpendicolare alla parete nel suo punto medio.
    bool TryCreateWallThicknessDimension(View view, Wall wall, DimensionType dimensionType)
    {
        // Any exception yields false, so one unsuitable wall does not stop the batch.
        try
        {
            IList<Reference> exterior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            IList<Reference> interior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);

            if (exterior == null || interior == null || exterior.Count == 0 || interior.Count == 0)
                return false;

            LocationCurve locationCurve = wall.Location as LocationCurve;
            // Only straight walls are handled; a curved location curve gives null here and the
            // method returns false.
            Line centerLine = locationCurve.Curve as Line;

            if (centerLine == null)
                return false;

            XYZ p0 = centerLine.GetEndPoint(0);
            XYZ p1 = centerLine.GetEndPoint(1);
            XYZ wallDir = (p1 - p0).Normalize();
            // Rotates the wall direction by 90° in the XY plane, so the dimension line crosses the
            // wall at right angles through its midpoint.
            XYZ normal = new XYZ(-wallDir.Y, wallDir.X, 0).Normalize();
            XYZ mid = (p0 + p1) / 2.0;
            // Half-length of the dimension line in model feet, at least 1. A wall 0.3 wide gives
            // max(1, 0.75) = 1; a wall 0.98 wide gives 2.45, so the line is 4.9 long.
            double halfLine = Math.Max(1.0, wall.Width * 2.5);
            XYZ a = mid - normal * halfLine;
            XYZ b = mid + normal * halfLine;

            ReferenceArray refs = new ReferenceArray();
            refs.Append(exterior.First());
            refs.Append(interior.First());

            Dimension dim = _doc.Create.NewDimension(view, Line.CreateBound(a, b), refs);

            if (dim != null && dimensionType != null)
                dim.ChangeTypeId(dimensionType.Id);

            // The mark is what lets a later run find and delete this dimension before it creates
            // new ones.
            MarkAutoDimension(dim);
            return dim != null;
        }
        catch
        {
            return false;
        }
    }

    // Variante che crea la quota dello spessore sulla linea di quota fornita.
    bool TryCreateWallThicknessDimensionOnLine(View view, Wall wall, Line dimensionLine, DimensionType dimensionType)
    {
        try
        {
            // Same reference pair as the midpoint variant, but the caller supplies the line, so it
            // must cross both faces.
            IList<Reference> exterior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
            IList<Reference> interior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);

            if (exterior == null || interior == null || exterior.Count == 0 || interior.Count == 0 || dimensionLine == null)
                return false;

            ReferenceArray refs = new ReferenceArray();
            refs.Append(exterior.First());
            refs.Append(interior.First());

            Dimension dim = _doc.Create.NewDimension(view, dimensionLine, refs);

            if (dim != null && dimensionType != null)
                dim.ChangeTypeId(dimensionType.Id);

            MarkAutoDimension(dim);
            return dim != null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns how many thickness dimensions were created. maxCount is one budget shared by the
    /// vertical and horizontal passes, and only successful creations use it.
    /// </summary>
    int TryCreateSelectedWallThicknessDimensions(
        View view,
        List<Wall> walls,
        DimensionType dimensionType,
        int maxCount)
    {
        if (walls == null || walls.Count == 0)
            return 0;

        // Each wall's box comes from its bounding box in this view. Walls with no box, a
        // non-straight curve or a length below SmartDimensionMinLengthFeet are dropped. The rest
        // are sorted longest first before grouping.
        List<DimensionWallBox> boxes = walls
            .Select(w => new
            {
                Wall = w,
                Box = w.get_BoundingBox(view),
                Line = ((LocationCurve)w.Location).Curve as Line
            })
            .Where(x => x.Box != null && x.Line != null)
            .Where(x => x.Line.Length >= SmartDimensionMinLengthFeet)
            .OrderByDescending(x => x.Line.Length)
            .Select(x => new DimensionWallBox
            {
                Wall = x.Wall,
                Box = x.Box,
                Cx = (x.Box.Min.X + x.Box.Max.X) * 0.5,
                Cy = (x.Box.Min.Y + x.Box.Max.Y) * 0.5
            })
            .ToList();

        int count = 0;

        // Prima quota murature verticali, raggruppate per fascia orizzontale.
        List<DimensionWallBox> vertical = boxes
            .Where(x =>
                x.Box.Max.Y - x.Box.Min.Y >= SmartDimensionMinLengthFeet &&
                (x.Box.Max.Y - x.Box.Min.Y) > (x.Box.Max.X - x.Box.Min.X))
            .ToList();

        foreach (List<DimensionWallBox> row in GroupVerticalWallRows(vertical))
        {
            // A row's walls share the average centre Y, so their dimensions line up where the
            // boxes allow it.
            double rowY = row.Average(x => x.Cy);

            foreach (DimensionWallBox x in row.OrderBy(x => x.Box.Min.X).ToList())
            {
                // Vertical walls are processed first, so they can use the whole budget and leave
                // none for horizontal walls.
                if (count >= maxCount)
                    return count;

                // Clamps the row Y into the wall's box with a 0.05 inset, so the line still
                // crosses this wall. Example: box Y 0 to 10 and rowY 12 give y = 9.95.
                double y = Math.Max(x.Box.Min.Y + 0.05, Math.Min(rowY, x.Box.Max.Y - 0.05));

                if (TryCreateWallThicknessDimensionOnLine(
                    view,
                    x.Wall,
                    Line.CreateBound(
                        new XYZ(x.Box.Min.X - x.Wall.Width * 1.4, y, 0),
                        new XYZ(x.Box.Max.X + x.Wall.Width * 1.4, y, 0)),
                    dimensionType))
                {
                    count++;
                }
            }
        }

        // Poi quota murature orizzontali, raggruppate per fascia verticale.
        List<DimensionWallBox> horizontal = boxes
            .Where(x =>
                x.Box.Max.X - x.Box.Min.X >= SmartDimensionMinLengthFeet &&
                (x.Box.Max.X - x.Box.Min.X) >= (x.Box.Max.Y - x.Box.Min.Y))
            .ToList();

        foreach (List<DimensionWallBox> col in GroupHorizontalWallColumns(horizontal))
        {
            // The column's average centre X aligns the vertical dimension lines, and it is clamped
            // into each box below in the same way.
            double colX = col.Average(x => x.Cx);

            foreach (DimensionWallBox x in col.OrderBy(x => x.Box.Min.Y).ToList())
            {
                if (count >= maxCount)
                    return count;

                double lineX = Math.Max(x.Box.Min.X + 0.05, Math.Min(colX, x.Box.Max.X - 0.05));

                if (TryCreateWallThicknessDimensionOnLine(
                    view,
                    x.Wall,
                    Line.CreateBound(
                        new XYZ(lineX, x.Box.Min.Y - x.Wall.Width * 1.4, 0),
                        new XYZ(lineX, x.Box.Max.Y + x.Wall.Width * 1.4, 0)),
                    dimensionType))
                {
                    count++;
                }
            }
        }

        return count;
    }

}
}
