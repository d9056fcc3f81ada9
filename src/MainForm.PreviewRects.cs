/*
 * Keeps a per-sheet set of preview rectangles (previewRects, with extents in previewSheetBounds,
 * both keyed by SheetName) in step with each SheetLayoutData, and drives the sheet grid and the
 * associated-views list around it. Rectangles are placed by centering with a cascade offset, by
 * scanning a grid for a free slot, or from a stored center, and are sized from the view's outline
 * or crop box at the target scale. Every placement writes a manual center into
 * layout.ManualPlacements, recomputes out-of-bounds and overlap flags, and pushes a status string
 * to the grid row, where it sets the row color. The button handlers change the layout first, run
 * the Revit edit inside a Transaction, then save the layouts and refresh the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;    // XmlSerializer per Data Exchange
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using View = Autodesk.Revit.DB.View;

namespace VALVINO
{
    public partial class MainForm : Form
    {
/// <summary>
/// Places or re-centers one view's rectangle on the sheet and returns false only when inputs are
/// null or no bounds can be built for the sheet.
/// </summary>
private bool AddOrCenterPreviewRect(SheetLayoutData layout, ViewListItem item)
{
    if (layout == null || item == null)
        return false;

    // Bounds must exist before any size or position can be derived, so a sheet without bounds
    // aborts here.
    EnsurePreviewBoundsForLayout(layout);
    if (!previewSheetBounds.ContainsKey(layout.SheetName))
        return false;

    if (!previewRects.ContainsKey(layout.SheetName))
        previewRects[layout.SheetName] = new List<PreviewRect>();

    List<PreviewRect> rects = previewRects[layout.SheetName];
    // Normalizing first drops stale, duplicate and degenerate rectangles, so the Count used for
    // the cascade offset and the existing-rect lookup only see valid entries.
    NormalizePreviewRectsForLayout(layout, rects);

    PreviewSheetBounds bounds = previewSheetBounds[layout.SheetName];
    // The 0.01 floor keeps later fractions and the clamps in GetViewPreviewSize positive when
    // bounds are degenerate.
    double sheetWidth = Math.Max(0.01, bounds.MaxX - bounds.MinX);
    double sheetHeight = Math.Max(0.01, bounds.MaxY - bounds.MinY);

    double rectW = sheetWidth * 0.32;
    double rectH = sheetHeight * 0.25;

    // These fractional defaults survive only when the element is not a View, because
    // GetViewPreviewSize always assigns both outputs.
    View view = _doc.GetElement(item.UniqueId) as View;
    if (view != null)
        GetViewPreviewSize(layout, view, sheetWidth, sheetHeight, out rectW, out rectH);

    double centerX = bounds.MinX + sheetWidth * 0.5;
    double centerY = bounds.MinY + sheetHeight * 0.5;
    // Cascade offset grows with the number of rectangles already present; on a 2.0 x 1.5 sheet
    // with 2 rects it is 1.5 * 0.035 * 2 = 0.105, moving the new rect right and down by that
    // amount from dead center. A re-centered existing rect is counted too.
    double offset = Math.Min(sheetWidth, sheetHeight) * 0.035 * rects.Count;

    PreviewRect existing = rects.FirstOrDefault(x => x.ViewUniqueId == item.UniqueId);
    // Reusing the existing instance keeps it in the list, so only a newly created rect is appended
    // below.
    PreviewRect rect = existing ?? new PreviewRect
    {
        ViewUniqueId = item.UniqueId,
        Label = item.Name
    };

    rect.X = centerX - rectW * 0.5 + offset;
    rect.Y = centerY - rectH * 0.5 - offset;
    rect.W = rectW;
    rect.H = rectH;
    rect.Label = item.Name;

    PreviewModelRect titleBlockZone = GetPreviewTitleBlockZone(layout.SheetName, bounds);
    rect.OutOfBounds = IsPreviewRectOutsideSafeArea(rect, bounds, titleBlockZone);

    if (existing == null)
        rects.Add(rect);

    // The stored center is marked manual and replaces any previous placement for this view.
    layout.ManualPlacements[item.UniqueId] = new SheetViewPlacement
    {
        CenterX = rect.X + rect.W * 0.5,
        CenterY = rect.Y + rect.H * 0.5,
        IsManual = true
    };

    // Overlap flags are refreshed for the whole sheet, since moving one rect can create or clear
    // overlaps with the others.
    UpdatePreviewOverlapFlags(layout.SheetName);
    SetLayoutStatusRow(layout,
        rects.All(r => !r.OutOfBounds)
            ? "Margini rispettati"
            : "Margini superati");
    return true;
}

/// <summary>
/// Tries to append a new rectangle in the first free, in-bounds grid slot; unlike
/// AddOrCenterPreviewRect it never moves an existing rect and does not normalize the list first.
/// </summary>
private bool TryAppendFastPreviewRect(SheetLayoutData layout, ViewListItem item)
{
    if (layout == null || item == null)
        return false;

    EnsurePreviewBoundsForLayout(layout);
    if (!previewSheetBounds.ContainsKey(layout.SheetName))
        return false;

    PreviewSheetBounds bounds = previewSheetBounds[layout.SheetName];
    double sheetWidth = Math.Max(0.01, bounds.MaxX - bounds.MinX);
    double sheetHeight = Math.Max(0.01, bounds.MaxY - bounds.MinY);

    // Default size is 18% of the sheet with a floor of 0.38 (width) or 0.28 (height), capped at
    // 34%; for a 2.0-wide sheet, max(0.36, 0.38) = 0.38 and min(0.68, 0.38) = 0.38.
    double rectW = Math.Min(sheetWidth * 0.34, Math.Max(sheetWidth * 0.18, 0.38));
    double rectH = Math.Min(sheetHeight * 0.34, Math.Max(sheetHeight * 0.18, 0.28));

    View view = _doc.GetElement(item.UniqueId) as View;
    if (view != null)
        GetViewPreviewSize(layout, view, sheetWidth, sheetHeight, out rectW, out rectH);

    double gap = Math.Min(sheetWidth, sheetHeight) * 0.035;

    if (!previewRects.ContainsKey(layout.SheetName))
        previewRects[layout.SheetName] = new List<PreviewRect>();

    List<PreviewRect> rects = previewRects[layout.SheetName];
    PreviewModelRect titleBlockZone = GetPreviewTitleBlockZone(layout.SheetName, bounds);

    // Scanning starts at the top-left corner inset by gap, with Y measured upward so the first row
    // sits just below MaxY.
    double startX = bounds.MinX + gap;
    double startY = bounds.MaxY - rectH - gap;
    double x = startX;
    double y = startY;

    // At most 8 x 8 = 64 slots are probed, moving right by rectW + gap per column and down by
    // rectH + gap per row; if none is free the method returns false and leaves the list unchanged.
    for (int rowIndex = 0; rowIndex < 8; rowIndex++)
    {
        x = startX;
        for (int colIndex = 0; colIndex < 8; colIndex++)
        {
            PreviewRect probe = new PreviewRect { X = x, Y = y, W = rectW, H = rectH };

            // A slot is accepted only if it stays clear of the safe area and title-block zone and
            // intersects no rectangle already on the sheet.
            if (!IsPreviewRectOutsideSafeArea(probe, bounds, titleBlockZone) &&
                !rects.Any(r => PreviewRectsIntersect(r, probe)))
            {
                PreviewRect rect = new PreviewRect
                {
                    ViewUniqueId = item.UniqueId,
                    Label = item.Name,
                    X = x,
                    Y = y,
                    W = rectW,
                    H = rectH,
                    OutOfBounds = false
                };
                rects.Add(rect);

                // The manual placement is written only on success, so a failed search leaves
                // ManualPlacements untouched.
                layout.ManualPlacements[item.UniqueId] = new SheetViewPlacement
                {
                    CenterX = x + rectW * 0.5,
                    CenterY = y + rectH * 0.5,
                    IsManual = true
                };

                UpdatePreviewOverlapFlags(layout.SheetName);
                SetLayoutStatusRow(layout,
                    rects.All(r => !r.OutOfBounds)
                        ? "Margini rispettati"
                        : "Margini superati");
                return true;
            }

            x += rectW + gap;
        }

        y -= rectH + gap;
    }

    return false;
}

/// <summary>
/// Adds a rectangle for every layout view that has none yet, then re-evaluates all flags and the
/// status for the sheet.
/// </summary>
private void EnsureAllLayoutViewsVisibleInPreview(SheetLayoutData layout)
{
    if (layout == null)
        return;

    EnsurePreviewBoundsForLayout(layout);
    if (!previewSheetBounds.ContainsKey(layout.SheetName))
        return;

    if (!previewRects.ContainsKey(layout.SheetName))
        previewRects[layout.SheetName] = new List<PreviewRect>();

    PreviewSheetBounds bounds = previewSheetBounds[layout.SheetName];
    List<PreviewRect> rects = previewRects[layout.SheetName];
    PreviewModelRect titleBlockZone = GetPreviewTitleBlockZone(layout.SheetName, bounds);

    NormalizePreviewRectsForLayout(layout, rects);

    // ToList iterates over a snapshot, so the loop does not depend on later edits to
    // ViewUniqueIds.
    foreach (string uid in layout.ViewUniqueIds.ToList())
    {
        if (rects.Any(r => r.ViewUniqueId == uid))
            continue;

        View view = _doc.GetElement(uid) as View;
        if (view == null)
            continue;

        // Each new rect is added before the next view is handled, so later free-slot searches
        // avoid it.
        PreviewRect rect = CreatePreviewRectForUnplacedView(layout, view, bounds, rects, titleBlockZone);
        rects.Add(rect);

        // An existing manual placement is kept and not overwritten;
        // CreatePreviewRectForUnplacedView has already centered the rect on it.
        if (!layout.ManualPlacements.ContainsKey(uid))
        {
            layout.ManualPlacements[uid] = new SheetViewPlacement
            {
                CenterX = rect.X + rect.W * 0.5,
                CenterY = rect.Y + rect.H * 0.5,
                IsManual = true
            };
        }
    }

    // Out-of-bounds is recomputed for every rect, including those placed earlier, because bounds
    // or the title-block zone may differ from when they were placed.
    foreach (PreviewRect r in rects)
        r.OutOfBounds = IsPreviewRectOutsideSafeArea(r, bounds, titleBlockZone);

    UpdatePreviewOverlapFlags(layout.SheetName);
    SetLayoutStatusRow(layout,
        rects.All(r => !r.OutOfBounds)
            ? "Margini rispettati"
            : "Margini superati");
}

/// <summary>
/// Removes in place any rectangle that is null, has no or an unknown view id, repeats an id, has a
/// NaN coordinate, or has a width or height of 0.001 or less.
/// </summary>
private void NormalizePreviewRectsForLayout(SheetLayoutData layout, List<PreviewRect> rects)
{
    if (layout == null || rects == null)
        return;

    HashSet<string> validUids = new HashSet<string>(layout.ViewUniqueIds.Where(x => !string.IsNullOrWhiteSpace(x)));
    HashSet<string> seenUids = new HashSet<string>();

    // Walking backwards keeps RemoveAt from shifting indices not yet visited, and it means that
    // for a duplicate id the copy nearest the list end is kept while earlier ones are removed.
    for (int i = rects.Count - 1; i >= 0; i--)
    {
        PreviewRect rect = rects[i];
        bool invalid = rect == null ||
                       string.IsNullOrWhiteSpace(rect.ViewUniqueId) ||
                       !validUids.Contains(rect.ViewUniqueId) ||
                       seenUids.Contains(rect.ViewUniqueId) ||
                       double.IsNaN(rect.X) ||
                       double.IsNaN(rect.Y) ||
                       double.IsNaN(rect.W) ||
                       double.IsNaN(rect.H) ||
                       rect.W <= 0.001 ||
                       rect.H <= 0.001;

        if (invalid)
            rects.RemoveAt(i);
        else
            seenUids.Add(rect.ViewUniqueId);
    }
}

/// <summary>
/// Builds a rectangle for a view with no preview yet, either centered on its stored manual
/// placement or in the first free slot of a 12 x 12 grid; the caller adds it to the list.
/// </summary>
private PreviewRect CreatePreviewRectForUnplacedView(SheetLayoutData layout, View view, PreviewSheetBounds bounds, List<PreviewRect> existingRects, PreviewModelRect titleBlockZone)
{
    double sheetWidth = Math.Max(0.01, bounds.MaxX - bounds.MinX);
    double sheetHeight = Math.Max(0.01, bounds.MaxY - bounds.MinY);
    double gap = Math.Min(sheetWidth, sheetHeight) * 0.035;

    double rectW;
    double rectH;
    GetViewPreviewSize(layout, view, sheetWidth, sheetHeight, out rectW, out rectH);

    double x = bounds.MinX + gap;
    double y = bounds.MaxY - rectH - gap;

    // A stored center wins over the search, even when that position lies outside the safe area or
    // overlaps other rects.
    if (layout.ManualPlacements.ContainsKey(view.UniqueId))
    {
        SheetViewPlacement placement = layout.ManualPlacements[view.UniqueId];
        x = placement.CenterX - rectW * 0.5;
        y = placement.CenterY - rectH * 0.5;
    }
    else
    {
        bool found = false;
        // Same scan as TryAppendFastPreviewRect but with up to 144 probes; y moves down only when
        // a whole row fails, so on success x and y hold the accepted slot.
        for (int rowIndex = 0; rowIndex < 12 && !found; rowIndex++)
        {
            x = bounds.MinX + gap;
            for (int colIndex = 0; colIndex < 12; colIndex++)
            {
                PreviewRect probe = new PreviewRect { X = x, Y = y, W = rectW, H = rectH };
                if (!IsPreviewRectOutsideSafeArea(probe, bounds, titleBlockZone) &&
                    !existingRects.Any(r => PreviewRectsIntersect(r, probe)))
                {
                    found = true;
                    break;
                }

                x += rectW + gap;
            }

            if (!found)
                y -= rectH + gap;
        }

        // With no free slot, the rect cascades one gap right and down from the last rect in the
        // list; with an empty list it keeps the coordinates where the scan stopped.
        if (!found && existingRects.Count > 0)
        {
            PreviewRect last = existingRects.Last();
            x = last.X + gap;
            y = last.Y - gap;
        }
    }

    // OutOfBounds starts false here; EnsureAllLayoutViewsVisibleInPreview recomputes it after all
    // views are added.
    return new PreviewRect
    {
        ViewUniqueId = view.UniqueId,
        Label = view.Name,
        X = x,
        Y = y,
        W = rectW,
        H = rectH,
        OutOfBounds = false
    };
}

/// <summary>
/// Derives a preview size for a view in sheet units: by default 32% x 25% of the sheet, replaced by
/// the outline scaled to the target scale, or by the crop box divided by the target scale, then
/// clamped to 8%–90% of each sheet dimension.
/// </summary>
private void GetViewPreviewSize(SheetLayoutData layout, View view, double sheetWidth, double sheetHeight, out double w, out double h)
{
    w = sheetWidth * 0.32;
    h = sheetHeight * 0.25;

    try
    {
        // The target scale comes from the layout's per-view override if present, otherwise from
        // the view's own scale floored at 1.
        int targetScale = layout != null && layout.ViewScales.ContainsKey(view.UniqueId)
            ? layout.ViewScales[view.UniqueId]
            : Math.Max(1, view.Scale);

        BoundingBoxUV outline = view.Outline;
        if (outline != null)
        {
            double outlineW = Math.Abs(outline.Max.U - outline.Min.U);
            double outlineH = Math.Abs(outline.Max.V - outline.Min.V);
            if (outlineW > 0.01 && outlineH > 0.01)
            {
                double currentScale = Math.Max(1, view.Scale);
                // The outline reflects the view's current scale, so it is multiplied by
                // current/target; an outline of 1.0 x 0.6 at scale 100 with target 50 gives factor
                // 2 and a size of 2.0 x 1.2.
                double factor = targetScale > 0 ? currentScale / Math.Max(1d, targetScale) : 1d;
                w = outlineW * factor;
                h = outlineH * factor;
            }
        }
        else if (view.CropBox != null)
        {
            // The crop box is in model units, so dividing by the scale converts it to sheet size;
            // a 100-unit-wide crop at 1:100 gives a width of 1.0.
            double cropW = Math.Abs(view.CropBox.Max.X - view.CropBox.Min.X);
            double cropH = Math.Abs(view.CropBox.Max.Y - view.CropBox.Min.Y);
            if (cropW > 0.01 && cropH > 0.01)
            {
                w = cropW / Math.Max(1, targetScale);
                h = cropH / Math.Max(1, targetScale);
            }
        }
    }
    catch
    {
    }

    // Clamping keeps every rect between 8% and 90% of the sheet; on a 2.0-wide sheet a computed
    // width of 2.0 becomes 1.8 and 0.1 becomes 0.16.
    w = Math.Max(sheetWidth * 0.08, Math.Min(w, sheetWidth * 0.9));
    h = Math.Max(sheetHeight * 0.08, Math.Min(h, sheetHeight * 0.9));
}

/// <summary>
/// Removes the selected associated view from the selected layout, rewrites the existing Revit sheet
/// if one exists, then saves and rebuilds every dependent UI part.
/// </summary>
private void BtnRemoveViewFromSheet_Click(object sender, EventArgs e)
{
    SheetLayoutData layout = GetSelectedSheetLayout();
    if (layout == null)
    {
        MessageBox.Show("Seleziona prima una tavola.");
        return;
    }

    ViewListItem item = lstSheetViews.SelectedItem as ViewListItem;
    if (item == null)
    {
        MessageBox.Show("Seleziona una vista associata da rimuovere.");
        return;
    }

    // All three per-view entries are removed before the transaction, so UpdateExistingSheetContent
    // works from the reduced layout.
    layout.ViewUniqueIds.Remove(item.UniqueId);
    layout.ViewScales.Remove(item.UniqueId);
    layout.ManualPlacements.Remove(item.UniqueId);

    using (Transaction trans = new Transaction(_doc, "VALVINO Remove View From Existing Sheet"))
    {
        trans.Start();

        ViewSheet sheet = GetExistingSheet(layout);
        // With no existing sheet the Revit edit does nothing and the status row is left as it was,
        // but the layout change is still saved below.
        if (sheet != null)
        {
            string message;
            UpdateExistingSheetContent(sheet, layout, out message);
            SetLayoutStatusRow(layout, message);
        }

        trans.Commit();
    }

    // Save runs before the grid refresh so the rebuilt rows come from the updated layouts;
    // SelectSheetRow restores the selection that Rows.Clear dropped.
    SaveSheetLayoutsToModel();
    RefreshSheetGridFromSavedData();
    SelectSheetRow(layout.SheetName);
    RefreshAssociatedViewsList();
    LoadAllInsertableViewsList();
    AutoEvaluateSelectedLayout(false);
    pnlSheetPreview.Invalidate();
}

private void BtnApplyViewScale_Click(object sender, EventArgs e)
{
    ApplySelectedViewScale(true);
}

/// <summary>
/// Stores the chosen scale on the layout, applies it to the placed view in Revit, and resizes only
/// that view's preview rect; showMessages only controls the selection prompts.
/// </summary>
private void ApplySelectedViewScale(bool showMessages)
{
    SheetLayoutData layout = GetSelectedSheetLayout();
    if (layout == null)
    {
        if (showMessages)
            MessageBox.Show("Seleziona prima una tavola.");
        return;
    }

    ViewListItem item = lstSheetViews.SelectedItem as ViewListItem;
    if (item == null)
    {
        if (showMessages)
            MessageBox.Show("Seleziona una vista associata.");
        return;
    }

    if (cmbViewScale.SelectedItem == null)
        return;

    // The combo items are converted to int, so they must hold values Convert.ToInt32 accepts.
    int scale = Convert.ToInt32(cmbViewScale.SelectedItem);

    layout.ViewScales[item.UniqueId] = scale;

    using (Transaction trans = new Transaction(_doc, "VALVINO Update View Scale And Sheet"))
    {
        trans.Start();

        // The sheet-specific copy of the view is preferred, so the scale lands on the view
        // actually placed on the sheet; otherwise the original view is used.
        View targetView = ResolvePlacedViewForScale(layout, item.UniqueId);
        if (targetView == null)
            targetView = _doc.GetElement(item.UniqueId) as View;

        TrySetViewScale(targetView, scale);

        trans.Commit();
    }

    // The preview is resized after Commit, reading the original view by its id.
    UpdateOnlyScaledPreviewRect(layout, item.UniqueId);
    SaveSheetLayoutsToModel();
    RefreshAssociatedViewsList();
    pnlSheetPreview.Invalidate();
}

/// <summary>
/// Maps an original view id to the sheet-specific view recorded for this layout, falling back to
/// the original when there is no mapping or the mapped element is no longer a View.
/// </summary>
private View ResolvePlacedViewForScale(SheetLayoutData layout, string originalViewUid)
{
    if (layout == null || string.IsNullOrWhiteSpace(originalViewUid))
        return null;

    if (layout.SheetSpecificViewUniqueIds.ContainsKey(originalViewUid))
    {
        View specificView = _doc.GetElement(layout.SheetSpecificViewUniqueIds[originalViewUid]) as View;
        if (specificView != null)
            return specificView;
    }

    return _doc.GetElement(originalViewUid) as View;
}

/// <summary>
/// Resizes one rect after a scale change while keeping its center fixed; for example a rect at X
/// 1.0, W 0.4 (center 1.2) resized to W 0.8 moves to X 0.8.
/// </summary>
private void UpdateOnlyScaledPreviewRect(SheetLayoutData layout, string viewUid)
{
    // Nothing happens unless both the rect list and the bounds already exist for the sheet; this
    // method never creates them.
    if (layout == null ||
        string.IsNullOrWhiteSpace(viewUid) ||
        !previewRects.ContainsKey(layout.SheetName) ||
        !previewSheetBounds.ContainsKey(layout.SheetName))
        return;

    PreviewRect rect = previewRects[layout.SheetName]
        .FirstOrDefault(x => x.ViewUniqueId == viewUid);

    View view = _doc.GetElement(viewUid) as View;
    if (rect == null || view == null)
        return;

    double centerX = rect.X + rect.W / 2.0;
    double centerY = rect.Y + rect.H / 2.0;

    PreviewSheetBounds bounds = previewSheetBounds[layout.SheetName];
    double sheetWidth = Math.Max(0.01, bounds.MaxX - bounds.MinX);
    double sheetHeight = Math.Max(0.01, bounds.MaxY - bounds.MinY);

    double newW;
    double newH;
    GetViewPreviewSize(layout, view, sheetWidth, sheetHeight, out newW, out newH);

    rect.W = newW;
    rect.H = newH;
    rect.X = centerX - newW / 2.0;
    rect.Y = centerY - newH / 2.0;

    // The unchanged center is stored as a manual placement so the next placement pass keeps the
    // rect where it is.
    layout.ManualPlacements[viewUid] = new SheetViewPlacement
    {
        CenterX = centerX,
        CenterY = centerY,
        IsManual = true
    };

    PreviewModelRect titleBlockZone = GetPreviewTitleBlockZone(layout.SheetName, bounds);

    // All rects are rechecked because a larger rect can push itself out of bounds or change
    // overlaps with its neighbors.
    foreach (PreviewRect r in previewRects[layout.SheetName])
        r.OutOfBounds = IsPreviewRectOutsideSafeArea(r, bounds, titleBlockZone);

    UpdatePreviewOverlapFlags(layout.SheetName);
    SetLayoutStatusRow(layout,
        previewRects[layout.SheetName].All(x => !x.OutOfBounds)
            ? "Margini rispettati"
            : "Margini superati");
}

        /// <summary>
        /// Resolves the layout of the first selected grid row, preferring the object stored in the
        /// row's Tag and otherwise matching column 1 by sheet name.
        /// </summary>
        private SheetLayoutData GetSelectedSheetLayout()
        {
            if (gridSheets.SelectedRows.Count == 0)
                return null;

            SheetLayoutData byTag = gridSheets.SelectedRows[0].Tag as SheetLayoutData;
            if (byTag != null)
                return byTag;

            string sheetName = gridSheets.SelectedRows[0].Cells[1].Value?.ToString();
            if (string.IsNullOrWhiteSpace(sheetName))
                return null;

            return savedSheetLayouts.FirstOrDefault(x => x.SheetName == sheetName);
        }

        /// <summary>
        /// Rebuilds the associated-views list for the selected layout; ids that no longer resolve
        /// to a View are skipped, and each item shows the layout's scale override or the view's
        /// list scale.
        /// </summary>
        private void RefreshAssociatedViewsList()
        {
            lstSheetViews.Items.Clear();
            SheetLayoutData layout = GetSelectedSheetLayout();
            if (layout == null)
                return;

            foreach (string uid in layout.ViewUniqueIds)
            {
                View v = _doc.GetElement(uid) as View;
                if (v == null)
                    continue;

                int scale = layout.ViewScales.ContainsKey(uid) ? layout.ViewScales[uid] : GetViewScaleForList(v);

                lstSheetViews.Items.Add(new ViewListItem
                {
                    Name = v.Name,
                    UniqueId = v.UniqueId,
                    ViewType = v.ViewType,
                    Scale = scale,
                    Note = ""
                });
            }
        }

/// <summary>
/// Rebuilds every sheet grid row from savedSheetLayouts and restores the previous selection by
/// name.
/// </summary>
private void RefreshSheetGridFromSavedData()
{
    // The selected name is captured first because Rows.Clear drops the selection.
    string selectedName = GetSelectedSheetLayout()?.SheetName;

    // Checkbox states are copied into the layouts before the rows are cleared, otherwise unsaved
    // ticks would be lost when SelectedForOutput is used to rebuild the rows.
    SyncSheetSelectionFromGrid();
    gridSheets.Rows.Clear();

    foreach (SheetLayoutData layout in savedSheetLayouts)
    {
        // Same test as IsManualEmptyLayout: a sheet with no code and a default name shows blank
        // name, code, number and title cells.
        bool emptyManual = string.IsNullOrWhiteSpace(layout.SheetCode) && (layout.SheetName ?? "").StartsWith("Nuova tavola");
        string nameText = emptyManual ? "" : layout.SheetName;
        string codeText = emptyManual ? "" : layout.SheetCode;

        int idx = gridSheets.Rows.Add(
            layout.SelectedForOutput,
            nameText,
            codeText,
            layout.Format,
            string.Join(", ",
                layout.ViewUniqueIds
                    .Select(uid => _doc.GetElement(uid) as View)
                    .Where(v => v != null)
                    .Select(v =>
                    {
                        int scaleValue = layout.ViewScales.ContainsKey(v.UniqueId)
                            ? layout.ViewScales[v.UniqueId]
                            : GetViewScaleForList(v);

                        // A scale of 0 or less prints the view without a 1:N suffix.
                        if (scaleValue <= 0)
                            return v.Name + " [" + v.ViewType + "]";

                        return v.Name + " [" + v.ViewType + "] 1:" + scaleValue;
                    })),
            "",
            emptyManual && IsAutoEmptySheetText(layout.SheetNumber) ? "" : layout.SheetNumber,
            emptyManual && IsAutoEmptySheetText(layout.SheetTitle) ? "" : layout.SheetTitle,
            GetExistingSheet(layout) != null ? "X" : ""
        );

        // The Tag links each row to its layout object, which lookups by Tag prefer over the name
        // in column 1.
        gridSheets.Rows[idx].Tag = layout;
        ApplySavedStatusToRow(gridSheets.Rows[idx], layout);

        if (emptyManual)
            MarkManualEmptySheetRow(gridSheets.Rows[idx]);
    }

    if (!string.IsNullOrWhiteSpace(selectedName))
        SelectSheetRow(selectedName);

    RefreshAssociatedViewsList();
}

/// <summary>
/// Copies each row's column 0 checkbox into the matching layout's SelectedForOutput, where a null
/// cell value counts as unchecked.
/// </summary>
private void SyncSheetSelectionFromGrid()
{
    if (gridSheets == null || gridSheets.Rows.Count == 0)
        return;

    foreach (DataGridViewRow row in gridSheets.Rows)
    {
        SheetLayoutData layout = row.Tag as SheetLayoutData;
        if (layout == null)
        {
            string sheetName = row.Cells[1].Value?.ToString();
            layout = savedSheetLayouts.FirstOrDefault(x => x.SheetName == sheetName);
        }

        if (layout != null)
            layout.SelectedForOutput = row.Cells[0].Value != null && Convert.ToBoolean(row.Cells[0].Value);
    }
}

/// <summary>
/// Shows the stored status in column 5 and colors the row white when the status is empty, green
/// only for the exact "Margini rispettati" string, and coral for any other text.
/// </summary>
private void ApplySavedStatusToRow(DataGridViewRow row, SheetLayoutData layout)
{
    if (string.IsNullOrWhiteSpace(layout.LayoutStatus))
    {
        row.Cells[5].Value = "";
        ApplySheetRowBackColor(row, Color.White);
        MarkEditableSheetCells(row, layout);
    }
    else
    {
        row.Cells[5].Value = layout.LayoutStatus;
        ApplySheetRowBackColor(row, layout.LayoutStatus == "Margini rispettati" ? Color.LightGreen : Color.LightCoral);
        MarkEditableSheetCells(row, layout);
    }
}

/// <summary>
/// Setting every cell's style as well as the row default keeps cells with their own style from
/// showing an older color.
/// </summary>
private void ApplySheetRowBackColor(DataGridViewRow row, Color color)
{
    if (row == null) return;

    row.DefaultCellStyle.BackColor = color;
    row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 120, 215);
    row.DefaultCellStyle.SelectionForeColor = Color.White;

    foreach (DataGridViewCell cell in row.Cells)
    {
        cell.Style.BackColor = color;
        cell.Style.ForeColor = Color.Black;
    }
}


/// <summary>
/// Requires at least 8 cells; column 0 becomes read-only and grey when the layout already has a
/// sheet in Revit, and column 8, if present, shows an X for such sheets.
/// </summary>
private void MarkEditableSheetCells(DataGridViewRow row, SheetLayoutData layout)
{
    if (row == null || row.Cells.Count < 8)
        return;

    // Nome tavola e numero devono sempre rimanere modificabili,
    // cos anche per le tavole generate dalla lista viste/raggruppamenti le celle NON rimangono grigie.
    for (int i = 6; i <= 7; i++)
    {
        row.Cells[i].Style.BackColor = Color.FromArgb(255, 255, 245);
        row.Cells[i].Style.ForeColor = Color.Black;
        row.Cells[i].Style.SelectionBackColor = Color.FromArgb(210, 210, 210);
        row.Cells[i].Style.SelectionForeColor = Color.Black;
    }

    bool existingSheet = layout != null && GetExistingSheet(layout) != null;
    row.Cells[0].ReadOnly = existingSheet;
    row.Cells[0].Style.BackColor = existingSheet ? Color.FromArgb(150, 150, 150) : Color.White;
    row.Cells[0].Style.ForeColor = Color.Black;
    if (row.Cells.Count > 8)
    {
        row.Cells[8].Value = existingSheet ? "X" : "";
        row.Cells[8].Style.BackColor = existingSheet ? Color.FromArgb(80, 80, 80) : Color.FromArgb(35, 35, 35);
        row.Cells[8].Style.ForeColor = Color.White;
    }
}

private bool IsAutoEmptySheetText(string text)
{
    return string.IsNullOrWhiteSpace(text) || text.StartsWith("Nuova tavola");
}

private bool IsManualEmptyLayout(SheetLayoutData layout)
{
    return layout != null &&
           string.IsNullOrWhiteSpace(layout.SheetCode) &&
           (layout.SheetName ?? "").StartsWith("Nuova tavola");
}

/// <summary>
/// Whitens the name, code, number and title cells of a placeholder row, skipping any column index
/// the row does not have.
/// </summary>
private void MarkManualEmptySheetRow(DataGridViewRow row)
{
    if (row == null)
        return;

    foreach (int col in new[] { 1, 2, 6, 7 })
    {
        if (col >= row.Cells.Count)
            continue;

        row.Cells[col].Style.BackColor = Color.White;
        row.Cells[col].Style.ForeColor = Color.Black;
        row.Cells[col].Style.SelectionBackColor = Color.FromArgb(210, 210, 210);
        row.Cells[col].Style.SelectionForeColor = Color.Black;
    }
}

/// <summary>
/// Selects the first row whose Tag layout or column 1 text matches the name and makes it current;
/// with no match the grid is left with no selection.
/// </summary>
private void SelectSheetRow(string sheetName)
{
    gridSheets.ClearSelection();
    foreach (DataGridViewRow row in gridSheets.Rows)
    {
        SheetLayoutData layout = row.Tag as SheetLayoutData;
        if (layout == null || layout.SheetName != sheetName)
        {
            string rowSheetName = row.Cells[1].Value?.ToString();
            if (rowSheetName != sheetName)
                continue;
        }

        row.Selected = true;
        gridSheets.CurrentCell = row.Cells[1];
        break;
    }
}

/// <summary>
/// Uses the same Tag-then-column-1 match as SelectSheetRow and returns null when no row matches.
/// </summary>
private DataGridViewRow FindSheetRow(string sheetName)
{
    foreach (DataGridViewRow row in gridSheets.Rows)
    {
        SheetLayoutData layout = row.Tag as SheetLayoutData;
        if (layout == null || layout.SheetName != sheetName)
        {
            if (row.Cells[1].Value?.ToString() != sheetName)
                continue;
        }

        return row;
    }

    return null;
}



/// <summary>
/// The status is stored on the layout even when no grid row exists, so ApplySavedStatusToRow can
/// show it after a later refresh.
/// </summary>
private void SetLayoutStatusRow(SheetLayoutData layout, string message)
{
    layout.LayoutStatus = message;

    DataGridViewRow row = FindSheetRow(layout.SheetName);
    if (row == null)
        return;

    row.Cells[5].Value = message;
    // Only the exact "Margini rispettati" text gives green; any other message, including
    // transaction messages, gives coral.
    ApplySheetRowBackColor(row, message == "Margini rispettati" ? Color.LightGreen : Color.LightCoral);
    MarkEditableSheetCells(row, layout);
}

/// <summary>
/// Existing sheets are added to the list first, so the per-layout sync below also covers them, and
/// the result is saved once at the end.
/// </summary>
private void SyncLayoutsFromRevit()
{
    EnsureExistingSheetsAreInLayoutList();
    foreach (SheetLayoutData layout in savedSheetLayouts)
        SyncLayoutFromRevit(layout);

    SaveSheetLayoutsToModel();
}

    }
}
