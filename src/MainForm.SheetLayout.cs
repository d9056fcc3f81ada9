using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;
using Rectangle = System.Drawing.Rectangle;
using Color = System.Drawing.Color;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 10 mm in internal feet (10 / 304.8). It is the paper margin that no view may cross and
        /// the gap between views laid out automatically.
        /// </summary>
        const double SheetMarginFeet = 10 / 304.8;

        // ================= TAVOLE ESISTENTI =================

        /// <summary>
        /// Every sheet in the model that no layout resolves to gets a layout of its own, filled
        /// from the sheet, so sheets made outside the add-in also show in the grid.
        /// </summary>
        private void EnsureExistingSheetsAreInLayoutList()
        {
            HashSet<string> linkedSheetIds = new HashSet<string>(savedSheetLayouts
                .Select(l => GetExistingSheet(l))
                .Where(s => s != null)
                .Select(s => s.UniqueId));

            foreach (ViewSheet sheet in GetNonPlaceholderSheetsCached().OrderBy(s => s.SheetNumber).ToList())
            {
                if (linkedSheetIds.Contains(sheet.UniqueId))
                    continue;

                // Layouts are keyed by name in the preview, so a repeated sheet name is told apart
                // by its number.
                string sheetName = sheet.Name;
                if (savedSheetLayouts.Any(l => l.SheetName == sheetName))
                    sheetName = sheet.SheetNumber + " - " + sheet.Name;

                SheetLayoutData layout = new SheetLayoutData
                {
                    SheetName = sheetName,
                    SheetCode = sheet.SheetNumber,
                    Format = "",
                    SelectedForOutput = false,
                    CreatedSheetUniqueId = sheet.UniqueId
                };

                savedSheetLayouts.Add(layout);
                linkedSheetIds.Add(sheet.UniqueId);
                SyncLayoutFromRevit(layout);
            }
        }

        /// <summary>
        /// Reads the layout back from its Revit sheet: number, title, format and the views placed
        /// on it, with their scales and centres. A layout with no sheet is left as it is.
        /// </summary>
        private void SyncLayoutFromRevit(SheetLayoutData layout)
        {
            ViewSheet sheet = GetExistingSheet(layout);
            if (sheet == null)
                return;

            layout.CreatedSheetUniqueId = sheet.UniqueId;
            layout.SheetNumber = sheet.SheetNumber;
            layout.SheetTitle = sheet.Name;

            FamilyInstance titleBlock = GetSheetTitleBlocks(sheet).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(layout.Format) && titleBlock != null)
                layout.Format = ExtractFormatCode(titleBlock.Symbol.Name);

            // The sheet is the reference: views no longer on it are dropped from the layout.
            layout.ViewUniqueIds.Clear();
            layout.ViewScales.Clear();
            layout.ManualPlacements.Clear();

            var placed = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Select(x => new { Element = (Element)x, ViewId = x.ViewId })
                .Concat(new FilteredElementCollector(_doc, sheet.Id)
                    .OfClass(typeof(ScheduleSheetInstance))
                    .Cast<ScheduleSheetInstance>()
                    .Select(x => new { Element = (Element)x, ViewId = x.ScheduleId }))
                .ToList();

            foreach (var item in placed)
            {
                View view = _doc.GetElement(item.ViewId) as View;
                PreviewRect rect = GetPlacedItemRect(sheet, item.Element);
                if (view == null || rect == null)
                    continue;

                // A sheet-specific copy is recorded under the original view it stands for.
                string uid = layout.SheetSpecificViewUniqueIds.FirstOrDefault(x => x.Value == view.UniqueId).Key ?? view.UniqueId;
                if (!layout.ViewUniqueIds.Contains(uid))
                    layout.ViewUniqueIds.Add(uid);

                int scale = GetViewScaleForList(view);
                if (scale > 0)
                    layout.ViewScales[uid] = scale;

                layout.ManualPlacements[uid] = new SheetViewPlacement
                {
                    CenterX = rect.X + rect.W * 0.5,
                    CenterY = rect.Y + rect.H * 0.5,
                    IsManual = false
                };
            }
        }

        // ================= CARTIGLIO E FORMATO =================

        /// <summary>
        /// Finds the paper format in a title block type name, e.g. "A1 orizzontale" or
        /// "Cartiglio_A0" give "A1" and "A0". A name with no format code is returned trimmed.
        /// </summary>
        private string ExtractFormatCode(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "";

            Match match = Regex.Match(name.ToUpperInvariant(), @"(?<![A-Z])A\s*([0-4])(?!\d)");
            return match.Success ? "A" + match.Groups[1].Value : name.Trim();
        }

        /// <summary>
        /// The type of the chosen title block family whose name carries the layout's format. When
        /// the chosen family is not in the model every title block family is searched. A blank
        /// format takes the family's first type; an unmatched one gives null.
        /// </summary>
        private FamilySymbol GetTitleBlockSymbolForFormat(string format)
        {
            List<FamilySymbol> symbols = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsElementType()
                .Cast<FamilySymbol>()
                .Where(x => x.Family != null)
                .OrderBy(x => x.Name)
                .ToList();

            List<FamilySymbol> familySymbols = symbols.Where(x => x.Family.Name == selectedTitleBlockFamilyName).ToList();
            if (familySymbols.Count == 0)
                familySymbols = symbols;

            if (string.IsNullOrWhiteSpace(format))
                return familySymbols.FirstOrDefault();

            string code = Normalize(ExtractFormatCode(format));
            return familySymbols.FirstOrDefault(x => Normalize(ExtractFormatCode(x.Name)) == code)
                ?? familySymbols.FirstOrDefault(x => Normalize(x.Name) == Normalize(format));
        }

        /// <summary>
        /// Paper size in feet for an ISO A format, landscape. An unknown format is taken as A1.
        /// </summary>
        private double[] GetFormatPaperSizeFeet(string format)
        {
            switch (ExtractFormatCode(format))
            {
                case "A0": return new[] { 1189 / 304.8, 841 / 304.8 };
                case "A2": return new[] { 594 / 304.8, 420 / 304.8 };
                case "A3": return new[] { 420 / 304.8, 297 / 304.8 };
                case "A4": return new[] { 297 / 304.8, 210 / 304.8 };
                default: return new[] { 841 / 304.8, 594 / 304.8 };
            }
        }

        private List<FamilyInstance> GetSheetTitleBlocks(ViewSheet sheet)
        {
            return new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(FamilyInstance))
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilyInstance>()
                .ToList();
        }

        /// <summary>
        /// Largest first: the first box is the sheet frame, and a second one is a cartiglio placed
        /// on the sheet apart from the frame.
        /// </summary>
        private List<BoundingBoxXYZ> GetSheetTitleBlockBoxes(ViewSheet sheet)
        {
            return GetSheetTitleBlocks(sheet)
                .Select(x => x.get_BoundingBox(sheet))
                .Where(b => b != null)
                .OrderByDescending(b => (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y))
                .ToList();
        }

        /// <summary>
        /// Writes the layout's number and title to the sheet. Blank or automatic "Nuova tavola"
        /// texts are not written, so the sheet keeps what Revit or the creation gave it.
        /// </summary>
        private void ApplySheetTitle(ViewSheet sheet, SheetLayoutData layout)
        {
            try
            {
                if (!IsAutoEmptySheetText(layout.SheetNumber) && sheet.SheetNumber != layout.SheetNumber)
                    sheet.SheetNumber = layout.SheetNumber;

                if (!IsAutoEmptySheetText(layout.SheetTitle) && sheet.Name != layout.SheetTitle)
                    sheet.Name = layout.SheetTitle;
            }
            catch (Exception ex)
            {
                // Revit refuses a number already used by another sheet; the row shows why.
                SetLayoutStatusRow(layout, "Numero/titolo non applicati: " + ex.Message);
            }
        }

        // ================= CONTENUTO TAVOLA =================

        /// <summary>
        /// Places one view of the layout at the centre of the sheet's usable area: a schedule as a
        /// schedule instance, any other view as a viewport. A sheet-specific copy of the view is
        /// placed instead of the view when the layout records one. Returns null, with the reason,
        /// when the view cannot go on this sheet.
        /// </summary>
        private Element CreateSheetElementForLayout(
            ViewSheet sheet,
            SheetLayoutData layout,
            View view,
            out string resultText,
            out View createdView)
        {
            createdView = ResolvePlacedViewForScale(layout, view.UniqueId) ?? view;

            Outline usable = GetSheetUsableOutline(sheet);
            XYZ center = new XYZ(
                (usable.MinimumPoint.X + usable.MaximumPoint.X) * 0.5,
                (usable.MinimumPoint.Y + usable.MaximumPoint.Y) * 0.5,
                0);

            if (createdView.ViewType == ViewType.Schedule)
            {
                resultText = "Abaco inserito";
                return ScheduleSheetInstance.Create(_doc, sheet.Id, createdView.Id, center);
            }

            // A view can sit on one sheet only; legends and drafting views may repeat.
            if (!Viewport.CanAddViewToSheet(_doc, sheet.Id, createdView.Id))
            {
                resultText = "Vista non inseribile (gia su un'altra tavola): " + createdView.Name;
                createdView = null;
                return null;
            }

            resultText = "Vista inserita";
            return Viewport.Create(_doc, sheet.Id, createdView.Id, center);
        }

        /// <summary>
        /// The sheet extent of a viewport's box or of another element's bounding box, as a
        /// preview rectangle in sheet coordinates, or null when it has no box.
        /// </summary>
        private PreviewRect GetPlacedItemRect(ViewSheet sheet, Element element)
        {
            if (element is Viewport)
            {
                Outline o = (element as Viewport).GetBoxOutline();
                return new PreviewRect
                {
                    X = o.MinimumPoint.X,
                    Y = o.MinimumPoint.Y,
                    W = o.MaximumPoint.X - o.MinimumPoint.X,
                    H = o.MaximumPoint.Y - o.MinimumPoint.Y
                };
            }

            BoundingBoxXYZ bb = element.get_BoundingBox(sheet);
            if (bb == null)
                return null;

            return new PreviewRect { X = bb.Min.X, Y = bb.Min.Y, W = bb.Max.X - bb.Min.X, H = bb.Max.Y - bb.Min.Y };
        }

        private LayoutPlacedItem MeasureSheetElement(Element element, View view, ViewSheet sheet)
        {
            PreviewRect rect = element == null ? null : GetPlacedItemRect(sheet, element);
            if (rect == null)
                return null;

            return new LayoutPlacedItem
            {
                Element = element,
                View = view,
                IsSchedule = element is ScheduleSheetInstance,
                Width = rect.W,
                Height = rect.H
            };
        }

        /// <summary>
        /// Each item goes to its stored centre. Items with no stored centre are laid left to right
        /// from the top-left corner of the usable area, wrapping onto a new row when the next one
        /// would pass the right edge.
        /// </summary>
        private void ArrangeElementsOnSheet(ViewSheet sheet, SheetLayoutData layout, List<LayoutPlacedItem> items)
        {
            Outline usable = GetSheetUsableOutline(sheet);
            double x = usable.MinimumPoint.X;
            double y = usable.MaximumPoint.Y;
            double rowHeight = 0;

            foreach (LayoutPlacedItem item in items)
            {
                double centerX;
                double centerY;
                SheetViewPlacement placement;

                if (item.View != null && layout.ManualPlacements.TryGetValue(item.View.UniqueId, out placement))
                {
                    centerX = placement.CenterX;
                    centerY = placement.CenterY;
                }
                else
                {
                    if (x > usable.MinimumPoint.X && x + item.Width > usable.MaximumPoint.X)
                    {
                        x = usable.MinimumPoint.X;
                        y -= rowHeight + SheetMarginFeet;
                        rowHeight = 0;
                    }

                    centerX = x + item.Width * 0.5;
                    centerY = y - item.Height * 0.5;
                    x += item.Width + SheetMarginFeet;
                    rowHeight = Math.Max(rowHeight, item.Height);
                }

                if (item.Element is Viewport)
                {
                    (item.Element as Viewport).SetBoxCenter(new XYZ(centerX, centerY, 0));
                }
                else if (item.Element is ScheduleSheetInstance)
                {
                    // Point is the schedule's insertion point, so it is shifted by the distance
                    // from the current centre to the wanted one.
                    ScheduleSheetInstance schedule = item.Element as ScheduleSheetInstance;
                    PreviewRect rect = GetPlacedItemRect(sheet, schedule);
                    if (rect != null)
                        schedule.Point = schedule.Point + new XYZ(centerX - rect.X - rect.W * 0.5, centerY - rect.Y - rect.H * 0.5, 0);
                }
            }
        }

        /// <summary>
        /// True when every item lies inside the usable area and clear of the title block zone, by
        /// the same rule the preview uses.
        /// </summary>
        private bool AreItemsInsideSheet(ViewSheet sheet, List<LayoutPlacedItem> items)
        {
            PreviewSheetBounds bounds = ToPreviewBounds(GetSheetUsableOutline(sheet));
            PreviewModelRect titleBlockZone = GetActualOrEstimatedTitleBlockZone(sheet, bounds);

            foreach (LayoutPlacedItem item in items)
            {
                PreviewRect rect = item == null || item.Element == null ? null : GetPlacedItemRect(sheet, item.Element);
                if (rect != null && IsPreviewRectOutsideSafeArea(rect, bounds, titleBlockZone))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The paper, taken from the largest title block on the sheet or, with none, from the
        /// sheet outline, less the 10 mm margin on every side.
        /// </summary>
        private Outline GetSheetUsableOutline(ViewSheet sheet)
        {
            double minX, minY, maxX, maxY;
            BoundingBoxXYZ frame = GetSheetTitleBlockBoxes(sheet).FirstOrDefault();

            if (frame != null)
            {
                minX = frame.Min.X;
                minY = frame.Min.Y;
                maxX = frame.Max.X;
                maxY = frame.Max.Y;
            }
            else
            {
                BoundingBoxUV outline = sheet.Outline;
                minX = outline.Min.U;
                minY = outline.Min.V;
                maxX = outline.Max.U;
                maxY = outline.Max.V;
            }

            return new Outline(
                new XYZ(minX + SheetMarginFeet, minY + SheetMarginFeet, 0),
                new XYZ(maxX - SheetMarginFeet, maxY - SheetMarginFeet, 0));
        }

        private bool TrySetViewScale(View view, int scale)
        {
            if (view == null || scale <= 0)
                return false;

            try
            {
                // Schedules, 3D views and views whose scale a template controls refuse the change
                // and keep their scale.
                if (view.Scale != scale)
                    view.Scale = scale;
                return true;
            }
            catch
            {
                return false;
            }
        }

        // ================= ANTEPRIMA =================

        private PreviewSheetBounds ToPreviewBounds(Outline outline)
        {
            return new PreviewSheetBounds
            {
                MinX = outline.MinimumPoint.X,
                MinY = outline.MinimumPoint.Y,
                MaxX = outline.MaximumPoint.X,
                MaxY = outline.MaximumPoint.Y
            };
        }

        /// <summary>
        /// Bounds are set once per sheet name: from the Revit sheet when it exists, otherwise from
        /// the paper size of the layout's format with the origin at the lower-left corner.
        /// </summary>
        private void EnsurePreviewBoundsForLayout(SheetLayoutData layout)
        {
            if (layout == null || previewSheetBounds.ContainsKey(layout.SheetName))
                return;

            ViewSheet sheet = GetExistingSheet(layout);
            PreviewSheetBounds bounds;

            if (sheet != null)
            {
                bounds = ToPreviewBounds(GetSheetUsableOutline(sheet));
            }
            else
            {
                double[] paper = GetFormatPaperSizeFeet(layout.Format);
                bounds = new PreviewSheetBounds
                {
                    MinX = SheetMarginFeet,
                    MinY = SheetMarginFeet,
                    MaxX = paper[0] - SheetMarginFeet,
                    MaxY = paper[1] - SheetMarginFeet
                };
            }

            previewSheetBounds[layout.SheetName] = bounds;
            previewTitleBlockZones[layout.SheetName] = GetActualOrEstimatedTitleBlockZone(sheet, bounds);
        }

        /// <summary>
        /// Only the layout shown in the preview resizes the panel.
        /// </summary>
        private void ResizeSheetPreviewForLayout(SheetLayoutData layout)
        {
            SheetLayoutData selected = GetSelectedSheetLayout();
            if (layout == null || (selected != null && !Object.ReferenceEquals(selected, layout)))
                return;

            EnsurePreviewBoundsForLayout(layout);
            ResizeSheetPreviewForBounds(previewSheetBounds[layout.SheetName]);
        }

        /// <summary>
        /// Gives the panel the sheet's proportions inside a 340 x 240 px box. The margin rectangle
        /// is the panel less 60 px across and 52 px down (GetPreviewMarginRectangle), so that
        /// rectangle, where the sheet is drawn, is the part sized to the sheet.
        /// </summary>
        private void ResizeSheetPreviewForBounds(PreviewSheetBounds bounds)
        {
            double ratio = Math.Max(0.01, bounds.MaxX - bounds.MinX) / Math.Max(0.01, bounds.MaxY - bounds.MinY);
            int innerW = 340 - 60;
            int innerH = (int)Math.Round(innerW / ratio);

            if (innerH > 240 - 52)
            {
                innerH = 240 - 52;
                innerW = Math.Max(40, (int)Math.Round(innerH * ratio));
            }

            pnlSheetPreview.Width = innerW + 60;
            pnlSheetPreview.Height = Math.Max(40, innerH) + 52;
            pnlSheetPreview.Invalidate();
        }

        private PreviewModelRect GetPreviewTitleBlockZone(string sheetName, PreviewSheetBounds bounds)
        {
            PreviewModelRect zone;
            if (previewTitleBlockZones.TryGetValue(sheetName, out zone))
                return zone;

            return GetActualOrEstimatedTitleBlockZone(null, bounds);
        }

        /// <summary>
        /// A cartiglio placed on the sheet as a second, smaller title block gives the actual zone.
        /// Otherwise the zone is estimated as the usual cartiglio in the bottom-right corner of the
        /// usable area: 180 x 60 mm, at most 40% of its width and 25% of its height.
        /// </summary>
        private PreviewModelRect GetActualOrEstimatedTitleBlockZone(ViewSheet sheet, PreviewSheetBounds bounds)
        {
            List<BoundingBoxXYZ> boxes = sheet != null ? GetSheetTitleBlockBoxes(sheet) : new List<BoundingBoxXYZ>();
            if (boxes.Count > 1)
            {
                BoundingBoxXYZ bb = boxes[1];
                return new PreviewModelRect { X = bb.Min.X, Y = bb.Min.Y, W = bb.Max.X - bb.Min.X, H = bb.Max.Y - bb.Min.Y };
            }

            double w = Math.Min(Math.Max(0.01, bounds.MaxX - bounds.MinX) * 0.4, 180 / 304.8);
            double h = Math.Min(Math.Max(0.01, bounds.MaxY - bounds.MinY) * 0.25, 60 / 304.8);
            return new PreviewModelRect { X = bounds.MaxX - w, Y = bounds.MinY, W = w, H = h };
        }

        /// <summary>
        /// True when the rect crosses the usable area's edge or overlaps the title block zone.
        /// A rect that only touches an edge is inside.
        /// </summary>
        private bool IsPreviewRectOutsideSafeArea(PreviewRect rect, PreviewSheetBounds bounds, PreviewModelRect titleBlockZone)
        {
            const double tolerance = 0.000001;

            if (rect.X < bounds.MinX - tolerance ||
                rect.Y < bounds.MinY - tolerance ||
                rect.X + rect.W > bounds.MaxX + tolerance ||
                rect.Y + rect.H > bounds.MaxY + tolerance)
                return true;

            if (titleBlockZone == null)
                return false;

            return Math.Min(rect.X + rect.W, titleBlockZone.X + titleBlockZone.W) - Math.Max(rect.X, titleBlockZone.X) > tolerance &&
                   Math.Min(rect.Y + rect.H, titleBlockZone.Y + titleBlockZone.H) - Math.Max(rect.Y, titleBlockZone.Y) > tolerance;
        }

        /// <summary>
        /// Maps a sheet rectangle onto the margin rectangle, the inverse of the pixel-to-sheet
        /// scaling in PnlSheetPreview_MouseMove. Sheet Y grows upward, screen Y downward.
        /// </summary>
        private RectangleF GetPreviewPixelRect(PreviewSheetBounds bounds, Rectangle area, double x, double y, double w, double h)
        {
            double sheetW = Math.Max(0.01, bounds.MaxX - bounds.MinX);
            double sheetH = Math.Max(0.01, bounds.MaxY - bounds.MinY);

            return new RectangleF(
                (float)(area.Left + (x - bounds.MinX) * area.Width / sheetW),
                (float)(area.Bottom - (y + h - bounds.MinY) * area.Height / sheetH),
                (float)(w * area.Width / sheetW),
                (float)(h * area.Height / sheetH));
        }

        /// <summary>
        /// Draws the paper frame, the usable area dashed, the title block zone in grey and each
        /// view as a blue box, red when it is out of margin or overlaps another view. Selected
        /// views get a thicker border.
        /// </summary>
        private void PnlSheetPreview_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle outer = GetPreviewOuterRectangle();
            Rectangle margin = GetPreviewMarginRectangle();

            // The dark theme also turns the panel black, so the paper is filled white here.
            g.FillRectangle(Brushes.White, outer);
            using (Pen sheetPen = new Pen(Color.FromArgb(60, 60, 60), 1.5f))
                g.DrawRectangle(sheetPen, outer);

            using (Pen marginPen = new Pen(Color.FromArgb(160, 160, 160)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(marginPen, margin);

            SheetLayoutData layout = GetSelectedSheetLayout();
            if (layout == null || !previewSheetBounds.ContainsKey(layout.SheetName))
                return;

            PreviewSheetBounds bounds = previewSheetBounds[layout.SheetName];
            PreviewModelRect zone = GetPreviewTitleBlockZone(layout.SheetName, bounds);

            using (Font font = new Font("Segoe UI", 7f))
            using (StringFormat centered = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
            {
                if (zone != null)
                {
                    RectangleF z = GetPreviewPixelRect(bounds, margin, zone.X, zone.Y, zone.W, zone.H);
                    using (SolidBrush zoneBrush = new SolidBrush(Color.FromArgb(225, 225, 225)))
                        g.FillRectangle(zoneBrush, z);
                    g.DrawRectangle(Pens.Gray, z.X, z.Y, z.Width, z.Height);
                    g.DrawString("Cartiglio", font, Brushes.DimGray, z, centered);
                }

                if (!previewRects.ContainsKey(layout.SheetName))
                    return;

                foreach (PreviewRect rect in previewRects[layout.SheetName])
                {
                    RectangleF r = GetPreviewPixelRect(bounds, margin, rect.X, rect.Y, rect.W, rect.H);
                    Color line = rect.OutOfBounds ? Color.Red : Color.FromArgb(0, 102, 204);

                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(60, line)))
                        g.FillRectangle(fill, r);
                    using (Pen pen = new Pen(line, selectedPreviewViewUids.Contains(rect.ViewUniqueId ?? "") ? 2.5f : 1f))
                        g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    g.DrawString(rect.Label ?? "", font, Brushes.Black, r, centered);
                }
            }
        }

        /// <summary>
        /// A left click on a view starts dragging it. Ctrl+click adds or removes the view from the
        /// selection that moves together; a plain click on a view outside the selection makes it
        /// the only selected one, and a click on empty paper clears the selection.
        /// </summary>
        private void PnlSheetPreview_MouseDown(object sender, MouseEventArgs e)
        {
            SheetLayoutData layout = GetSelectedSheetLayout();
            if (e.Button != MouseButtons.Left ||
                layout == null ||
                !previewRects.ContainsKey(layout.SheetName) ||
                !previewSheetBounds.ContainsKey(layout.SheetName))
                return;

            PreviewSheetBounds bounds = previewSheetBounds[layout.SheetName];
            Rectangle margin = GetPreviewMarginRectangle();
            bool toggle = (ModifierKeys & Keys.Control) == Keys.Control;

            // Rects are drawn in list order, so the last one under the cursor is the one on top.
            PreviewRect hit = previewRects[layout.SheetName]
                .LastOrDefault(r => GetPreviewPixelRect(bounds, margin, r.X, r.Y, r.W, r.H).Contains(e.Location));

            if (hit == null)
            {
                if (!toggle)
                    selectedPreviewViewUids.Clear();
                pnlSheetPreview.Invalidate();
                return;
            }

            if (toggle && selectedPreviewViewUids.Contains(hit.ViewUniqueId))
            {
                selectedPreviewViewUids.Remove(hit.ViewUniqueId);
            }
            else if (toggle)
            {
                selectedPreviewViewUids.Add(hit.ViewUniqueId);
            }
            else if (!selectedPreviewViewUids.Contains(hit.ViewUniqueId))
            {
                selectedPreviewViewUids.Clear();
                selectedPreviewViewUids.Add(hit.ViewUniqueId);
            }

            isDraggingPreview = true;
            draggingViewUid = hit.ViewUniqueId;
            lastMousePoint = e.Location;
            pnlSheetPreview.Invalidate();
        }

        // ================= PARAMETRI CARTIGLIO =================

        private void RefreshTitleBlockParamsGridFromSaved()
        {
            gridTitleBlockParams.Rows.Clear();

            foreach (KeyValuePair<string, string> param in commonTitleBlockParams.OrderBy(x => x.Key))
                gridTitleBlockParams.Rows.Add(param.Key, param.Value);
        }

        /// <summary>
        /// The title blocks on the Revit sheets of all layouts, each sheet once.
        /// </summary>
        private List<FamilyInstance> GetLayoutSheetTitleBlocks()
        {
            return savedSheetLayouts
                .Select(l => GetExistingSheet(l))
                .Where(s => s != null)
                .GroupBy(s => s.UniqueId)
                .Select(x => x.First())
                .SelectMany(s => GetSheetTitleBlocks(s))
                .ToList();
        }

        /// <summary>
        /// Lists the writable text parameters of the title blocks. A value shared by every title
        /// block that has the parameter is shown as is; differing values show the placeholder.
        /// </summary>
        private void BtnLoadTitleBlockParams_Click(object sender, EventArgs e)
        {
            List<FamilyInstance> titleBlocks = GetLayoutSheetTitleBlocks();
            if (titleBlocks.Count == 0)
            {
                MessageBox.Show("Nessun cartiglio trovato nelle tavole Revit. Crea prima le tavole.");
                return;
            }

            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();
            foreach (FamilyInstance titleBlock in titleBlocks)
            {
                foreach (Parameter p in titleBlock.Parameters)
                {
                    if (p.Definition == null || p.IsReadOnly || p.StorageType != StorageType.String)
                        continue;

                    if (!values.ContainsKey(p.Definition.Name))
                        values[p.Definition.Name] = new List<string>();
                    values[p.Definition.Name].Add(p.AsString() ?? "");
                }
            }

            commonTitleBlockParams = values.ToDictionary(
                x => x.Key,
                x => x.Value.Distinct().Count() == 1 ? x.Value[0] : MixedTextValuePlaceholder);

            RefreshTitleBlockParamsGridFromSaved();
        }

        /// <summary>
        /// Writes each grid value to the parameter of that name on every title block. Rows still
        /// showing the placeholder are left alone, so differing values are kept.
        /// </summary>
        private void BtnApplyTitleBlockParams_Click(object sender, EventArgs e)
        {
            gridTitleBlockParams.EndEdit();

            List<FamilyInstance> titleBlocks = GetLayoutSheetTitleBlocks();
            if (titleBlocks.Count == 0)
            {
                MessageBox.Show("Nessun cartiglio trovato nelle tavole Revit. Crea prima le tavole.");
                return;
            }

            int updated = 0;

            using (Transaction tx = new Transaction(_doc, "VALVINO Apply Title Block Params"))
            {
                tx.Start();

                foreach (DataGridViewRow row in gridTitleBlockParams.Rows)
                {
                    string name = row.Cells["Parametro"].Value?.ToString();
                    string value = row.Cells["Valore"].Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(name))
                        continue;

                    commonTitleBlockParams[name] = value;
                    if (value == MixedTextValuePlaceholder)
                        continue;

                    foreach (FamilyInstance titleBlock in titleBlocks)
                    {
                        Parameter p = titleBlock.LookupParameter(name);
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String || (p.AsString() ?? "") == value)
                            continue;

                        p.Set(value);
                        updated++;
                    }
                }

                tx.Commit();
            }

            SaveSheetLayoutsToModel();
            MessageBox.Show("Cartiglio aggiornato: " + updated + " valori scritti su " + titleBlocks.Count + " cartigli.");
        }
    }
}
