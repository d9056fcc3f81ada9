/*
 * Adds Revit dimensions that show the spacing between walls and between floors in a view, and
 * builds a form tab that imports standards from a closed model. Walls are split into
 * near-horizontal and near-vertical groups and sorted by midpoint. Each group is thinned by a
 * minimum spacing and handed to a chain builder, which gathers side-face references, drops
 * duplicates by stable representation and calls NewDimension on a line offset from the group.
 * Floors take a similar path, using their bounding boxes in the view and their top and bottom
 * planar faces. The chain builders swallow Revit failures and return null, so callers only count
 * the dimensions that were actually created.
 */
using System;
using System.IO;
using System.Linq;
using WinForms = System.Windows.Forms;
using System.Collections.Generic;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace VALVINO
{
    public partial class MainForm : WinForms.Form
    {
        /// <summary>
        /// Returns how many dimensions were created, at most two, because each group call yields 0
        /// or 1. A wall is horizontal when the Y component of its unit direction is below 0.2,
        /// which is within about 11.5 degrees of the X axis. A wall from (0,0) to (10,1) has a
        /// direction of about (0.995, 0.0995), so it counts as horizontal. A 45 degree wall has
        /// components near 0.707 and falls into neither group.
        /// </summary>
        private int TryCreateWallSpacingDimensions(View view, List<Wall> walls, DimensionType dimensionType)
        {
            int created = 0;

            // Walls for which GetLine returns null are dropped here, so they never reach either
            // group.
            List<WallLineInfo> wallLines = walls
                .Select(x => new WallLineInfo { Wall = x, Curve = GetLine(x) })
                .Where(x => x.Curve != null)
                .ToList();

            // Horizontal walls are ordered by midpoint Y, so that neighbouring list entries are
            // neighbouring parallel walls. The group method relies on this order when it measures
            // gaps.
            List<WallLineInfo> horizontalWalls = wallLines
                .Where(x => Math.Abs((x.Curve.GetEndPoint(1) - x.Curve.GetEndPoint(0)).Normalize().Y) < 0.2)
                .OrderBy(x => (x.Curve.GetEndPoint(0).Y + x.Curve.GetEndPoint(1).Y) / 2.0)
                .ToList();

            // Vertical walls are ordered the same way, but by midpoint X.
            List<WallLineInfo> verticalWalls = wallLines
                .Where(x => Math.Abs((x.Curve.GetEndPoint(1) - x.Curve.GetEndPoint(0)).Normalize().X) < 0.2)
                .OrderBy(x => (x.Curve.GetEndPoint(0).X + x.Curve.GetEndPoint(1).X) / 2.0)
                .ToList();

            // The boolean tells the group method which axis to measure gaps on and where to place
            // the dimension line.
            created += TryCreateWallSpacingDimensionsInGroup(view, horizontalWalls, dimensionType, true);
            created += TryCreateWallSpacingDimensionsInGroup(view, verticalWalls, dimensionType, false);
            return created;
        }

        /// <summary>
        /// Floors are ordered by the centre Y of their view bounding box, and floors without a box
        /// are skipped. The offset is 12% of the smaller overall extent, but never less than 5. For
        /// extents of 100 by 40, 40*0.12=4.8, which is raised to 5. For 100 by 80, the offset is
        /// 9.6.
        /// </summary>
        private int TryCreateFloorSpacingDimensions(View view, List<Floor> floors, DimensionType dimensionType)
        {
            var floorBoxes = floors
                .Select(x => new
                {
                    Floor = x,
                    Box = x.get_BoundingBox(view)
                })
                .Where(x => x.Box != null)
                .OrderBy(x => (x.Box.Min.Y + x.Box.Max.Y) * 0.5)
                .ToList();

            // Spacing needs at least two floors, so one or none creates nothing.
            if (floorBoxes.Count < 2) return 0;

            double minX = floorBoxes.Min(x => x.Box.Min.X);
            double maxX = floorBoxes.Max(x => x.Box.Max.X);
            double minY = floorBoxes.Min(x => x.Box.Min.Y);
            double maxY = floorBoxes.Max(x => x.Box.Max.Y);
            double offset = Math.Max(Math.Min(maxX - minX, maxY - minY) * 0.12, 5.0);

            return TryCreateFloorChainDimensions(
                view,
                floorBoxes.Select(x => x.Floor).ToList(),
                minX,
                minY,
                maxX,
                maxY,
                offset,
                dimensionType
            );
        }

        /// <summary>
        /// Creates up to two vertical dimension lines. The first chains every floor and sits at
        /// maxX + 1.8*offset. The second, at minX - 2.6*offset, chains only the floors that border
        /// a gap of at least SmartDimensionMinSpacingFeet. With an offset of 5, the lines sit 9 to
        /// the right and 13 to the left of the floors' extents.
        /// </summary>
        private int TryCreateFloorChainDimensions(
            View view,
            List<Floor> floors,
            double minX,
            double minY,
            double maxX,
            double maxY,
            double offset,
            DimensionType dimensionType)
        {
            int created = 0;
            if (floors == null || floors.Count == 0) return created;

            if (TryCreateFloorChainDimension(
                view,
                floors,
                Line.CreateBound(new XYZ(maxX + offset * 1.8, minY, 0.0), new XYZ(maxX + offset * 1.8, maxY, 0.0)),
                dimensionType) != null)
            {
                created++;
            }

            // Floors are sorted again here by Min.Y rather than by centre, because the gap below
            // is measured from one box's top to the next box's bottom.
            var floorBoxes = floors
                .Select(x => new { Floor = x, Box = x.get_BoundingBox(view) })
                .Where(x => x.Box != null)
                .OrderBy(x => x.Box.Min.Y)
                .ToList();

            List<Floor> interiorFloors = new List<Floor>();
            for (int i = 0; i < floorBoxes.Count - 1; i++)
            {
                // Boxes that overlap in Y give a negative gap and never qualify. If A.Max.Y is 10
                // and B.Min.Y is 14, the gap is 4.
                double gap = floorBoxes[i + 1].Box.Min.Y - floorBoxes[i].Box.Max.Y;
                if (gap >= SmartDimensionMinSpacingFeet)
                {
                    // The Contains checks keep a floor from being added twice when it borders two
                    // qualifying gaps. Floors stay in ascending Min.Y order.
                    if (!interiorFloors.Contains(floorBoxes[i].Floor)) interiorFloors.Add(floorBoxes[i].Floor);
                    if (!interiorFloors.Contains(floorBoxes[i + 1].Floor)) interiorFloors.Add(floorBoxes[i + 1].Floor);
                }
            }

            // Each qualifying gap adds two different floors, so this holds once any gap qualifies.
            if (interiorFloors.Count >= 2)
            {
                if (TryCreateFloorChainDimension(
                    view,
                    interiorFloors,
                    Line.CreateBound(new XYZ(minX - offset * 2.6, minY, 0.0), new XYZ(minX - offset * 2.6, maxY, 0.0)),
                    dimensionType) != null)
                {
                    created++;
                }
            }

            return created;
        }

        /// <summary>
        /// Returns 1 if one chain dimension was created, otherwise 0. The offset uses the floor
        /// formula times 1.85. For extents of 50 by 20, 2.4 is raised to 5 and then becomes 9.25.
        /// </summary>
        private int TryCreateWallSpacingDimensionsInGroup(View view, List<WallLineInfo> walls, DimensionType dimensionType, bool horizontalWalls)
        {
            if (walls == null || walls.Count < 2) return 0;

            double minX = walls.Min(x => Math.Min(x.Curve.GetEndPoint(0).X, x.Curve.GetEndPoint(1).X));
            double maxX = walls.Max(x => Math.Max(x.Curve.GetEndPoint(0).X, x.Curve.GetEndPoint(1).X));
            double minY = walls.Min(x => Math.Min(x.Curve.GetEndPoint(0).Y, x.Curve.GetEndPoint(1).Y));
            double maxY = walls.Max(x => Math.Max(x.Curve.GetEndPoint(0).Y, x.Curve.GetEndPoint(1).Y));
            double offset = Math.Max(Math.Min(maxX - minX, maxY - minY) * 0.12, 5.0) * 1.85;

            List<Wall> interiorWalls = new List<Wall>();

            // The first wall is always kept. Each later wall is kept when its midpoint lies at
            // least the minimum spacing from the wall just before it in sorted order, whether or
            // not that wall was kept. With midpoints 0, 0.3 and 0.6 and a threshold of 0.5, both
            // gaps are 0.3, so only the first wall survives.
            for (int i = 0; i < walls.Count; i++)
            {
                if (i == 0 && !interiorWalls.Contains(walls[i].Wall))
                    interiorWalls.Add(walls[i].Wall);

                // The last wall has no successor to compare with, but it may already have been
                // added by the previous iteration.
                if (i >= walls.Count - 1) continue;

                Line currentLine = walls[i].Curve;
                Line nextLine = walls[i + 1].Curve;
                XYZ currentMid = (currentLine.GetEndPoint(0) + currentLine.GetEndPoint(1)) * 0.5;
                XYZ nextMid = (nextLine.GetEndPoint(0) + nextLine.GetEndPoint(1)) * 0.5;

                // Horizontal walls are stacked along Y, so their spacing is the Y difference.
                // Vertical walls use the X difference.
                double gap = horizontalWalls
                    ? Math.Abs(nextMid.Y - currentMid.Y)
                    : Math.Abs(nextMid.X - currentMid.X);

                if (gap >= SmartDimensionMinSpacingFeet && !interiorWalls.Contains(walls[i + 1].Wall))
                    interiorWalls.Add(walls[i + 1].Wall);
            }

            // A single surviving wall cannot form a spacing chain.
            if (interiorWalls.Count < 2) return 0;

            // Horizontal walls get a vertical line at minX - offset spanning minY to maxY, to the
            // left of the group. Vertical walls get a horizontal line at minY - offset spanning
            // minX to maxX, below the group.
            Line dimensionLine = horizontalWalls
                ? Line.CreateBound(new XYZ(minX - offset, minY, 0.0), new XYZ(minX - offset, maxY, 0.0))
                : Line.CreateBound(new XYZ(minX, minY - offset, 0.0), new XYZ(maxX, minY - offset, 0.0));

            return TryCreateWallChainDimension(view, interiorWalls, dimensionLine, dimensionType) != null ? 1 : 0;
        }

        /// <summary>
        /// Tries each pairing of a side reference from the first wall with one from the second, in
        /// order. It stops at the first pair for which NewDimension returns a dimension. A pair
        /// that throws is ignored and the next pair is tried. Returns null if no pair works.
        /// </summary>
        private Dimension TryCreateDimensionBetweenWallFaces(View view, Wall firstWall, Wall secondWall, Line dimensionLine, DimensionType dimensionType)
        {
            List<Reference> firstRefs = GetWallSideReferences(firstWall);
            List<Reference> secondRefs = GetWallSideReferences(secondWall);

            foreach (Reference r1 in firstRefs)
            {
                foreach (Reference r2 in secondRefs)
                {
                    try
                    {
                        ReferenceArray refArray = new ReferenceArray();
                        refArray.Append(r1);
                        refArray.Append(r2);

                        Dimension dim = _doc.Create.NewDimension(view, dimensionLine, refArray);
                        if (dim != null && dimensionType != null)
                        {
                            dim.ChangeTypeId(dimensionType.Id);
                        }
                        MarkAutoDimension(dim);
                        if (dim != null) return dim;
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one chain through the exterior and interior side faces of every wall. With both
        /// faces present, the chain shows wall thicknesses as well as the spaces between walls. Any
        /// failure while building or creating the dimension returns null.
        /// </summary>
        private Dimension TryCreateWallChainDimension(View view, List<Wall> walls, Line dimensionLine, DimensionType dimensionType)
        {
            if (walls == null || walls.Count < 2) return null;

            try
            {
                ReferenceArray refs = new ReferenceArray();
                HashSet<string> seenRefs = new HashSet<string>();

                foreach (Wall wall in walls)
                {
                    List<Reference> sideRefs = GetWallSideReferences(wall);
                    foreach (Reference r in sideRefs)
                    {
                        if (r == null) continue;
                        // When the stable representation cannot be produced, the string stays
                        // empty. That reference is then appended without a duplicate check.
                        string stableRef = "";
                        try
                        {
                            stableRef = r.ConvertToStableRepresentation(_doc);
                        }
                        catch { }

                        if (!string.IsNullOrWhiteSpace(stableRef))
                        {
                            // Walls that share a face can yield the same reference more than once.
                            // Skipping repeats stops the chain from getting zero-length segments.
                            if (seenRefs.Contains(stableRef)) continue;
                            seenRefs.Add(stableRef);
                        }
                        refs.Append(r);
                    }
                }

                // NewDimension needs at least two references, so fewer means no dimension.
                if (refs.Size < 2) return null;

                Dimension dim = _doc.Create.NewDimension(view, dimensionLine, refs);
                if (dim != null && dimensionType != null)
                {
                    dim.ChangeTypeId(dimensionType.Id);
                }

                MarkAutoDimension(dim);
                return dim;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works the same way as the wall chain, using floor top and bottom faces instead of wall
        /// side faces. One floor is enough because its two faces already give two references.
        /// </summary>
        private Dimension TryCreateFloorChainDimension(View view, List<Floor> floors, Line dimensionLine, DimensionType dimensionType)
        {
            if (floors == null || floors.Count == 0) return null;

            try
            {
                ReferenceArray refs = new ReferenceArray();
                HashSet<string> seenRefs = new HashSet<string>();

                foreach (Floor floor in floors)
                {
                    List<Reference> faceRefs = GetFloorFaceReferences(floor);
                    foreach (Reference r in faceRefs)
                    {
                        if (r == null) continue;
                        string stableRef = "";
                        try
                        {
                            stableRef = r.ConvertToStableRepresentation(_doc);
                        }
                        catch { }

                        if (!string.IsNullOrWhiteSpace(stableRef))
                        {
                            if (seenRefs.Contains(stableRef)) continue;
                            seenRefs.Add(stableRef);
                        }

                        refs.Append(r);
                    }
                }

                if (refs.Size < 2) return null;

                Dimension dim = _doc.Create.NewDimension(view, dimensionLine, refs);
                if (dim != null && dimensionType != null)
                {
                    dim.ChangeTypeId(dimensionType.Id);
                }

                MarkAutoDimension(dim);
                return dim;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Collects the references of planar faces whose normal has an absolute Z above 0.75, which
        /// is within about 41 degrees of vertical. For a flat slab, these are the top and bottom
        /// faces. ComputeReferences must be on, or the faces carry no references that NewDimension
        /// can use. Only top-level Solid objects are read. Other geometry objects are skipped, and
        /// any exception returns whatever was collected so far.
        /// </summary>
        private List<Reference> GetFloorFaceReferences(Floor floor)
        {
            List<Reference> refs = new List<Reference>();

            try
            {
                Options geoOptions = new Options();
                geoOptions.ComputeReferences = true;
                geoOptions.IncludeNonVisibleObjects = false;

                GeometryElement geomElem = floor.get_Geometry(geoOptions);
                if (geomElem == null) return refs;

                foreach (GeometryObject geomObj in geomElem)
                {
                    Solid solid = geomObj as Solid;
                    if (solid == null || solid.Faces == null) continue;

                    foreach (Face face in solid.Faces)
                    {
                        PlanarFace pFace = face as PlanarFace;
                        if (pFace == null || pFace.Reference == null) continue;
                        // Side and edge faces have normals near horizontal, so they are excluded
                        // here.
                        if (Math.Abs(pFace.FaceNormal.Z) <= 0.75) continue;
                        refs.Add(pFace.Reference);
                    }
                }
            }
            catch { }

            return refs;
        }

        /// <summary>
        /// Exterior side faces come first, then interior ones. Each lookup fails independently, so
        /// a wall can yield both sides, one side, or no references at all.
        /// </summary>
        private List<Reference> GetWallSideReferences(Wall wall)
        {
            List<Reference> refs = new List<Reference>();

            try
            {
                IList<Reference> exterior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Exterior);
                if (exterior != null) refs.AddRange(exterior);
            }
            catch { }

            try
            {
                IList<Reference> interior = HostObjectUtils.GetSideFaces(wall, ShellLayerType.Interior);
                if (interior != null) refs.AddRange(interior);
            }
            catch { }

            return refs;
        }

        /// <summary>
        /// Builds the standards import tab. It has a read-only path box, a file picker, a checklist
        /// of eight standard categories, an import button and a read-only log box. The path and the
        /// checked items are restored from savedStandardsSourcePath and savedStandardsOptions, and
        /// every change is written back through SaveSheetLayoutsToModel.
        /// </summary>
        private void BuildStandardsExtractorsTab(WinForms.TabPage tab)
        {
            var label = new WinForms.Label
            {
                Text = "Estrai standard di progetto da un modello Revit chiuso",
                Left = 20,
                Top = 25,
                Width = 520,
                Height = 28,
                Font = new System.Drawing.Font("Segoe UI Semibold", 12, System.Drawing.FontStyle.Bold)
            };

            txtStandardsSource = new WinForms.TextBox
            {
                Left = 20,
                Top = 70,
                Width = 760,
                Height = 30,
                ReadOnly = true,
                Text = savedStandardsSourcePath ?? ""
            };

            var btnPickStd = new WinForms.Button
            {
                Text = "Seleziona modello RVT sorgente",
                Left = 800,
                Top = 70,
                Width = 240
            };

            clbStandardsOptions = new WinForms.CheckedListBox
            {
                Left = 20, Top = 125, Width = 520, Height = 260,
                CheckOnClick = true
            };
            // All items start checked, so the default is to import every category.
            EnableCheckedListRangeSelection(clbStandardsOptions);
            clbStandardsOptions.Items.Add("Materiali", true);
            clbStandardsOptions.Items.Add("Retini / fill pattern", true);
            clbStandardsOptions.Items.Add("Pattern linee", true);
            clbStandardsOptions.Items.Add("Tipi testo", true);
            clbStandardsOptions.Items.Add("Tipi quota", true);
            clbStandardsOptions.Items.Add("Tipi regioni riempite", true);
            clbStandardsOptions.Items.Add("Tipi vista", true);
            clbStandardsOptions.Items.Add("Filtri vista", true);

            // An empty saved list keeps the all-checked default. Otherwise each item is checked
            // only if its exact text appears in the saved list.
            if (savedStandardsOptions.Count > 0)
            {
                for (int i = 0; i < clbStandardsOptions.Items.Count; i++)
                {
                    string item = clbStandardsOptions.Items[i].ToString();
                    clbStandardsOptions.SetItemChecked(i, savedStandardsOptions.Contains(item));
                }
            }

            var btnImportStd = new WinForms.Button
            {
                Text = "IMPORTA STANDARD",
                Left = 20,
                Top = 410,
                Width = 220
            };

            var txtLog = new WinForms.TextBox
            {
                Left = 570,
                Top = 125,
                Width = 640,
                Height = 360,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = WinForms.ScrollBars.Vertical
            };

            // Picking a file saves the path right away, so it is still there the next time the tab
            // is built.
            btnPickStd.Click += (s, e) =>
            {
                using WinForms.OpenFileDialog ofd = new WinForms.OpenFileDialog();
                ofd.Filter = "Revit Project (*.rvt)|*.rvt";
                if (ofd.ShowDialog() == WinForms.DialogResult.OK)
                {
                    txtStandardsSource.Text = ofd.FileName;
                    savedStandardsSourcePath = txtStandardsSource.Text;
                    SaveSheetLayoutsToModel();
                }
            };

            // ItemCheck fires before the item's checked state changes. BeginInvoke defers the save
            // until the new state is in place.
            clbStandardsOptions.ItemCheck += (s, e) =>
            {
                BeginInvoke(new Action(() =>
                {
                    SaveStandardsExtractorUiState();
                    SaveSheetLayoutsToModel();
                }));
            };

            // Import needs an existing file path first. The selected items are read as strings,
            // which matches the string items added above.
            btnImportStd.Click += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(txtStandardsSource.Text) || !File.Exists(txtStandardsSource.Text))
                {
                    WinForms.MessageBox.Show("Seleziona prima un modello RVT sorgente.");
                    return;
                }

                List<string> selected = clbStandardsOptions.CheckedItems
                    .Cast<string>()
                    .ToList();

                // The path and options are saved before the empty-selection check, so clearing
                // every item is also kept.
                savedStandardsSourcePath = txtStandardsSource.Text;
                savedStandardsOptions = selected;
                SaveSheetLayoutsToModel();

                if (selected.Count == 0)
                {
                    WinForms.MessageBox.Show("Seleziona almeno uno standard da importare.");
                    return;
                }

                // The text returned by the import is shown in the log box. The success message
                // then appears regardless of that text.
                txtLog.Text = ImportProjectStandardsFromClosedModel(txtStandardsSource.Text, selected);
                WinForms.MessageBox.Show("Standard importati correttamente.");
            };

            tab.Controls.Add(label);
            tab.Controls.Add(txtStandardsSource);
            tab.Controls.Add(btnPickStd);
            tab.Controls.Add(clbStandardsOptions);
            tab.Controls.Add(btnImportStd);
            tab.Controls.Add(txtLog);
        }
    }
}
