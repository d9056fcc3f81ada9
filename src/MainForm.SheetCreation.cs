/*
 * Builds, checks and previews Revit sheets from saved layout rows. GetExistingSheet pairs each
 * layout with a sheet, first by stored unique id and then by number, code, title or name. A
 * matched sheet is either measured as it stands or cleared and filled again. An unmatched one is
 * built on a temporary sheet inside a transaction that is rolled back.
 * CreateAndArrangeSheetContent places, measures and arranges the views, then UpdatePreviewData and
 * RecalculateManualPreviewSizes refill the per-sheet-name preview dictionaries. The result is the
 * status "Margini rispettati" or "Margini superati". The cached sheet list must be invalidated
 * after sheets are created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;
using Rectangle = System.Drawing.Rectangle;

namespace VALVINO
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Only viewports and schedule instances are compared, and items with no rectangle are
        /// skipped. It returns true at the first pair that PreviewRectsIntersect accepts, so a
        /// small overlap under its 4% threshold does not count.
        /// </summary>
        private bool DoPlacedItemsOverlap(
            ViewSheet sheet,
            List<LayoutPlacedItem> items)
        {
            List<PreviewRect> rects = new List<PreviewRect>();

            foreach (LayoutPlacedItem item in items)
            {
                if (item == null || !(item.Element is Viewport || item.Element is ScheduleSheetInstance))
                    continue;

                PreviewRect rect = GetPlacedItemRect(sheet, item.Element);
                if (rect != null)
                    rects.Add(rect);
            }

            for (int i = 0; i < rects.Count; i++)
            {
                // Starting j at i + 1 checks each unordered pair once and never compares a
                // rectangle with itself.
                for (int j = i + 1; j < rects.Count; j++)
                {
                    if (PreviewRectsIntersect(rects[i], rects[j]))
                        return true;
                }
            }

            return false;
        }
        private bool IsCurtainWallRequirement(string categoryName)
        {
            string normalized = Normalize(categoryName);

            // The tokens are matched as substrings of the normalized name, so a token anywhere in
            // the name is enough.
            return normalized.Contains("facciatacontinua") ||
                   normalized.Contains("facciatecontinue") ||
                   normalized.Contains("curtainwall") ||
                   normalized.Contains("ifccurtainwall");
        }

        private bool IsWallRequirement(string categoryName)
        {
            string normalized = Normalize(categoryName);

            // The curtain wall call is what catches the Italian curtain wall tokens, which contain
            // neither "muri" nor "wall", so curtain walls always count as walls too.
            return normalized.Contains("muri") ||
                   normalized.Contains("wall") ||
                   normalized.Contains("ifcwall") ||
                   IsCurtainWallRequirement(categoryName);
        }

        /// <summary>
        /// Only views with a saved scale under their UniqueId are changed; the others keep their
        /// current scale. It runs before placement, so the placed elements reflect the saved
        /// scales.
        /// </summary>
        private void ApplySavedScales(List<View> views, SheetLayoutData layout)
        {
            foreach (View view in views)
            {
                if (view == null)
                    continue;

                if (layout.ViewScales.ContainsKey(view.UniqueId))
                    TrySetViewScale(view, layout.ViewScales[view.UniqueId]);
            }
        }

        /// <summary>
        /// Must be called after sheets are created, otherwise GetNonPlaceholderSheetsCached keeps
        /// returning the old list and lookups miss the new sheets.
        /// </summary>
        private void InvalidateSheetLookupCache()
        {
            cachedNonPlaceholderSheets = null;
        }

        /// <summary>
        /// The list is built once and shared by every lookup until InvalidateSheetLookupCache
        /// clears it; placeholder sheets are never included.
        /// </summary>
        private List<ViewSheet> GetNonPlaceholderSheetsCached()
        {
            if (cachedNonPlaceholderSheets == null)
            {
                cachedNonPlaceholderSheets = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => !s.IsPlaceholder)
                    .ToList();
            }

            return cachedNonPlaceholderSheets;
        }

        /// <summary>
        /// Strategies run from strongest to weakest and the first hit wins; null means no confident
        /// match, and callers treat it as a missing sheet. Each single-field strategy needs exactly
        /// one saved layout row with that value and exactly one sheet. For example, two rows both
        /// numbered "A01" skip the number match even if only one sheet has that number.
        /// </summary>
        private ViewSheet GetExistingSheet(SheetLayoutData layout)
        {
            if (layout == null)
                return null;

            // A stored id that no longer resolves to a ViewSheet, such as a deleted sheet, falls
            // through to the heuristics below.
            if (!string.IsNullOrWhiteSpace(layout.CreatedSheetUniqueId))
            {
                ViewSheet byStoredUniqueId = _doc.GetElement(layout.CreatedSheetUniqueId) as ViewSheet;

                if (byStoredUniqueId != null)
                    return byStoredUniqueId;
            }

            List<ViewSheet> sheets = GetNonPlaceholderSheetsCached();
            // Null fields become empty strings so the IsNullOrWhiteSpace tests below skip them
            // rather than matching sheets on null.
            string sheetNumber = layout.SheetNumber ?? "";
            string sheetCode = layout.SheetCode ?? "";
            string sheetTitle = layout.SheetTitle ?? "";
            string sheetName = layout.SheetName ?? "";

            // Match più forte: numero + titolo.
            if (!string.IsNullOrWhiteSpace(sheetNumber) &&
                !string.IsNullOrWhiteSpace(sheetTitle))
            {
                ViewSheet byNumberAndTitle = sheets.FirstOrDefault(s =>
                    s.SheetNumber == sheetNumber &&
                    s.Name == sheetTitle);

                if (byNumberAndTitle != null)
                    return byNumberAndTitle;
            }

            // Match pratico: codice + nome tavola.
            if (!string.IsNullOrWhiteSpace(sheetCode) &&
                !string.IsNullOrWhiteSpace(sheetName))
            {
                ViewSheet byCodeAndName = sheets.FirstOrDefault(s =>
                    s.SheetNumber == sheetCode &&
                    s.Name == sheetName);

                if (byCodeAndName != null)
                    return byCodeAndName;
            }

            // Match singola riga su numero.
            if (!string.IsNullOrWhiteSpace(sheetNumber))
            {
                // The count runs over all saved layouts, not just this one, to confirm the number
                // is unique among the rows; null rows are ignored.
                int sameNumberRows = savedSheetLayouts.Count(l =>
                    l != null &&
                    l.SheetNumber == sheetNumber);

                if (sameNumberRows == 1)
                {
                    List<ViewSheet> bySheetNumber = sheets.Where(s =>
                        s.SheetNumber == sheetNumber).ToList();

                    if (bySheetNumber.Count == 1)
                        return bySheetNumber[0];
                }
            }

            if (!string.IsNullOrWhiteSpace(sheetCode))
            {
                // The layout code is compared with the Revit SheetNumber, the same field used by
                // the code and name match above.
                int sameCodeRows = savedSheetLayouts.Count(l =>
                    l != null &&
                    l.SheetCode == sheetCode);

                if (sameCodeRows == 1)
                {
                    List<ViewSheet> byStoredNumber = sheets.Where(s =>
                        s.SheetNumber == sheetCode).ToList();

                    if (byStoredNumber.Count == 1)
                        return byStoredNumber[0];
                }
            }

            // Match sul titolo solo se non ci sono duplicati.
            if (!string.IsNullOrWhiteSpace(sheetTitle))
            {
                int sameTitleRows = savedSheetLayouts.Count(l =>
                    l != null &&
                    l.SheetTitle == sheetTitle);

                if (sameTitleRows == 1)
                {
                    List<ViewSheet> byExactTitle = sheets.Where(s =>
                        s.Name == sheetTitle).ToList();

                    if (byExactTitle.Count == 1)
                        return byExactTitle[0];
                }
            }

            // Match sul nome Revit corrente solo se non è generico e non ci sono duplicati.
            if (!string.IsNullOrWhiteSpace(sheetName) &&
                !sheetName.StartsWith("Nuova tavola"))
            {
                // Names beginning with "Nuova tavola" are excluded above because many rows can
                // share that default prefix.
                int sameNameRows = savedSheetLayouts.Count(l =>
                    l != null &&
                    l.SheetName == sheetName);

                if (sameNameRows == 1)
                {
                    List<ViewSheet> byExactName = sheets.Where(s =>
                        s.Name == sheetName).ToList();

                    if (byExactName.Count == 1)
                        return byExactName[0];
                }
            }

            return null;
        }

        private void ClearSheetContent(ViewSheet sheet)
        {
            // Only viewports and schedule instances are collected; the title block, its revision
            // schedule and other sheet elements remain.
            List<ElementId> viewportIds = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Select(x => x.Id)
                .ToList();

            // Title block revision schedules are filtered out here, so only placed schedules are
            // removed.
            List<ElementId> scheduleInstanceIds = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .Where(x => !x.IsTitleblockRevisionSchedule)
                .Select(x => x.Id)
                .ToList();

            // Both lists are deleted in one call, which must run inside a transaction opened by
            // the caller.
            List<ElementId> allIds = viewportIds
                .Concat(scheduleInstanceIds)
                .ToList();

            // Cartiglio e titoli automatici Revit non devono essere toccati.
            if (allIds.Count > 0)
                _doc.Delete(allIds);
        }

        /// <summary>
        /// Requires an open transaction. Missing or unavailable views are dropped, saved scales are
        /// applied, then each view is placed and measured. The items are arranged and then checked
        /// for margins and overlap. The message starts as "rispettati" and is only ever downgraded
        /// to "superati", either by the element check or by the manual placement check.
        /// </summary>
        private List<LayoutPlacedItem> CreateAndArrangeSheetContent(
            ViewSheet sheet,
            SheetLayoutData layout,
            out string message)
        {
            message = "Margini rispettati";

            // Unique ids that no longer resolve, and views rejected by
            // IsViewAvailableForSheetList, are skipped without any message.
            List<View> views = layout.ViewUniqueIds
                .Select(uid => _doc.GetElement(uid) as View)
                .Where(v => v != null)
                .Where(IsViewAvailableForSheetList)
                .ToList();

            ApplySavedScales(views, layout);

            List<LayoutPlacedItem> placedItems =
                new List<LayoutPlacedItem>();

            foreach (View view in views)
            {
                string resultText;
                View createdView;

                Element createdElement =
                    CreateSheetElementForLayout(
                        sheet,
                        layout,
                        view,
                        out resultText,
                        out createdView);

                // A view whose element could not be created is left out of measuring and
                // arranging.
                if (createdElement == null)
                    continue;

                // Regenerating after each creation gives the new element up-to-date geometry
                // before MeasureSheetElement reads its extents.
                _doc.Regenerate();

                LayoutPlacedItem item =
                    MeasureSheetElement(
                        createdElement,
                        view,
                        sheet);

                if (item != null)
                    placedItems.Add(item);
            }

            _doc.Regenerate();

            ArrangeElementsOnSheet(
                sheet,
                layout,
                placedItems);

            // A second regeneration after arranging makes the outlines reflect the moved positions
            // before bounds, overlap and preview are read.
            _doc.Regenerate();

            if (!AreItemsInsideSheet(sheet, placedItems) ||
                DoPlacedItemsOverlap(sheet, placedItems))
            {
                message = "Margini superati";
            }
            // The preview is rebuilt from the real elements first. Manual placements then override
            // those rectangles, which is why both steps use the same SheetName key.
            UpdatePreviewData(layout.SheetName, sheet, placedItems);
            string manualMessage;
            RecalculateManualPreviewSizes(layout, out manualMessage);
            if (manualMessage == "Margini superati")
                message = manualMessage;
            return placedItems;
        }

        /// <summary>
        /// Clearing first means every rebuild starts from an empty sheet, with the title block
        /// kept, so nothing placed earlier is doubled.
        /// </summary>
        private void UpdateExistingSheetContent(
            ViewSheet sheet,
            SheetLayoutData layout,
            out string message)
        {
            ClearSheetContent(sheet);

            CreateAndArrangeSheetContent(
                sheet,
                layout,
                out message);
        }

        /// <summary>
        /// Unlike UpdateExistingSheetContent, this measures what is already on the sheet without
        /// clearing or arranging anything. It applies the same margin, overlap and manual placement
        /// checks.
        /// </summary>
        private void EvaluateExistingSheetContent(
            ViewSheet sheet,
            SheetLayoutData layout,
            out string message)
        {
            message = "Margini rispettati";

            List<LayoutPlacedItem> items =
                new List<LayoutPlacedItem>();

            List<Viewport> viewports = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .ToList();

            foreach (Viewport viewport in viewports)
            {
                // The view can be null if the ViewId does not resolve; it is passed to
                // MeasureSheetElement as is.
                View view = _doc.GetElement(viewport.ViewId) as View;

                LayoutPlacedItem item =
                    MeasureSheetElement(viewport, view, sheet);

                if (item != null)
                    items.Add(item);
            }

            List<ScheduleSheetInstance> schedules = new FilteredElementCollector(_doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .ToList();

            foreach (ScheduleSheetInstance schedule in schedules)
            {
                View view = _doc.GetElement(schedule.ScheduleId) as View;

                LayoutPlacedItem item =
                    MeasureSheetElement(schedule, view, sheet);

                if (item != null)
                    items.Add(item);
            }

            if (!AreItemsInsideSheet(sheet, items) ||
                DoPlacedItemsOverlap(sheet, items))
            {
                message = "Margini superati";
            }

            UpdatePreviewData(layout.SheetName, sheet, items);
            string manualMessage;
            RecalculateManualPreviewSizes(layout, out manualMessage);
            if (manualMessage == "Margini superati")
                message = manualMessage;
        }

        /// <summary>
        /// Each rectangle with a manual placement keeps its saved centre and gets a fresh size from
        /// GetViewPreviewSize. For example, centre (1.0, 0.5) with size 0.4 × 0.2 gives X = 0.8 and
        /// Y = 0.4. It returns "rispettati" at once when there is no preview data or no manual
        /// placement.
        /// </summary>
        private void RecalculateManualPreviewSizes(SheetLayoutData layout, out string message)
        {
            message = "Margini rispettati";

            if (layout == null ||
                !previewRects.ContainsKey(layout.SheetName) ||
                !previewSheetBounds.ContainsKey(layout.SheetName) ||
                layout.ManualPlacements.Count == 0)
            {
                return;
            }

            PreviewSheetBounds bounds =
                previewSheetBounds[layout.SheetName];

            // The 0.01 floor keeps a zero or negative span, such as MinX equal to MaxX, from
            // reaching GetViewPreviewSize.
            double sheetWidth =
                Math.Max(0.01, bounds.MaxX - bounds.MinX);

            double sheetHeight =
                Math.Max(0.01, bounds.MaxY - bounds.MinY);

            foreach (PreviewRect rect in previewRects[layout.SheetName])
            {
                if (rect == null ||
                    string.IsNullOrWhiteSpace(rect.ViewUniqueId) ||
                    !layout.ManualPlacements.ContainsKey(rect.ViewUniqueId))
                {
                    continue;
                }

                View view =
                    _doc.GetElement(rect.ViewUniqueId) as View;

                if (view == null)
                    continue;

                SheetViewPlacement manual =
                    layout.ManualPlacements[rect.ViewUniqueId];

                double centerX = manual.CenterX;
                double centerY = manual.CenterY;

                double rectW;
                double rectH;

                GetViewPreviewSize(
                    layout,
                    view,
                    sheetWidth,
                    sheetHeight,
                    out rectW,
                    out rectH);

                rect.W = rectW;
                rect.H = rectH;
                rect.X = centerX - rectW / 2.0;
                rect.Y = centerY - rectH / 2.0;
            }

            PreviewModelRect titleBlockZone =
                GetPreviewTitleBlockZone(layout.SheetName, bounds);

            // Every rectangle is re-flagged here, not just the manual ones.
            // UpdatePreviewOverlapFlags can only set flags, so stale overlap marks must be reset
            // first.
            foreach (PreviewRect rect in previewRects[layout.SheetName])
            {
                rect.OutOfBounds =
                    IsPreviewRectOutsideSafeArea(
                        rect,
                        bounds,
                        titleBlockZone);
            }

            UpdatePreviewOverlapFlags(layout.SheetName);

            // OutOfBounds covers both margin and overlap failures at this point, so either one
            // produces "superati".
            if (previewRects[layout.SheetName].Any(x => x.OutOfBounds))
                message = "Margini superati";
        }

        /// <summary>
        /// Does nothing when no layout is selected.
        /// </summary>
        private void AutoEvaluateSelectedLayout(bool updateExistingSheet)
        {
            SheetLayoutData layout = GetSelectedSheetLayout();

            if (layout == null)
                return;

            AutoEvaluateLayout(
                layout,
                updateExistingSheet);
        }

        /// <summary>
        /// Each layout is handled on its own, with its own transaction where one is needed.
        /// AutoEvaluateLayout ignores null rows, and the panel is repainted once at the end.
        /// </summary>
        private void AutoEvaluateAllLayouts(bool updateExistingSheets)
        {
            foreach (SheetLayoutData layout in savedSheetLayouts)
            {
                AutoEvaluateLayout(
                    layout,
                    updateExistingSheets);
            }

            pnlSheetPreview.Invalidate();
        }

        /// <summary>
        /// Works through the layouts in batches of 8 per posted UI message so the form stays
        /// responsive. For example, 20 layouts are handled as 0–7, 8–15 and 16–19. The in-progress
        /// flag stops a second chain from starting until the last batch clears it, saves the
        /// layouts and repaints.
        /// </summary>
        private void QueueSmartLayoutStatusRefresh()
        {
            if (smartLayoutRefreshInProgress || gridSheets == null)
                return;

            smartLayoutRefreshInProgress = true;

            // A snapshot keeps the indexes stable if savedSheetLayouts changes while the chain is
            // still running.
            List<SheetLayoutData> layouts = savedSheetLayouts.Where(x => x != null).ToList();
            int index = 0;
            Action tick = null;

            tick = () =>
            {
                int batchEnd = Math.Min(index + 8, layouts.Count);

                while (index < batchEnd)
                {
                    SheetLayoutData layout = layouts[index];
                    ViewSheet sheet = GetExistingSheet(layout);

                    if (sheet != null)
                    {
                        string message;
                        EvaluateExistingSheetContent(sheet, layout, out message);
                        SetLayoutStatusRow(layout, message);
                    }
                    else
                    {
                        // Layouts with no sheet get preview bounds and, if blank, a default
                        // status; no temporary sheet is built on this path.
                        EnsurePreviewBoundsForLayout(layout);

                        if (string.IsNullOrWhiteSpace(layout.LayoutStatus))
                            SetLayoutStatusRow(layout, "Margini rispettati");
                    }

                    index++;
                }

                if (index < layouts.Count)
                {
                    // The tick re-posts itself and returns, so the completion steps run only after
                    // the final batch.
                    BeginInvoke(tick);
                    return;
                }

                smartLayoutRefreshInProgress = false;
                SaveSheetLayoutsToModel();
                pnlSheetPreview.Invalidate();
            };

            BeginInvoke(tick);
        }

        /// <summary>
        /// A missing title block stops every path, including existing sheets. An existing sheet is
        /// either rebuilt and committed, or only measured. A missing sheet is built on a temporary
        /// sheet whose transaction is rolled back, so only the preview data and status remain and
        /// the document is unchanged.
        /// </summary>
        private void AutoEvaluateLayout(
            SheetLayoutData layout,
            bool updateExistingSheet)
        {
            if (layout == null)
                return;

            FamilySymbol titleBlock =
                GetTitleBlockSymbolForFormat(layout.Format);

            if (titleBlock == null)
            {
                SetLayoutStatusRow(layout, "Cartiglio non trovato");
                return;
            }

            ViewSheet existingSheet =
                GetExistingSheet(layout);

            if (existingSheet != null &&
                updateExistingSheet)
            {
                using (Transaction tx =
                    new Transaction(
                        _doc,
                        "VALVINO Auto Evaluate Existing Sheet"))
                {
                    tx.Start();

                    string message;

                    UpdateExistingSheetContent(
                        existingSheet,
                        layout,
                        out message);

                    SetLayoutStatusRow(layout, message);

                    tx.Commit();
                }

                return;
            }

            if (existingSheet != null)
            {
                string message;

                EvaluateExistingSheetContent(
                    existingSheet,
                    layout,
                    out message);

                SetLayoutStatusRow(layout, message);
                EnsureAllLayoutViewsVisibleInPreview(layout);
                return;
            }

            using (Transaction tx =
                new Transaction(
                    _doc,
                    "VALVINO Auto Evaluate Layout Preview"))
            {
                tx.Start();

                // The title block symbol must be active, and the document regenerated, before
                // ViewSheet.Create can use it.
                if (!titleBlock.IsActive)
                {
                    titleBlock.Activate();
                    _doc.Regenerate();
                }

                ViewSheet previewSheet =
                    ViewSheet.Create(
                        _doc,
                        titleBlock.Id);

                // The temporary sheet gets a prefixed name that is never kept, since the
                // transaction below is rolled back.
                previewSheet.Name =
                    "VALVINO_PREVIEW_" + layout.SheetName;

                string message;

                CreateAndArrangeSheetContent(
                    previewSheet,
                    layout,
                    out message);

                SetLayoutStatusRow(layout, message);

                // Mai salvare definitivo.
                tx.RollBack();
            }
        }

        /// <summary>
        /// Creates only the selected layouts that have no matching sheet; existing ones are left
        /// unchanged. All creation happens in one transaction, and the sheet cache is invalidated
        /// only after the commit.
        /// </summary>
        private void BtnCreateSheets_Click(object sender, EventArgs e)
        {
            if (savedSheetLayouts.Count == 0) { MessageBox.Show("Carica prima il CSV Elaborati."); return; }
            SyncSheetSelectionFromGrid();

            // Selection comes from the checkbox in the first cell; rows whose Tag is not a
            // SheetLayoutData are dropped.
            List<SheetLayoutData> selectedLayouts = gridSheets.Rows.Cast<DataGridViewRow>().Where(row => row.Cells[0].Value != null && Convert.ToBoolean(row.Cells[0].Value)).Select(row => row.Tag as SheetLayoutData).Where(layout => layout != null).ToList();
            if (selectedLayouts.Count == 0) { MessageBox.Show("Selezionare le tavole che si vogliono creare."); return; }

            List<SheetLayoutData> existingLayouts = selectedLayouts.Where(layout => GetExistingSheet(layout) != null).ToList();
            List<SheetLayoutData> missingLayouts = selectedLayouts.Where(layout => GetExistingSheet(layout) == null).ToList();

            // When nothing needs creating, the layouts are still saved to the model before the
            // user is told.
            if (missingLayouts.Count == 0)
            {
                SaveSheetLayoutsToModel();
                MessageBox.Show("Le tavole selezionate esistono gia in Revit. Per aggiornare posizioni e scale usa SALVA SETUP.");
                return;
            }

            int createdCount = 0;

            using (Transaction tx = new Transaction(_doc, "VALVINO Create Or Update Smart Sheets"))
            {
                tx.Start();

                foreach (SheetLayoutData layout in missingLayouts)
                {
                    ViewSheet sheet = GetExistingSheet(layout);

                    if (sheet == null)
                    {
                        FamilySymbol titleBlock = GetTitleBlockSymbolForFormat(layout.Format);

                        if (titleBlock == null)
                        {
                            SetLayoutStatusRow(layout, "Cartiglio non trovato");
                            continue;
                        }

                        if (!titleBlock.IsActive)
                        {
                            titleBlock.Activate();
                            _doc.Regenerate();
                        }

                        sheet = ViewSheet.Create(_doc, titleBlock.Id);
                        sheet.Name = layout.SheetName;
                        // Storing the unique id lets later GetExistingSheet calls find this sheet
                        // directly, ahead of the heuristics and of the stale cache.
                        layout.CreatedSheetUniqueId = sheet.UniqueId;
                        ApplySheetTitle(sheet, layout);

                        string message;
                        // A fresh sheet has no viewports or schedules to clear, so this step only
                        // fills and checks it.
                        UpdateExistingSheetContent(sheet, layout, out message);
                        SetLayoutStatusRow(layout, message);
                        createdCount++;
                    }
                }

                tx.Commit();
            }

            // Invalidating after the commit makes the newly created sheets visible to later
            // lookups.
            InvalidateSheetLookupCache();
            SaveSheetLayoutsToModel();
            RefreshSheetGridFromSavedData();
            pnlSheetPreview.Invalidate();

            // The first message names a missing title block, the one case above where a missing
            // layout is skipped without being counted.
            MessageBox.Show(createdCount == 0
                ? "Nessuna tavola creata: cartiglio non trovato per il formato."
                : existingLayouts.Count > 0
                ? "Nuove tavole create. Alcune tavole selezionate esistevano gia: per quelle usa SALVA SETUP."
                : "Tavole create senza duplicati.");
        }

        private Rectangle GetPreviewOuterRectangle()
        {
            // A 12 pixel inset on every side; for example, a 300 × 200 panel gives (12, 12, 276,
            // 176).
            int margin = 12;

            return new Rectangle(
                margin,
                margin,
                pnlSheetPreview.Width - margin * 2,
                pnlSheetPreview.Height - margin * 2);
        }

        private Rectangle GetPreviewMarginRectangle()
        {
            // Insets a further 18 pixels left and right and 14 top and bottom; continuing the
            // example gives (30, 26, 240, 148).
            Rectangle rect = GetPreviewOuterRectangle();

            return new Rectangle(
                rect.Left + 18,
                rect.Top + 14,
                rect.Width - 36,
                rect.Height - 28);
        }

        /// <summary>
        /// Replaces the sheet's preview rectangles with the real element extents in sheet
        /// coordinates. It also stores the usable bounds and the title block zone, then resizes the
        /// preview panel. The existing list entry is cleared and reused rather than replaced.
        /// </summary>
        private void UpdatePreviewData(
            string sheetName,
            ViewSheet sheet,
            List<LayoutPlacedItem> items)
        {
            if (!previewRects.ContainsKey(sheetName))
                previewRects[sheetName] = new List<PreviewRect>();

            previewRects[sheetName].Clear();

            Outline outline =
                GetSheetUsableOutline(sheet);

            previewSheetBounds[sheetName] =
                new PreviewSheetBounds
                {
                    MinX = outline.MinimumPoint.X,
                    MinY = outline.MinimumPoint.Y,
                    MaxX = outline.MaximumPoint.X,
                    MaxY = outline.MaximumPoint.Y
                };

            previewTitleBlockZones[sheetName] =
                GetActualOrEstimatedTitleBlockZone(
                    sheet,
                    previewSheetBounds[sheetName]);

            // The panel is sized from the layout when one has this SheetName, and from the sheet
            // bounds otherwise.
            SheetLayoutData layout =
                savedSheetLayouts.FirstOrDefault(x => x.SheetName == sheetName);

            if (layout != null)
            {
                ResizeSheetPreviewForLayout(layout);
            }
            else
            {
                ResizeSheetPreviewForBounds(previewSheetBounds[sheetName]);
            }
            PreviewModelRect titleBlockZone = GetPreviewTitleBlockZone(sheetName, previewSheetBounds[sheetName]);

            foreach (LayoutPlacedItem item in items)
            {
                double x;
                double y;
                double w;
                double h;

                // Viewports use their box outline and schedules use their bounding box in the
                // sheet; a schedule with no box, and any other element, gets no rectangle.
                if (item.Element is Viewport)
                {
                    Outline boxOutline =
                        (item.Element as Viewport).GetBoxOutline();

                    x = boxOutline.MinimumPoint.X;
                    y = boxOutline.MinimumPoint.Y;
                    w = boxOutline.MaximumPoint.X - boxOutline.MinimumPoint.X;
                    h = boxOutline.MaximumPoint.Y - boxOutline.MinimumPoint.Y;
                }
                else if (item.Element is ScheduleSheetInstance)
                {
                    BoundingBoxXYZ bb =
                        item.Element.get_BoundingBox(sheet);

                    if (bb == null)
                        continue;

                    x = bb.Min.X;
                    y = bb.Min.Y;
                    w = bb.Max.X - bb.Min.X;
                    h = bb.Max.Y - bb.Min.Y;
                }
                else
                {
                    continue;
                }

                // A rectangle with no view has an empty ViewUniqueId, so it never matches a manual
                // placement in RecalculateManualPreviewSizes.
                PreviewRect rect = new PreviewRect
                {
                    ViewUniqueId = item.View != null ? item.View.UniqueId : "",
                    X = x,
                    Y = y,
                    W = w,
                    H = h,
                    Label = item.View != null ? item.View.Name : ""
                };

                // Default VALVINO:
                // sotto il cartiglio non si posiziona nulla.
                rect.OutOfBounds = IsPreviewRectOutsideSafeArea(rect, previewSheetBounds[sheetName], titleBlockZone);

                previewRects[sheetName].Add(rect);
            }

            UpdatePreviewOverlapFlags(sheetName);
        }

        /// <summary>
        /// Flags are only ever set to true here, never cleared; callers reset OutOfBounds
        /// beforehand.
        /// </summary>
        private void UpdatePreviewOverlapFlags(string sheetName)
        {
            if (!previewRects.ContainsKey(sheetName))
                return;

            List<PreviewRect> rects = previewRects[sheetName];

            for (int i = 0; i < rects.Count; i++)
            {
                for (int j = i + 1; j < rects.Count; j++)
                {
                    PreviewRect a = rects[i];
                    PreviewRect b = rects[j];

                    if (PreviewRectsIntersect(a, b))
                    {
                        a.OutOfBounds = true;
                        b.OutOfBounds = true;
                    }
                }
            }
        }

        /// <summary>
        /// Two rectangles conflict only when their overlap area exceeds 4% of the smaller one's
        /// area, and touching edges never count. For example, two 10 × 10 squares offset by 9
        /// overlap by 10 against a threshold of 4, so they conflict. Offset by 9.7, the overlap is
        /// 3, so they do not.
        /// </summary>
        private bool PreviewRectsIntersect(PreviewRect a, PreviewRect b)
        {
            double aRight = a.X + a.W;
            double aTop = a.Y + a.H;
            double bRight = b.X + b.W;
            double bTop = b.Y + b.H;

            double overlapW =
                Math.Min(aRight, bRight) -
                Math.Max(a.X, b.X);

            double overlapH =
                Math.Min(aTop, bTop) -
                Math.Max(a.Y, b.Y);

            if (overlapW <= 0 || overlapH <= 0)
                return false;

            double overlapArea =
                overlapW * overlapH;

            // Math.Abs keeps the threshold positive even if a width or height is negative.
            double smallerArea =
                Math.Min(
                    Math.Abs(a.W * a.H),
                    Math.Abs(b.W * b.H));

            return overlapArea > smallerArea * 0.04;
        }
    }
}
