/*
 * Holds the sheet-preview dragging and PDF-export logic of the main form, plus small data holders
 * for the sheet-layout and dimension features. While isDraggingPreview is set, each mouse move
 * turns the pixel delta into sheet units. It moves the manual placements and preview rectangles of
 * the dragged views, all keyed by sheet name, and then re-flags every rectangle that leaves the
 * safe area or overlaps another. Mouse up clears the drag, sets the layout's status row and saves
 * the layouts. PDF export lets the user pick sheets, resolves each to a saved layout for its file
 * name, confirms overwrites and writes one PDF per sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Parsed once when the class is first initialized, so the literal must stay in valid GUID
        /// format or type initialization fails.
        /// </summary>
        private static readonly System.Guid SheetLayoutSchemaGuid =
            new System.Guid("36BB0BD2-6A71-4B2F-BA40-76429A35D108");

        /// <summary>
        /// Tab control whose page area fills the whole control, because it suppresses the standard
        /// border adjustment.
        /// </summary>
        private class BorderlessTabControl : TabControl
        {
            /// <summary>
            /// Answers TCM_ADJUSTRECT itself and skips the base handler, so the control leaves the
            /// display rectangle unchanged instead of shrinking it for borders; in design mode the
            /// message passes through and the designer keeps its normal look.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                // TCM_ADJUSTRECT
                if (m.Msg == 0x1328 && !DesignMode)
                {
                    m.Result = (IntPtr)1;
                    return;
                }

                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// List entry for a view, with its scale and an optional note shown in the list text.
        /// </summary>
        private class ViewListItem
        {
            public string Name;
            public string UniqueId;
            public ViewType ViewType;
            public int Scale;
            public string Note;

            /// <summary>
            /// For example, Name "Pianta", FloorPlan, Scale 100 and an empty Note give "Pianta
            /// [FloorPlan] - 1:100"; a scale of zero or less drops the scale part.
            /// </summary>
            public override string ToString()
            {
                string scaleText = Scale > 0 ? $" - 1:{Scale}" : "";
                string noteText = string.IsNullOrWhiteSpace(Note) ? "" : " - " + Note;
                return $"{Name} [{ViewType}]{scaleText}{noteText}";
            }
        }


        /// <summary>
        /// Pairs a placed element with its view and its measured width and height, so layout code
        /// can treat schedules apart from other views.
        /// </summary>
        private class LayoutPlacedItem
        {
            public Element Element;
            public View View;
            public bool IsSchedule;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// Rectangle of one view in sheet units, the same units as the manual placement centers; Y
        /// grows upward. OutOfBounds is set both for leaving the safe area and for overlapping
        /// another rectangle.
        /// </summary>
        private class PreviewRect
        {
            public string ViewUniqueId;
            public double X;
            public double Y;
            public double W;
            public double H;
            public bool OutOfBounds;
            public string Label;
        }

        /// <summary>
        /// Extent of the sheet in the same units as PreviewRect, used to scale mouse pixels into
        /// sheet units.
        /// </summary>
        private class PreviewSheetBounds
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
        }

        private class PreviewModelRect
        {
            public double X;
            public double Y;
            public double W;
            public double H;
        }

        private class DimensionViewItem
        {
            public string Name;
            public string UniqueId;
            public ViewType ViewType;

            public override string ToString()
            {
                return $"{Name} [{ViewType}]";
            }
        }

        private class DimensionTypeItem
        {
            public string Name;
            public ElementId Id;

            public override string ToString()
            {
                return Name;
            }
        }

        private class DimensionPreviewRect
        {
            public double X;
            public double Y;
            public double W;
            public double H;
            public string Label;
            public string ViewName;
        }

        private class DimensionPreviewLine
        {
            public double X1;
            public double Y1;
            public double X2;
            public double Y2;
            public string Label;
            public string ViewName;
        }

        /// <summary>
        /// One proposed dimension between points A and B, with the ordering and offset data the
        /// dimension logic uses to choose and place it.
        /// </summary>
        private class SmartDimensionCandidate
        {
            public string Kind;
            public string Orientation;
            public string Side;
            public int Priority;
            public int OffsetLevel;
            public double Value;
            public XYZ A;
            public XYZ B;
            public string ViewName;
        }

        private class WallLineInfo
        {
            public Wall Wall;
            public Line Curve;
        }

        private class DimensionWallBox
        {
            public Wall Wall;
            public BoundingBoxXYZ Box;
            public double Cx;
            public double Cy;
        }

        /// <summary>
        /// Drags either the whole selection, when the grabbed view is part of it, or just the
        /// grabbed view; every step applies only the delta since the last mouse event.
        /// </summary>
        private void PnlSheetPreview_MouseMove(object sender, MouseEventArgs e)
        {
            if (!isDraggingPreview)
                return;

            var layout = GetSelectedSheetLayout();
            if (layout == null || string.IsNullOrWhiteSpace(draggingViewUid))
                return;

            List<string> moveUids = selectedPreviewViewUids.Contains(draggingViewUid)
                ? selectedPreviewViewUids.ToList()
                : new List<string> { draggingViewUid };

            // Iterates a copy because views that cannot be seeded are removed from moveUids inside
            // the loop.
            foreach (string uid in moveUids.ToList())
            {
                // A view without a manual placement gets one seeded from the center of its current
                // preview rectangle, so the delta below has a starting point; a view with no
                // rectangle cannot be seeded and is dropped from the move.
                if (!layout.ManualPlacements.ContainsKey(uid))
                {
                    var r = previewRects.ContainsKey(layout.SheetName)
                        ? previewRects[layout.SheetName].FirstOrDefault(x => x.ViewUniqueId == uid)
                        : null;

                    if (r == null)
                    {
                        moveUids.Remove(uid);
                        continue;
                    }

                    layout.ManualPlacements[uid] = new SheetViewPlacement
                    {
                        CenterX = r.X + r.W / 2.0,
                        CenterY = r.Y + r.H / 2.0,
                        IsManual = true
                    };
                }
            }

            if (moveUids.Count == 0)
                return;

            var rects = previewRects.ContainsKey(layout.SheetName)
                ? previewRects[layout.SheetName]
                : new List<PreviewRect>();

            var marginRect = GetPreviewMarginRectangle();

            var sheetBounds = previewSheetBounds.ContainsKey(layout.SheetName)
                ? previewSheetBounds[layout.SheetName]
                : null;

            // Without known sheet bounds or any rectangles, a unit square 0..1 is assumed so the
            // scale below stays finite.
            double minX = sheetBounds != null && rects.Count > 0 ? sheetBounds.MinX : 0;
            double minY = sheetBounds != null && rects.Count > 0 ? sheetBounds.MinY : 0;
            double maxX = sheetBounds != null && rects.Count > 0 ? sheetBounds.MaxX : 1;
            double maxY = sheetBounds != null && rects.Count > 0 ? sheetBounds.MaxY : 1;

            // The 0.01 floor keeps a collapsed sheet from giving a zero scale factor.
            double sheetW = Math.Max(0.01, maxX - minX);
            double sheetH = Math.Max(0.01, maxY - minY);

            // Pixels map to sheet units through the margin rectangle, floored at 1 px so the
            // division cannot be by zero. For example, a sheet 0.84 wide drawn in 420 px gives
            // 0.002 per pixel, so a 10 px move shifts the center by 0.02.
            double deltaXModel = (e.X - lastMousePoint.X) * sheetW / Math.Max(1, marginRect.Width);
            // Negated because screen Y grows downward while sheet Y grows upward.
            double deltaYModel = -(e.Y - lastMousePoint.Y) * sheetH / Math.Max(1, marginRect.Height);

            // Placement and preview rectangle move by the same delta, so the saved center and the
            // drawn box stay in step.
            foreach (string uid in moveUids)
            {
                layout.ManualPlacements[uid].CenterX += deltaXModel;
                layout.ManualPlacements[uid].CenterY += deltaYModel;
                layout.ManualPlacements[uid].IsManual = true;

                var r = rects.FirstOrDefault(x => x.ViewUniqueId == uid);
                if (r != null)
                {
                    r.X += deltaXModel;
                    r.Y += deltaYModel;

                    if (sheetBounds != null)
                    {
                        var titleZone = GetPreviewTitleBlockZone(layout.SheetName, sheetBounds);
                        r.OutOfBounds = IsPreviewRectOutsideSafeArea(r, sheetBounds, titleZone);
                    }
                }
            }


            // After the move every rectangle on the sheet is re-checked, not just the moved ones,
            // since moving a view can also clear or create an overlap with a still one.
            if (sheetBounds != null)
            {
                var titleZone = GetPreviewTitleBlockZone(layout.SheetName, sheetBounds);

                foreach (var r in rects)
                {
                    r.OutOfBounds = IsPreviewRectOutsideSafeArea(r, sheetBounds, titleZone);
                }

                MarkPreviewOverlapFlags(layout.SheetName);
            }

            // Storing the current point makes the next move event apply only its own increment.
            lastMousePoint = e.Location;
            pnlSheetPreview.Invalidate();
        }

        /// <summary>
        /// Sets OutOfBounds for each rectangle on a sheet; without both rectangles and bounds for
        /// that sheet it leaves the flags untouched.
        /// </summary>
        private void MarkPreviewOverlapFlags(string sheetName)
        {
            if (!previewRects.ContainsKey(sheetName) || !previewSheetBounds.ContainsKey(sheetName))
                return;

            var rects = previewRects[sheetName];
            var bounds = previewSheetBounds[sheetName];
            var titleZone = GetPreviewTitleBlockZone(sheetName, bounds);

            // The safe-area pass comes first because it also resets flags to false; the overlap
            // pass below only ever sets them true.
            foreach (var r in rects)
            {
                r.OutOfBounds = IsPreviewRectOutsideSafeArea(r, bounds, titleZone);
            }

            // Checks each unordered pair once and marks both members of any intersecting pair, so
            // with n rectangles there are n(n-1)/2 tests.
            for (int i = 0; i < rects.Count; i++)
            {
                for (int j = i + 1; j < rects.Count; j++)
                {
                    if (PreviewRectsIntersect(rects[i], rects[j]))
                    {
                        rects[i].OutOfBounds = true;
                        rects[j].OutOfBounds = true;
                    }
                }
            }
        }

        /// <summary>
        /// Moves the selection by a single X offset and a single Y offset. Each is the smallest
        /// gap, within its tolerance, between any edge of a moving rectangle and any edge of a
        /// still one, so the group keeps its inner arrangement while it snaps.
        /// </summary>
        private void SnapPreviewSelectionToNeighborEdges(
            SheetLayoutData layout,
            List<PreviewRect> rects,
            List<string> movingUids,
            double toleranceX,
            double toleranceY)
        {
            if (layout == null || rects == null || movingUids == null || movingUids.Count == 0)
                return;

            var movingRects = rects.Where(x => movingUids.Contains(x.ViewUniqueId)).ToList();
            var fixedRects = rects.Where(x => !movingUids.Contains(x.ViewUniqueId)).ToList();

            // Nothing to snap against when everything moves or nothing does.
            if (movingRects.Count == 0 || fixedRects.Count == 0)
                return;

            double bestDx = 0;
            double bestDy = 0;

            // Seeding the best score with the tolerance means only gaps no larger than it qualify;
            // if none do, the offset stays zero on that axis.
            double bestScoreX = toleranceX;
            double bestScoreY = toleranceY;

            foreach (var m in movingRects)
            {
                double[] mXs = new[] { m.X, m.X + m.W };
                double[] mYs = new[] { m.Y, m.Y + m.H };

                foreach (var f in fixedRects)
                {
                    double[] fXs = new[] { f.X, f.X + f.W };
                    foreach (double fx in fXs)
                    {
                        foreach (double mx in mXs)
                        {
                            double diff = fx - mx;
                            double score = Math.Abs(diff);

                            // Because of <=, a later pair with an equal gap replaces an earlier
                            // one. For example, a moving left edge at 10.0 and a still right edge
                            // at 10.3 with tolerance 0.5 give an X offset of 0.3.
                            if (score <= bestScoreX)
                            {
                                bestScoreX = score;
                                bestDx = diff;
                            }
                        }
                    }

                    double[] fYs = new[] { f.Y, f.Y + f.H };
                    foreach (double fy in fYs)
                    {
                        foreach (double my in mYs)
                        {
                            double diff = fy - my;
                            double score = Math.Abs(diff);

                            if (score <= bestScoreY)
                            {
                                bestScoreY = score;
                                bestDy = diff;
                            }
                        }
                    }
                }
            }

            // Nothing moves when no edge on either axis came within tolerance.
            if (Math.Abs(bestDx) < 0.000001 && Math.Abs(bestDy) < 0.000001)
                return;

            foreach (var m in movingRects)
            {
                m.X += bestDx;
                m.Y += bestDy;

                // Only views that already have a manual placement get it shifted; the rest change
                // only their preview rectangle.
                if (layout.ManualPlacements.ContainsKey(m.ViewUniqueId))
                {
                    layout.ManualPlacements[m.ViewUniqueId].CenterX += bestDx;
                    layout.ManualPlacements[m.ViewUniqueId].CenterY += bestDy;
                }
            }
        }

        /// <summary>
        /// Ends a drag, recomputes all flags once more, reports in the layout's status row whether
        /// every rectangle is within the margins and free of overlaps, and saves the layouts. The
        /// save runs even when no layout is selected.
        /// </summary>
        private void PnlSheetPreview_MouseUp(object sender, MouseEventArgs e)
        {
            if (isDraggingPreview)
            {
                isDraggingPreview = false;
                draggingViewUid = "";

                var layout = GetSelectedSheetLayout();
                if (layout != null && previewRects.ContainsKey(layout.SheetName))
                {
                    MarkPreviewOverlapFlags(layout.SheetName);

                    bool ok = previewRects[layout.SheetName].All(x => !x.OutOfBounds);

                    SetLayoutStatusRow(layout, ok ? "Margini rispettati" : "Margini superati");
                }

                SaveSheetLayoutsToModel();
                pnlSheetPreview.Invalidate();
            }
        }

        /// <summary>
        /// For every saved layout, the code becomes the sheet number and the name becomes the title
        /// block title, with null turned into an empty string. The layouts are then saved and the
        /// grid refreshed so the change shows at once.
        /// </summary>
        private void BtnApplyCsvSheetData_Click(object sender, EventArgs e)
        {
            foreach (var layout in savedSheetLayouts)
            {
                layout.SheetNumber = layout.SheetCode ?? "";
                layout.SheetTitle = layout.SheetName ?? "";
            }

            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();

            MessageBox.Show("Numero tavola e titolo cartiglio compilati dal CSV.");
        }

        /// <summary>
        /// Shows a checklist of all real sheets, placeholders excluded, sorted by number and then
        /// name, and returns the checked ones. It returns an empty list when the model has no
        /// sheets or the dialog is cancelled.
        /// </summary>
        private List<ViewSheet> PickSheetsForPdfExport()
        {
            var allSheets = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber)
                .ThenBy(s => s.Name)
                .ToList();

            var result = new List<ViewSheet>();

            if (allSheets.Count == 0)
                return result;

            using (Form frm = new Form())
            {
                frm.Text = "Seleziona tavole da esportare";
                frm.Width = 620;
                frm.Height = 720;
                frm.StartPosition = FormStartPosition.CenterParent;
                frm.MinimizeBox = false;
                frm.MaximizeBox = false;

                CheckedListBox list = new CheckedListBox();
                list.Left = 20;
                list.Top = 20;
                list.Width = 560;
                list.Height = 580;
                list.CheckOnClick = true;

                // Items are added in the same order as allSheets, so a checked index below maps
                // directly to allSheets[index].
                foreach (var s in allSheets)
                {
                    list.Items.Add(s.SheetNumber + " - " + s.Name, false);
                }

                Button selectAll = new Button();
                selectAll.Text = "Seleziona tutte";
                selectAll.Left = 20;
                selectAll.Top = 615;
                selectAll.Width = 140;

                Button selectNone = new Button();
                selectNone.Text = "Deseleziona";
                selectNone.Left = 170;
                selectNone.Top = 615;
                selectNone.Width = 140;

                Button ok = new Button();
                ok.Text = "ESPORTA";
                ok.Left = 340;
                ok.Top = 615;
                ok.Width = 110;
                ok.DialogResult = DialogResult.OK;

                Button cancel = new Button();
                cancel.Text = "Annulla";
                cancel.Left = 470;
                cancel.Top = 615;
                cancel.Width = 110;
                cancel.DialogResult = DialogResult.Cancel;

                selectAll.Click += (s, e) =>
                {
                    for (int i = 0; i < list.Items.Count; i++)
                        list.SetItemChecked(i, true);
                };

                selectNone.Click += (s, e) =>
                {
                    for (int i = 0; i < list.Items.Count; i++)
                        list.SetItemChecked(i, false);
                };

                frm.Controls.Add(list);
                frm.Controls.Add(selectAll);
                frm.Controls.Add(selectNone);
                frm.Controls.Add(ok);
                frm.Controls.Add(cancel);
                frm.AcceptButton = ok;
                frm.CancelButton = cancel;

                ApplyDarkTheme(frm);

                if (frm.ShowDialog(this) != DialogResult.OK)
                    return result;

                foreach (int index in list.CheckedIndices)
                {
                    result.Add(allSheets[index]);
                }
            }

            return result;
        }

        /// <summary>
        /// Flow: pick sheets, pick a folder, resolve layouts, confirm overwrites, then export each
        /// sheet separately and report the counts.
        /// </summary>
        private void BtnExportPdf_Click(object sender, EventArgs e)
        {
            // Export only the sheets picked by the user.
            List<ViewSheet> exportSheets = PickSheetsForPdfExport();

            if (exportSheets.Count == 0)
            {
                MessageBox.Show("Nessuna tavola selezionata.");
                return;
            }

            using FolderBrowserDialog folderDialog = new FolderBrowserDialog();
            folderDialog.Description = "Scegli dove esportare i PDF delle tavole selezionate";

            if (folderDialog.ShowDialog() != DialogResult.OK)
                return;

            string exportFolder = folderDialog.SelectedPath;

            // Pairs each sheet with its saved layout, which may be null, and keeps one entry per
            // element id so a sheet listed twice is exported once.
            var sheetsToExport = exportSheets
                .Select(sheet => new
                {
                    Layout = FindLayoutForSheet(sheet),
                    Sheet = sheet
                })
                .Where(x => x.Sheet != null && !x.Sheet.IsPlaceholder)
                .GroupBy(x => GetElementIdValue(x.Sheet.Id))
                .Select(g => g.First())
                .ToList();

            if (sheetsToExport.Count == 0)
            {
                MessageBox.Show("Nessuna tavola selezionata trovata in Revit. Crea prima le tavole selezionate.");
                return;
            }

            // The base name is also the file name given to the exporter, so the existence check
            // below tests the same path the export will write.
            var plannedFiles = sheetsToExport
                .Select(x => new
                {
                    Layout = x.Layout,
                    Sheet = x.Sheet,
                    FileBaseName = GetPdfFileBaseName(x.Layout, x.Sheet),
                    FilePath = Path.Combine(exportFolder, GetPdfFileBaseName(x.Layout, x.Sheet) + ".pdf")
                })
                .ToList();

            var existingFiles = plannedFiles
                .Where(x => File.Exists(x.FilePath))
                .Select(x => Path.GetFileName(x.FilePath))
                .ToList();

            if (existingFiles.Count > 0)
            {
                // At most eight names are listed, with "..." when there are more, to keep the
                // message box short.
                string detail = string.Join("\n", existingFiles.Take(8)) +
                                (existingFiles.Count > 8 ? "\n..." : "");

                if (MessageBox.Show(
                        "Esistono gia PDF con lo stesso nome.\n\n" + detail + "\n\nVuoi sostituirli?",
                        "PDF gia esistenti",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                // Existing files are deleted only after the user answers Yes. A No answer, or a file
                // that cannot be deleted (open in a viewer), aborts the whole export before anything
                // is written.
                try
                {
                    foreach (var file in plannedFiles.Where(x => File.Exists(x.FilePath)))
                    {
                        File.Delete(file.FilePath);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Impossibile sostituire i PDF esistenti: chiudili se sono aperti e riprova.\n\n" + ex.Message);
                    return;
                }
            }

            try
            {
                int exported = 0;
                List<string> problems = new List<string>();

                // Each sheet has its own try, so one failure is logged in problems and the
                // remaining sheets are still exported.
                foreach (var item in plannedFiles)
                {
                    try
                    {
                        var ids = new List<ElementId>();
                        ids.Add(item.Sheet.Id);

                        // The file name is set without an extension; the exporter adds ".pdf",
                        // which matches the path checked above.
                        var opt = new PDFExportOptions();
                        opt.FileName = item.FileBaseName;

                        // One PDF per sheet: set Combine = false through reflection
                        // when the property is available.
                        PropertyInfo combineProperty = opt.GetType().GetProperty("Combine");
                        if (combineProperty != null && combineProperty.CanWrite)
                        {
                            combineProperty.SetValue(opt, false, null);
                        }

                        // A false result is counted as a problem rather than thrown, so it shows
                        // in the summary next to caught exceptions.
                        bool result = _doc.Export(exportFolder, ids, opt);

                        if (result)
                        {
                            exported++;
                        }
                        else
                        {
                            problems.Add(item.FileBaseName + " - export non completato");
                        }
                    }
                    catch (Exception itemEx)
                    {
                        problems.Add(item.FileBaseName + " - " + itemEx.Message);
                    }
                }

                string message =
                    "PDF esportati: " + exported.ToString() + "\n" +
                    "Cartella: " + exportFolder;

                if (problems.Count > 0)
                {
                    // As with the overwrite list, only the first eight errors are shown.
                    message += "\n\nErrori:\n" + string.Join("\n", problems.Take(8));
                }

                MessageBox.Show(message);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Esportazione PDF non riuscita.\n" +
                    "Non ho avviato la stampa su file per evitare file .prn.\n\n" +
                    ex.Message);
            }
        }

        /// <summary>
        /// Builds "code - name" from the layout and falls back to a fixed default when both are
        /// blank. For example, SheetCode " A01 " and SheetName "Pianta piano terra" give "A01 -
        /// Pianta piano terra"; a blank code gives just the name. A null code or name is handled by
        /// the IsNullOrWhiteSpace check and the ?? "".
        /// </summary>
        private string GetPdfFileBaseName(SheetLayoutData layout)
        {
            string numero = layout != null ? layout.SheetCode : "";
            string titolo = layout != null ? layout.SheetName : "";

            string baseName =
                (string.IsNullOrWhiteSpace(numero) ? "" : numero.Trim() + " - ") +
                (titolo ?? "").Trim();

            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "VALVINO_Tavola";

            return MakeSafeFileName(baseName);
        }

        /// <summary>
        /// Returns null when no saved layout matches by any rule, so the caller falls back to the
        /// sheet's own number and name.
        /// </summary>
        private SheetLayoutData FindLayoutForSheet(ViewSheet sheet)
        {
            if (sheet == null)
                return null;

            // A match on the stored unique id of the created sheet is tried first. Only then does
            // the lookup fall back to the first layout matching by number, which is unique among
            // sheets, and then by name or title.
            var byUniqueId = savedSheetLayouts.FirstOrDefault(l =>
                l.CreatedSheetUniqueId == sheet.UniqueId);

            if (byUniqueId != null)
                return byUniqueId;

            return savedSheetLayouts.FirstOrDefault(l =>
                l.SheetNumber == sheet.SheetNumber) ?? savedSheetLayouts.FirstOrDefault(l =>
                l.SheetName == sheet.Name ||
                l.SheetTitle == sheet.Name);
        }

        /// <summary>
        /// A found layout always decides the name, even when its code and name are blank; in that
        /// case the default is used, not the Revit sheet's number and name.
        /// </summary>
        private string GetPdfFileBaseName(SheetLayoutData layout, ViewSheet sheet)
        {
            if (layout != null)
                return GetPdfFileBaseName(layout);

            string numero = sheet != null ? sheet.SheetNumber : "";
            string titolo = sheet != null ? sheet.Name : "";

            string baseName =
                (string.IsNullOrWhiteSpace(numero) ? "" : numero.Trim() + " - ") +
                (titolo ?? "").Trim();

            if (string.IsNullOrWhiteSpace(baseName))
                baseName = "VALVINO_Tavola";

            return MakeSafeFileName(baseName);
        }

        /// <summary>
        /// Swaps each character the platform forbids in file names for '_'. For example, "A01/B -
        /// Pianta: PT" becomes "A01_B - Pianta_ PT".
        /// </summary>
        private string MakeSafeFileName(string fileName)
        {
            char[] invalid = Path.GetInvalidFileNameChars();

            foreach (char c in invalid)
            {
                fileName = fileName.Replace(c, '_');
            }

            return fileName;
        }
    }
}
