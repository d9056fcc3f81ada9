/*
 * Adds header decorations to WinForms DataGridView columns: a funnel for filtered columns and sort
 * triangles, both scaled to the grid's DPI. Per-grid state lives in a ConditionalWeakTable, so it
 * lasts only as long as the grid. The first Configure call hooks the events; later calls only swap
 * callbacks and refit. Fit widens columns so header text and decorations fit side by side.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace VALVINO;

internal static class GridColumnPresentation
{
    private sealed class State
    {
        internal Func<string, bool>? Filtered;
        internal Func<int, SortOrder>? SortDirection;
    }

    /// <summary>
    /// Weak keys let a disposed grid and its State be collected without any explicit unregistering.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGridView, State> States = new();

    internal static void Configure(
        DataGridView grid,
        Func<string, bool>? filtered = null,
        Func<int, SortOrder>? sortDirection = null)
    {
        // For a grid that is already configured, only non-null callbacks replace the old ones, so
        // events are never subscribed twice.
        if (States.TryGetValue(grid, out var existing))
        {
            if (filtered != null) existing.Filtered = filtered;
            if (sortDirection != null) existing.SortDirection = sortDirection;
            Fit(grid, existing);
            return;
        }
        var state = new State { Filtered = filtered, SortDirection = sortDirection };
        States.Add(grid, state);
        grid.ColumnAdded += (_, _) => Fit(grid, state);
        grid.FontChanged += (_, _) => Fit(grid, state);
        grid.CellPainting += (_, args) =>
        {
            // Only column header cells are custom painted; data rows and the row-header corner,
            // whose column index is -1, are left alone.
            if (args.RowIndex != -1 || args.ColumnIndex < 0) return;
            var isFiltered = state.Filtered?.Invoke(grid.Columns[args.ColumnIndex].Name) == true;
            if (!isFiltered && state.SortDirection == null) return;
            // Default painting runs first, and the decorations are drawn on top of it.
            args.Paint(args.ClipBounds, args.PaintParts);
            // For example, at 144 DPI the scale is 1.5, and the funnel starts 25.5 pixels from the
            // cell's right edge.
            var scale = grid.DeviceDpi / 96f;
            if (isFiltered)
            {
                var x = args.CellBounds.Right - 17 * scale;
                var y = args.CellBounds.Top + (args.CellBounds.Height - 13 * scale) / 2;
                var funnel = new[]
                {
                    new PointF(x, y), new PointF(x + 12 * scale, y), new PointF(x + 7 * scale, y + 6 * scale),
                    new PointF(x + 7 * scale, y + 12 * scale), new PointF(x + 5 * scale, y + 10 * scale),
                    new PointF(x + 5 * scale, y + 6 * scale)
                };
                using var brush = new SolidBrush(args.CellStyle!.ForeColor);
                args.Graphics!.FillPolygon(brush, funnel);
            }
            if (state.SortDirection != null)
            {
                var direction = state.SortDirection(args.ColumnIndex);
                // The sort glyph sits 12 units from the right edge, or 32 units when a filter
                // callback exists, which leaves room for the funnel.
                var x = args.CellBounds.Right - (state.Filtered == null ? 12 : 32) * scale;
                var y = args.CellBounds.Top + args.CellBounds.Height / 2f;
                using var brush = new SolidBrush(direction == SortOrder.None
                    ? Color.FromArgb(150, args.CellStyle!.ForeColor)
                    : args.CellStyle!.ForeColor);
                // Ascending draws only the up triangle and Descending only the down one. None
                // draws both, faded and pushed 3 units apart.
                if (direction != SortOrder.Descending)
                    DrawSortTriangle(args.Graphics!, brush, x, y - (direction == SortOrder.None ? 3 * scale : 0), scale, true);
                if (direction != SortOrder.Ascending)
                    DrawSortTriangle(args.Graphics!, brush, x, y + (direction == SortOrder.None ? 3 * scale : 0), scale, false);
            }
            // Marking the event handled stops the grid from painting this cell a second time over
            // the decorations.
            args.Handled = true;
        };
        Fit(grid, state);
    }

    private static void DrawSortTriangle(Graphics graphics, Brush brush, float x, float y, float scale, bool up)
    {
        // With up, the tip lies 3 units above y and the base 2 units below. Down mirrors this.
        var direction = up ? -1 : 1;
        graphics.FillPolygon(brush, new[]
        {
            new PointF(x, y + 3 * scale * direction),
            new PointF(x - 4 * scale, y - 2 * scale * direction),
            new PointF(x + 4 * scale, y - 2 * scale * direction)
        });
    }

    private static void Fit(DataGridView grid, State state)
    {
        // Nessun nome di parametro viene compresso oltre la propria larghezza
        // naturale né sostituito da sigle.
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        foreach (DataGridViewColumn column in grid.Columns)
        {
            // Line breaks are replaced by spaces, so header wrapping depends only on column width.
            column.HeaderText = (column.HeaderText ?? "").Replace('\r', ' ').Replace('\n', ' ');
            var header = column.HeaderCell.Style;
            header.WrapMode = DataGridViewTriState.True;
            var affordanceCount = (state.Filtered == null ? 0 : 1) + (state.SortDirection == null ? 0 : 1);
            // Each active decoration reserves 20 units of right padding. For example, with two
            // decorations at 96 DPI the padding is 40 pixels.
            var affordanceWidth = (int)(affordanceCount * 20 * grid.DeviceDpi / 96f);
            header.Padding = new Padding(0, 0, affordanceWidth, 0);
            var font = header.Font ?? grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
            // Required width is the text width plus that padding plus 26. A text 80 pixels wide
            // with 40 of padding needs 146.
            var required = TextRenderer.MeasureText(column.HeaderText, font).Width + affordanceWidth + 26;
            // Minimum width and width are only ever raised, never lowered, even if later calls
            // have fewer decorations.
            column.MinimumWidth = Math.Max(column.MinimumWidth, required);
            if (column.Width < required) column.Width = required;
        }
    }
}
