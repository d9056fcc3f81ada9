/*
 * Adds Revit dimensions between walls, and in sections also floors, in a given view, placing each
 * one from the elements' axis-aligned bounding boxes in that view. Each public-facing routine
 * collects wall boxes with their centres, bails out with 0 when fewer than two usable boxes
 * remain, derives dimension-line positions from the overall extents, and counts only the calls
 * that return a non-null dimension. The plan routine first clusters walls into rows and columns
 * with the two grouping helpers, then dimensions adjacent pairs inside each cluster. Coordinates
 * are Revit internal units (feet), and every dimension line is built at Z = 0.
 */
using ClosedXML.Excel;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using View = Autodesk.Revit.DB.View;

namespace VALVINO
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Creates up to two overall dimensions, total width above the walls and total height to
        /// their right, and returns how many succeeded (0, 1 or 2).
        /// </summary>
        private int TryCreateOverallWallDimensions(View view, List<Wall> walls, DimensionType dimensionType)
        {
            int count = 0;
            List<DimensionWallBox> wallBoxes = walls.Select(delegate (Wall wall)
            {
                DimensionWallBox result = new DimensionWallBox();
                result.Wall = wall;
                // Walls for which GetWallRectificationBox returns null are filtered out by the
                // Where below, so later Min/Max calls only see real boxes.
                result.Box = GetWallRectificationBox(wall, view);
                return result;
            }).Where((DimensionWallBox x) => x.Box != null).Select(delegate (DimensionWallBox x)
            {
                x.Cx = (x.Box.Min.X + x.Box.Max.X) * 0.5;
                x.Cy = (x.Box.Min.Y + x.Box.Max.Y) * 0.5;
                return x;
            }).ToList<DimensionWallBox>();
            // Fewer than two boxed walls gives no meaningful overall span; also guarantees the
            // Min/Max/First calls below never run on an empty list.
            if (wallBoxes.Count < 2)
            {
                return 0;
            }
            double overallMinX = wallBoxes.Min((DimensionWallBox x) => x.Box.Min.X);
            double overallMinY = wallBoxes.Min((DimensionWallBox x) => x.Box.Min.Y);
            double overallMaxX = wallBoxes.Max((DimensionWallBox x) => x.Box.Max.X);
            double overallMaxY = wallBoxes.Max((DimensionWallBox x) => x.Box.Max.Y);
            // Offset is 10% of the smaller extent but never less than 4 feet: for extents 30 x 20
            // it is max(2, 4) = 4; for 100 x 80 it is 8.
            double offset = Math.Max(Math.Min(overallMaxX - overallMinX, overallMaxY - overallMinY) * 0.1, 4.0);
            // OrderBy is stable, so ties on an extreme coordinate pick the wall that came first in
            // the input list.
            Wall leftWall = wallBoxes.OrderBy((DimensionWallBox x) => x.Box.Min.X).First<DimensionWallBox>().Wall;
            Wall rightWall = wallBoxes.OrderByDescending((DimensionWallBox x) => x.Box.Max.X).First<DimensionWallBox>().Wall;
            Wall lowerWall = wallBoxes.OrderBy((DimensionWallBox x) => x.Box.Min.Y).First<DimensionWallBox>().Wall;
            Wall upperWall = wallBoxes.OrderByDescending((DimensionWallBox x) => x.Box.Max.Y).First<DimensionWallBox>().Wall;
            // Horizontal line placed offset above the highest box edge, spanning the full X range,
            // measuring from the leftmost wall to the rightmost wall.
            if (TryCreateDimensionBetweenWallFaces(view, leftWall, rightWall, Line.CreateBound(new XYZ(overallMinX, overallMaxY + offset, 0.0), new XYZ(overallMaxX, overallMaxY + offset, 0.0)), dimensionType) != null)
            {
                count++;
            }
            // Vertical line placed offset right of the rightmost box edge, spanning the full Y
            // range, measuring from the lowest wall to the highest wall.
            if (TryCreateDimensionBetweenWallFaces(view, lowerWall, upperWall, Line.CreateBound(new XYZ(overallMaxX + offset, overallMinY, 0.0), new XYZ(overallMaxX + offset, overallMaxY, 0.0)), dimensionType) != null)
            {
                count++;
            }
            return count;
        }

        /// <summary>
        /// Section layout: one chain through all walls on the left, one chain through upper walls
        /// on top, and floor chains handled by TryCreateFloorChainDimensions; returns the total
        /// created.
        /// </summary>
        private int TryCreateSectionStyleDimensions(View view, List<Wall> walls, List<Floor> floors, DimensionType dimensionType)
        {
            int count = 0;
            // Early exit before any bounding-box queries; proceeds when either list has two or
            // more elements.
            if (walls.Count < 2 && floors.Count < 2)
            {
                return 0;
            }
            List<DimensionWallBox> wallBoxes = walls.Select(delegate (Wall wall)
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                if (bb == null)
                {
                    return null;
                }
                return new DimensionWallBox
                {
                    Wall = wall,
                    Box = bb,
                    Cx = (bb.Min.X + bb.Max.X) * 0.5,
                    Cy = (bb.Min.Y + bb.Max.Y) * 0.5
                };
            }).Where((DimensionWallBox x) => x != null).ToList<DimensionWallBox>();
            var floorBoxes = floors.Select(delegate (Floor floor)
            {
                BoundingBoxXYZ bb = floor.get_BoundingBox(view);
                // Floors keep the raw box; the Where below drops those with no box in this view.
                return new { Floor = floor, Box = bb };
            }).Where(x => x.Box != null).ToList();
            // Rechecked because elements without a bounding box in the view have now been removed.
            if (wallBoxes.Count < 2 && floorBoxes.Count < 2)
            {
                return 0;
            }
            // Extents span walls and floors together so chains clear every element.
            List<BoundingBoxXYZ> allBoxes = wallBoxes.Select((DimensionWallBox x) => x.Box).Concat(floorBoxes.Select(x => x.Box)).ToList<BoundingBoxXYZ>();
            double overallMinX = allBoxes.Min((BoundingBoxXYZ x) => x.Min.X);
            double minY = allBoxes.Min((BoundingBoxXYZ x) => x.Min.Y);
            double overallMaxX = allBoxes.Max((BoundingBoxXYZ x) => x.Max.X);
            double maxY = allBoxes.Max((BoundingBoxXYZ x) => x.Max.Y);
            // Base offset has a 5-foot floor; for extents 40 x 10 it is 5, giving wall chains at
            // 10.5 and floor chains at 16 feet out, so floor chains sit outside wall chains.
            double dimOffset = Math.Max(Math.Min(overallMaxX - overallMinX, maxY - minY) * 0.1, 5.0);
            double wallChainOffset = dimOffset * 2.1;
            double floorChainOffset = dimOffset * 3.2;
            // Despite the name, this holds every wall, ordered bottom to top by vertical centre,
            // for the chain drawn left of the extents.
            List<DimensionWallBox> leftWalls = wallBoxes.OrderBy((DimensionWallBox x) => (x.Box.Min.Y + x.Box.Max.Y) * 0.5).ToList<DimensionWallBox>();
            if (TryCreateWallChainDimension(view, leftWalls.Select((DimensionWallBox x) => x.Wall).ToList<Wall>(), Line.CreateBound(new XYZ(overallMinX - wallChainOffset, minY, 0.0), new XYZ(overallMinX - wallChainOffset, maxY, 0.0)), dimensionType) != null)
            {
                count++;
            }
            // Only walls whose box bottom lies above the vertical midpoint qualify; with minY 0
            // and maxY 20 a wall must have Min.Y > 10.
            List<DimensionWallBox> topWalls = wallBoxes.Where((DimensionWallBox x) => x.Box.Min.Y > (minY + maxY) * 0.5).OrderBy((DimensionWallBox x) => (x.Box.Min.X + x.Box.Max.X) * 0.5).ToList<DimensionWallBox>();
            if (TryCreateWallChainDimension(view, topWalls.Select((DimensionWallBox x) => x.Wall).ToList<Wall>(), Line.CreateBound(new XYZ(overallMinX, maxY + wallChainOffset, 0.0), new XYZ(overallMaxX, maxY + wallChainOffset, 0.0)), dimensionType) != null)
            {
                count++;
            }
            count += TryCreateFloorChainDimensions(view, floorBoxes.Select(x => x.Floor).ToList<Floor>(), overallMinX, minY, overallMaxX, maxY, floorChainOffset, dimensionType);
            return count;
        }

        /// <summary>
        /// Dimensions the clear gap between each pair of walls that are neighbours in vertical
        /// order, stacking the lines to the left of all walls.
        /// </summary>
        private int TryCreateReadableSectionDimensions(View view, List<Wall> walls, List<Floor> floors, DimensionType dimensionType)
        {
            int count = 0;
            List<DimensionWallBox> wallBoxes = walls.Select(delegate (Wall wall)
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                if (bb == null)
                {
                    return null;
                }
                return new DimensionWallBox
                {
                    Wall = wall,
                    Box = bb,
                    Cx = (bb.Min.X + bb.Max.X) * 0.5,
                    Cy = (bb.Min.Y + bb.Max.Y) * 0.5
                };
            }).Where((DimensionWallBox x) => x != null).ToList<DimensionWallBox>();
            if (wallBoxes.Count < 2)
            {
                return 0;
            }
            double overallMinX = wallBoxes.Min((DimensionWallBox x) => x.Box.Min.X);
            double overallMaxX = wallBoxes.Max((DimensionWallBox x) => x.Box.Max.X);
            double overallMinY = wallBoxes.Min((DimensionWallBox x) => x.Box.Min.Y);
            double overallMaxY = wallBoxes.Max((DimensionWallBox x) => x.Box.Max.Y);
            // Same formula as elsewhere but with a 12% factor and a 5-foot minimum.
            double leftDimOffset = Math.Max(Math.Min(overallMaxX - overallMinX, overallMaxY - overallMinY) * 0.12, 5.0);
            List<DimensionWallBox> ordered = wallBoxes.OrderBy((DimensionWallBox x) => (x.Box.Min.Y + x.Box.Max.Y) * 0.5).ToList<DimensionWallBox>();
            int localCount = 0;
            // Pairs are consecutive only, so each wall is compared with the next one up, never
            // with walls further away.
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                DimensionWallBox lower = ordered[i];
                DimensionWallBox upper = ordered[i + 1];
                // Gap is upper bottom minus lower top; overlapping boxes give a negative gap and
                // are skipped along with gaps under the minimum spacing.
                if (upper.Box.Min.Y - lower.Box.Max.Y < SmartDimensionMinSpacingFeet)
                {
                    continue;
                }
                // The pair must also share at least the minimum length of X range, otherwise they
                // do not face each other.
                double overlapMinX = Math.Max(lower.Box.Min.X, upper.Box.Min.X);
                double overlapMaxX = Math.Min(lower.Box.Max.X, upper.Box.Max.X);
                if (overlapMaxX - overlapMinX < SmartDimensionMinLengthFeet)
                {
                    continue;
                }
                // localCount % 3 cycles the multiplier through 1.8, 2.35, 2.9; with leftDimOffset
                // 5 the lines sit 9, 11.75 and 14.5 feet left of overallMinX, then repeat. Only
                // successful dimensions advance the cycle.
                double dimX = overallMinX - leftDimOffset * (1.8 + (localCount % 3) * 0.55);
                // Line runs exactly across the gap, from the lower box top to the upper box
                // bottom.
                if (TryCreateDimensionBetweenWallFaces(view, lower.Wall, upper.Wall, Line.CreateBound(new XYZ(dimX, lower.Box.Max.Y, 0.0), new XYZ(dimX, upper.Box.Min.Y, 0.0)), dimensionType) != null)
                {
                    count++;
                    localCount++;
                }
            }
            return count;
        }

        /// <summary>
        /// Plan layout: horizontal dimensions between neighbouring vertical walls in each row, then
        /// vertical dimensions between neighbouring horizontal walls in each column, each direction
        /// capped at 60 created dimensions.
        /// </summary>
        private int TryCreateReadablePlanWallDimensions(View view, List<Wall> walls, DimensionType dimensionType)
        {
            int count = 0;
            List<DimensionWallBox> wallBoxes = walls.Select(delegate (Wall wall)
            {
                BoundingBoxXYZ bb = wall.get_BoundingBox(view);
                if (bb == null)
                {
                    return null;
                }
                return new DimensionWallBox
                {
                    Wall = wall,
                    Box = bb,
                    Cx = (bb.Min.X + bb.Max.X) * 0.5,
                    Cy = (bb.Min.Y + bb.Max.Y) * 0.5
                };
            }).Where((DimensionWallBox x) => x != null).ToList<DimensionWallBox>();
            if (wallBoxes.Count < 2)
            {
                return 0;
            }
            // Vertical walls are at least the minimum length tall and strictly taller than wide; a
            // square box therefore counts as horizontal below, never both.
            List<DimensionWallBox> verticalWalls = wallBoxes.Where((DimensionWallBox x) => x.Box.Max.Y - x.Box.Min.Y >= SmartDimensionMinLengthFeet && x.Box.Max.Y - x.Box.Min.Y > x.Box.Max.X - x.Box.Min.X).OrderBy((DimensionWallBox x) => (x.Box.Min.X + x.Box.Max.X) * 0.5).ToList<DimensionWallBox>();
            int createdHorizontal = 0;
            foreach (List<DimensionWallBox> row in this.GroupVerticalWallRows(verticalWalls))
            {
                List<DimensionWallBox> rowOrdered = row.OrderBy((DimensionWallBox x) => x.Box.Min.X).ToList<DimensionWallBox>();
                // The row's mean centre Y is the preferred height for its dimension lines so a
                // row's dimensions tend to line up.
                double preferredY = row.Average((DimensionWallBox x) => x.Cy);
                // The cap of 60 counts only successful dimensions across all rows; once reached,
                // remaining pairs in every later row are skipped.
                for (int i = 0; i < rowOrdered.Count - 1 && createdHorizontal < 60; i++)
                {
                    DimensionWallBox left = rowOrdered[i];
                    DimensionWallBox right = rowOrdered[i + 1];
                    // Adjacent walls in Min.X order must be separated by at least the minimum
                    // spacing; touching or overlapping boxes give a gap of zero or less.
                    if (right.Box.Min.X - left.Box.Max.X < SmartDimensionMinSpacingFeet)
                    {
                        continue;
                    }
                    double overlapMinY = Math.Max(left.Box.Min.Y, right.Box.Min.Y);
                    double overlapMaxY = Math.Min(left.Box.Max.Y, right.Box.Max.Y);
                    if (overlapMaxY - overlapMinY < SmartDimensionMinLengthFeet)
                    {
                        continue;
                    }
                    // Clamps the preferred Y into the shared Y range: with overlap 2..8 and
                    // preferred 10 the line goes at 8, with preferred 5 it stays at 5.
                    double chosenY = Math.Max(overlapMinY, Math.Min(preferredY, overlapMaxY));
                    // Line spans the clear gap from the left wall's right edge to the right wall's
                    // left edge.
                    if (TryCreateDimensionBetweenWallFaces(view, left.Wall, right.Wall, Line.CreateBound(new XYZ(left.Box.Max.X, chosenY, 0.0), new XYZ(right.Box.Min.X, chosenY, 0.0)), dimensionType) != null)
                    {
                        count++;
                        createdHorizontal++;
                    }
                }
            }
            // Horizontal walls use >= on width, so ties between width and height land here.
            List<DimensionWallBox> horizontalWalls = wallBoxes.Where((DimensionWallBox x) => x.Box.Max.X - x.Box.Min.X >= SmartDimensionMinLengthFeet && x.Box.Max.X - x.Box.Min.X >= x.Box.Max.Y - x.Box.Min.Y).OrderBy((DimensionWallBox x) => (x.Box.Min.Y + x.Box.Max.Y) * 0.5).ToList<DimensionWallBox>();
            int createdVertical = 0;
            foreach (List<DimensionWallBox> column in this.GroupHorizontalWallColumns(horizontalWalls))
            {
                List<DimensionWallBox> columnOrdered = column.OrderBy((DimensionWallBox x) => x.Box.Min.Y).ToList<DimensionWallBox>();
                // Mirror of the row case: mean centre X of the column is the preferred position,
                // clamped into the pair's shared X range below.
                double preferredX = column.Average((DimensionWallBox x) => x.Cx);
                for (int j = 0; j < columnOrdered.Count - 1 && createdVertical < 60; j++)
                {
                    DimensionWallBox lower = columnOrdered[j];
                    DimensionWallBox upper = columnOrdered[j + 1];
                    if (upper.Box.Min.Y - lower.Box.Max.Y < SmartDimensionMinSpacingFeet)
                    {
                        continue;
                    }
                    double overlapMinX = Math.Max(lower.Box.Min.X, upper.Box.Min.X);
                    double overlapMaxX = Math.Min(lower.Box.Max.X, upper.Box.Max.X);
                    if (overlapMaxX - overlapMinX < SmartDimensionMinLengthFeet)
                    {
                        continue;
                    }
                    double chosenX = Math.Max(overlapMinX, Math.Min(preferredX, overlapMaxX));
                    if (TryCreateDimensionBetweenWallFaces(view, lower.Wall, upper.Wall, Line.CreateBound(new XYZ(chosenX, lower.Box.Max.Y, 0.0), new XYZ(chosenX, upper.Box.Min.Y, 0.0)), dimensionType) != null)
                    {
                        count++;
                        createdVertical++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Greedily clusters walls into rows by Y overlap: each wall, taken bottom to top by
        /// centre, joins the first existing row whose combined Y span overlaps its own by at least
        /// the minimum length, else starts a new row.
        /// </summary>
        private List<List<DimensionWallBox>> GroupVerticalWallRows(List<DimensionWallBox> walls)
        {
            List<List<DimensionWallBox>> rows = new List<List<DimensionWallBox>>();
            foreach (DimensionWallBox item in walls.OrderBy((DimensionWallBox x) => x.Cy))
            {
                List<DimensionWallBox> row = null;
                foreach (List<DimensionWallBox> currentRow in rows)
                {
                    // The row's span is the union of its members' ranges, so it widens as walls
                    // join and can later absorb walls that overlap no single member enough.
                    double rowMinY = currentRow.Min((DimensionWallBox x) => x.Box.Min.Y);
                    double rowMaxY = currentRow.Max((DimensionWallBox x) => x.Box.Max.Y);
                    double overlap = Math.Min(rowMaxY, item.Box.Max.Y) - Math.Max(rowMinY, item.Box.Min.Y);
                    if (overlap >= SmartDimensionMinLengthFeet)
                    {
                        row = currentRow;
                        break;
                    }
                }
                if (row == null)
                {
                    row = new List<DimensionWallBox>();
                    rows.Add(row);
                }
                row.Add(item);
            }
            // Single-wall rows are dropped since they have no neighbour to dimension to; rows keep
            // creation order.
            return rows.Where((List<DimensionWallBox> x) => x.Count >= 2).ToList<List<DimensionWallBox>>();
        }

        /// <summary>
        /// Same greedy clustering as GroupVerticalWallRows but along X: walls taken left to right
        /// by centre join the first column whose combined X span overlaps theirs by at least the
        /// minimum length.
        /// </summary>
        private List<List<DimensionWallBox>> GroupHorizontalWallColumns(List<DimensionWallBox> walls)
        {
            List<List<DimensionWallBox>> columns = new List<List<DimensionWallBox>>();
            foreach (DimensionWallBox item in walls.OrderBy((DimensionWallBox x) => x.Cx))
            {
                List<DimensionWallBox> column = null;
                foreach (List<DimensionWallBox> currentColumn in columns)
                {
                    double columnMinX = currentColumn.Min((DimensionWallBox x) => x.Box.Min.X);
                    double columnMaxX = currentColumn.Max((DimensionWallBox x) => x.Box.Max.X);
                    double overlap = Math.Min(columnMaxX, item.Box.Max.X) - Math.Max(columnMinX, item.Box.Min.X);
                    if (overlap >= SmartDimensionMinLengthFeet)
                    {
                        column = currentColumn;
                        break;
                    }
                }
                if (column == null)
                {
                    column = new List<DimensionWallBox>();
                    columns.Add(column);
                }
                column.Add(item);
            }
            // Columns with one wall are discarded, so an empty input or all-isolated walls yield
            // an empty list.
            return columns.Where((List<DimensionWallBox> x) => x.Count >= 2).ToList<List<DimensionWallBox>>();
        }
    }
}
