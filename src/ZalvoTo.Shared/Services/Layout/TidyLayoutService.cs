/*
 * Rearranges a selection of node rectangles into a grid, masonry columns, or a horizontal or
 * vertical strip, and returns each node's new rectangle keyed by node id. ComputeLayout turns the
 * string options into modes and copies each input into a MutableItem. It orders the copies and
 * derives target sizes from a quantile of their widths and heights. It then resizes the copies for
 * the chosen mode and places them from an anchor corner. Rectangles are Y-up: Y is the top edge
 * and the bottom is Y minus Height, so later rows move down by subtracting from Y. Centering and
 * grid snapping act on the finished rectangles, and the result's bounds are recomputed from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalvoTo.Shared.Services.Layout
{
    public sealed class TidyLayoutService
    {
        /// <summary>
        /// With a null or empty selection, the result keeps BoundsAfter equal to selectionBounds
        /// and After is never assigned. Otherwise each selected node gets one entry in After. A
        /// NodeId that appears twice makes the ToDictionary call below throw.
        /// </summary>
        public TidyLayoutResult ComputeLayout(
            IReadOnlyList<TidyNodeLayoutItem> selected,
            TidyLayoutOptions options,
            TidyBounds selectionBounds,
            TidyBounds? viewportBounds = null)
        {
            var result = new TidyLayoutResult
            {
                BoundsAfter = selectionBounds
            };

            if (selected is null || selected.Count == 0)
                return result;

            // Null options fall back to a fresh default options object, so the property reads
            // below never hit null.
            options ??= new TidyLayoutOptions();
            var mode = ParseMode(options.Mode);
            var orderMode = ParseOrderMode(options.Order);
            var anchorMode = ParseAnchorMode(options.Anchor);
            var sizeMode = ParseSizeMode(options.SizeMode);

            // Negative gaps become 0, the column limit is at least 1, and the quantile is kept
            // within 0.05 to 0.95, which keeps the interpolation index inside the list.
            var gapX = Math.Max(0, options.GapX);
            var gapY = Math.Max(0, options.GapY);
            var maxColumns = Math.Max(1, options.MaxColumns);
            var quantile = Math.Clamp(options.Quantile, 0.05, 0.95);

            var items = OrderItems(
                selected
                    .Select(s => new MutableItem(s))
                    .ToList(),
                orderMode);

            var widths = items.Select(i => i.Width).ToList();
            var heights = items.Select(i => i.Height).ToList();

            // CellWidth and CellHeight override the measured sizes. Without them the cell is the
            // interpolated quantile, so widths 100, 200, 300 and 400 at q 0.5 give pos 1.5 and a
            // cell of 250.
            var targetW = Math.Max(1, options.CellWidth ?? Quantile(widths, quantile));
            var targetH = Math.Max(1, options.CellHeight ?? Quantile(heights, quantile));
            // Uniform sizes default to the cell sizes, so resizing and cell spacing agree unless
            // TargetWidth or TargetHeight is set separately.
            var uniformW = Math.Max(1, options.TargetWidth ?? targetW);
            var uniformH = Math.Max(1, options.TargetHeight ?? targetH);

            // A viewport that is fully given in the options wins over the viewportBounds argument.
            var viewport = TryGetViewport(options, viewportBounds);
            var (startX, startY) = ResolveAnchorTopLeft(anchorMode, selectionBounds, viewport);

            // ParseMode yields only four modes, so the default branch is the vertical strip.
            switch (mode)
            {
                case TidyMode.Grid:
                {
                    // The uniform sizes go in as resize targets and the cell sizes go in as the
                    // fit box. With Preserve, grid items keep their own sizes and are only centred
                    // in their cells.
                    ApplySizeModeForGrid(items, sizeMode, uniformW, uniformH, targetW, targetH);
                    var columns = ResolveColumns(options.Columns, maxColumns, selectionBounds.Width, targetW, gapX);
                    PlaceGrid(items, startX, startY, columns, targetW, targetH, gapX, gapY);
                    break;
                }

                case TidyMode.Masonry:
                {
                    // Masonry needs every item in a column to share a width, so Preserve is
                    // treated as UniformWidth. ApplySizeModeForMasonry also sends UniformHeight to
                    // uniform width.
                    var effectiveSize = sizeMode == TidySizeMode.Preserve ? TidySizeMode.UniformWidth : sizeMode;
                    ApplySizeModeForMasonry(items, effectiveSize, uniformW);
                    // Columns are as wide as the uniform width, not the quantile cell width, so a
                    // TargetWidth override also widens the columns.
                    var columnWidth = Math.Max(1, uniformW);
                    var columns = ResolveColumns(options.Columns, maxColumns, selectionBounds.Width, columnWidth, gapX);
                    PlaceMasonry(items, startX, startY, columns, columnWidth, gapX, gapY);
                    break;
                }

                case TidyMode.StripHorizontal:
                {
                    // A strip needs a common height, so Preserve becomes UniformHeight here. The
                    // vertical strip below uses a common width for the same reason.
                    var effectiveSize = sizeMode == TidySizeMode.Preserve ? TidySizeMode.UniformHeight : sizeMode;
                    ApplySizeModeForStripHorizontal(items, effectiveSize, uniformH);
                    PlaceStripHorizontal(items, startX, startY, gapX, uniformH);
                    break;
                }

                default:
                {
                    var effectiveSize = sizeMode == TidySizeMode.Preserve ? TidySizeMode.UniformWidth : sizeMode;
                    ApplySizeModeForStripVertical(items, effectiveSize, uniformW);
                    PlaceStripVertical(items, startX, startY, gapY, uniformW);
                    break;
                }
            }

            // Sizes are floored to 1 again, so every output rectangle has a positive area.
            var after = items.ToDictionary(
                i => i.NodeId,
                i => new TidyRect(i.X, i.Y, Math.Max(1, i.Width), Math.Max(1, i.Height)));

            // Centring places the layout from the selection's top-left first. It then moves the
            // whole block so its centre matches the old selection centre.
            if (anchorMode == TidyAnchorMode.SelectionBoundsCenter)
            {
                after = ShiftToCenter(selectionBounds, after).After;
            }

            // Snapping moves only X and Y. Widths and heights stay as they are, so right and
            // bottom edges can fall between grid lines.
            if (options.SnapToGrid)
            {
                var grid = Math.Max(1, options.GridSize);
                var snapped = new Dictionary<Guid, TidyRect>(after.Count);
                foreach (var (id, rect) in after)
                {
                    snapped[id] = new TidyRect(
                        Snap(rect.X, grid),
                        Snap(rect.Y, grid),
                        rect.Width,
                        rect.Height);
                }

                after = snapped;
            }

            result.After = after;
            // Bounds are measured from the final, possibly shifted and snapped rectangles.
            result.BoundsAfter = ComputeBounds(after);
            return result;
        }

        /// <summary>
        /// Every rectangle moves by one delta, the difference between the two centres. Old bounds
        /// from 0 to 100 (centre 50) and a new layout from 0 to 60 (centre 30) give a delta of +20.
        /// The block keeps its shape and the bounds are recomputed.
        /// </summary>
        private static TidyLayoutResult ShiftToCenter(TidyBounds oldBounds, Dictionary<Guid, TidyRect> current)
        {
            if (current.Count == 0)
                return new TidyLayoutResult { After = current, BoundsAfter = oldBounds };

            var newBounds = ComputeBounds(current);
            var oldCenterX = oldBounds.MinX + oldBounds.Width / 2.0;
            var oldCenterY = oldBounds.MinY + oldBounds.Height / 2.0;
            var newCenterX = newBounds.MinX + newBounds.Width / 2.0;
            var newCenterY = newBounds.MinY + newBounds.Height / 2.0;
            var deltaX = oldCenterX - newCenterX;
            var deltaY = oldCenterY - newCenterY;

            var shifted = new Dictionary<Guid, TidyRect>(current.Count);
            foreach (var (id, rect) in current)
            {
                shifted[id] = new TidyRect(rect.X + deltaX, rect.Y + deltaY, rect.Width, rect.Height);
            }

            return new TidyLayoutResult
            {
                After = shifted,
                BoundsAfter = ComputeBounds(shifted)
            };
        }

        /// <summary>
        /// Items fill cells row-major: with 3 columns, index 5 lands in row 1, column 2. Each item
        /// is centred in its cell. An item larger than its cell spills out evenly on both sides,
        /// because the centring offset turns negative.
        /// </summary>
        private static void PlaceGrid(
            List<MutableItem> items,
            double startX,
            double startY,
            int columns,
            double cellW,
            double cellH,
            double gapX,
            double gapY)
        {
            for (var idx = 0; idx < items.Count; idx++)
            {
                var row = idx / columns;
                var col = idx % columns;

                var cellLeft = startX + col * (cellW + gapX);
                // Rows step downward, so each row lowers the top edge by one cell height plus the
                // vertical gap.
                var cellTop = startY - row * (cellH + gapY);

                var item = items[idx];
                item.X = cellLeft + (cellW - item.Width) / 2.0;
                item.Y = cellTop - (cellH - item.Height) / 2.0;
            }
        }

        /// <summary>
        /// Each item goes into the column with the least stacked height so far, which keeps the
        /// columns' bottom edges roughly level.
        /// </summary>
        private static void PlaceMasonry(
            List<MutableItem> items,
            double startX,
            double startY,
            int columns,
            double columnWidth,
            double gapX,
            double gapY)
        {
            var columnHeights = Enumerable.Repeat(0.0, columns).ToArray();

            foreach (var item in items)
            {
                var target = MinIndex(columnHeights);
                var colLeft = startX + target * (columnWidth + gapX);

                item.X = colLeft + (columnWidth - item.Width) / 2.0;
                // The column's stacked height is how far below startY the next item's top edge
                // goes.
                item.Y = startY - columnHeights[target];
                // The gap is added after each item, so a column's total also includes one trailing
                // gap.
                columnHeights[target] += item.Height + gapY;
            }
        }

        /// <summary>
        /// Items run left to right with gapX between them, each centred vertically in a band of
        /// targetH below startY.
        /// </summary>
        private static void PlaceStripHorizontal(
            List<MutableItem> items,
            double startX,
            double startY,
            double gapX,
            double targetH)
        {
            var cursor = startX;
            foreach (var item in items)
            {
                item.X = cursor;
                item.Y = startY - (targetH - item.Height) / 2.0;
                cursor += item.Width + gapX;
            }
        }

        /// <summary>
        /// Items stack top to bottom with gapY between them, each centred horizontally in a column
        /// of targetW.
        /// </summary>
        private static void PlaceStripVertical(
            List<MutableItem> items,
            double startX,
            double startY,
            double gapY,
            double targetW)
        {
            var cursor = startY;
            foreach (var item in items)
            {
                item.X = startX + (targetW - item.Width) / 2.0;
                item.Y = cursor;
                cursor -= item.Height + gapY;
            }
        }

        /// <summary>
        /// FitCellDownOnly scales each item by one factor so it fits the cell, and never enlarges
        /// it: a 200 by 50 item in a 100 by 100 cell scales by 0.5 to 100 by 25. Preserve and
        /// unlisted modes leave sizes untouched.
        /// </summary>
        private static void ApplySizeModeForGrid(
            List<MutableItem> items,
            TidySizeMode sizeMode,
            double targetW,
            double targetH,
            double cellW,
            double cellH)
        {
            switch (sizeMode)
            {
                case TidySizeMode.FitCellDownOnly:
                    foreach (var item in items)
                    {
                        var scale = Math.Min(1.0, Math.Min(cellW / item.Width, cellH / item.Height));
                        item.Width *= scale;
                        item.Height *= scale;
                    }
                    break;
                case TidySizeMode.UniformWidth:
                    ApplyUniformWidth(items, targetW);
                    break;
                case TidySizeMode.UniformHeight:
                    ApplyUniformHeight(items, targetH);
                    break;
            }
        }

        /// <summary>
        /// Only the width limit matters in masonry, because column heights grow freely. Any mode
        /// other than FitCellDownOnly ends up as uniform width.
        /// </summary>
        private static void ApplySizeModeForMasonry(List<MutableItem> items, TidySizeMode sizeMode, double targetW)
        {
            switch (sizeMode)
            {
                case TidySizeMode.UniformWidth:
                    ApplyUniformWidth(items, targetW);
                    break;
                case TidySizeMode.FitCellDownOnly:
                    foreach (var item in items)
                    {
                        var scale = Math.Min(1.0, targetW / item.Width);
                        item.Width *= scale;
                        item.Height *= scale;
                    }
                    break;
                default:
                    ApplyUniformWidth(items, targetW);
                    break;
            }
        }

        /// <summary>
        /// The strip's band height is the only limit, so fit mode shrinks items taller than targetH
        /// and leaves the rest alone.
        /// </summary>
        private static void ApplySizeModeForStripHorizontal(List<MutableItem> items, TidySizeMode sizeMode, double targetH)
        {
            switch (sizeMode)
            {
                case TidySizeMode.UniformHeight:
                    ApplyUniformHeight(items, targetH);
                    break;
                case TidySizeMode.FitCellDownOnly:
                    foreach (var item in items)
                    {
                        var scale = Math.Min(1.0, targetH / item.Height);
                        item.Width *= scale;
                        item.Height *= scale;
                    }
                    break;
                default:
                    ApplyUniformHeight(items, targetH);
                    break;
            }
        }

        /// <summary>
        /// Mirrors the horizontal strip: width is the limit, and fit mode shrinks only items wider
        /// than targetW.
        /// </summary>
        private static void ApplySizeModeForStripVertical(List<MutableItem> items, TidySizeMode sizeMode, double targetW)
        {
            switch (sizeMode)
            {
                case TidySizeMode.UniformWidth:
                    ApplyUniformWidth(items, targetW);
                    break;
                case TidySizeMode.FitCellDownOnly:
                    foreach (var item in items)
                    {
                        var scale = Math.Min(1.0, targetW / item.Width);
                        item.Width *= scale;
                        item.Height *= scale;
                    }
                    break;
                default:
                    ApplyUniformWidth(items, targetW);
                    break;
            }
        }

        /// <summary>
        /// Each item is scaled to the target width and keeps its aspect ratio: 200 by 100 with a
        /// target of 100 scales by 0.5 to 100 by 50. Height is floored at 1. Items without a
        /// positive width are skipped so the division stays defined.
        /// </summary>
        private static void ApplyUniformWidth(List<MutableItem> items, double targetW)
        {
            foreach (var item in items)
            {
                if (item.Width <= 0)
                    continue;
                var scale = targetW / item.Width;
                item.Width = targetW;
                item.Height = Math.Max(1, item.Height * scale);
            }
        }

        /// <summary>
        /// Height counterpart of ApplyUniformWidth: 50 by 200 with a target of 100 becomes 25 by
        /// 100, and width is floored at 1.
        /// </summary>
        private static void ApplyUniformHeight(List<MutableItem> items, double targetH)
        {
            foreach (var item in items)
            {
                if (item.Height <= 0)
                    continue;
                var scale = targetH / item.Height;
                item.Height = targetH;
                item.Width = Math.Max(1, item.Width * scale);
            }
        }

        /// <summary>
        /// Always returns at least 1 and at most maxColumns, so PlaceGrid's division and MinIndex's
        /// first read stay valid.
        /// </summary>
        private static int ResolveColumns(
            int? configuredColumns,
            int maxColumns,
            double availableWidth,
            double cellWidth,
            double gapX)
        {
            // A positive configured count wins over fitting, but still cannot exceed maxColumns.
            if (configuredColumns.HasValue && configuredColumns.Value > 0)
                return Math.Clamp(configuredColumns.Value, 1, maxColumns);

            if (availableWidth <= 1 || cellWidth <= 1)
                return 1;

            // n columns need only n - 1 gaps, hence the added gap. A width of 500, cells of 100
            // and gaps of 20 give floor(520 / 120) = 4, and 4 × 100 + 3 × 20 = 460 fits.
            var fitted = Math.Floor((availableWidth + gapX) / (cellWidth + gapX));
            if (double.IsNaN(fitted) || fitted < 1)
                return 1;

            return Math.Clamp((int)fitted, 1, maxColumns);
        }

        /// <summary>
        /// The start point is the top-left corner, which in Y-up coordinates means MinX and MaxY.
        /// ViewportTopLeft without a viewport falls back to the selection.
        /// </summary>
        private static (double X, double Y) ResolveAnchorTopLeft(
            TidyAnchorMode anchor,
            TidyBounds selectionBounds,
            TidyBounds? viewportBounds)
        {
            if (anchor == TidyAnchorMode.ViewportTopLeft && viewportBounds.HasValue)
                return (viewportBounds.Value.MinX, viewportBounds.Value.MaxY);

            // Selection bounds center aligns by preserving selection top-left then shifting to center at the end.
            return (selectionBounds.MinX, selectionBounds.MaxY);
        }

        /// <summary>
        /// All four viewport values must be present; a partial set is ignored in favour of the
        /// fallback.
        /// </summary>
        private static TidyBounds? TryGetViewport(TidyLayoutOptions options, TidyBounds? fallback)
        {
            if (options.ViewportMinX.HasValue &&
                options.ViewportMinY.HasValue &&
                options.ViewportMaxX.HasValue &&
                options.ViewportMaxY.HasValue)
            {
                return new TidyBounds(
                    options.ViewportMinX.Value,
                    options.ViewportMinY.Value,
                    options.ViewportMaxX.Value,
                    options.ViewportMaxY.Value);
            }

            return fallback;
        }

        /// <summary>
        /// Both paths return a new list. Enumerable.OrderBy is stable, so equal selection indices
        /// keep their input order.
        /// </summary>
        private static List<MutableItem> OrderItems(List<MutableItem> items, TidyOrderMode mode)
        {
            if (mode == TidyOrderMode.SelectionOrder)
                return items.OrderBy(i => i.SelectionIndex).ToList();

            return SortSpatialReading(items);
        }

        /// <summary>
        /// Produces reading order: items are grouped into horizontal bands from top to bottom, and
        /// each band is read left to right. One or two items keep the plain top-then-left order.
        /// </summary>
        private static List<MutableItem> SortSpatialReading(List<MutableItem> items)
        {
            var ordered = items
                .OrderByDescending(i => i.Y)
                .ThenBy(i => i.X)
                .ToList();

            if (ordered.Count <= 2)
                return ordered;

            // For an even count this picks the upper of the two middle heights, for example index
            // 2 of 4.
            var sortedHeights = ordered.Select(i => i.Height).OrderBy(h => h).ToList();
            var median = sortedHeights[sortedHeights.Count / 2];
            // Items whose tops differ by no more than the threshold share a band. A median height
            // of 100 gives 35, and the threshold never drops below 16.
            var bandThreshold = Math.Max(16, median * 0.35);

            var bands = new List<List<MutableItem>>();
            var current = new List<MutableItem>();
            double? currentAnchorY = null;

            foreach (var item in ordered)
            {
                if (current.Count == 0)
                {
                    current.Add(item);
                    currentAnchorY = item.Y;
                    continue;
                }

                // Each item is compared with the running mean Y of the band. With a threshold of
                // 35, tops at 500 and 480 join one band (mean 490), and a top at 400 starts a new
                // band.
                if (Math.Abs(item.Y - currentAnchorY!.Value) <= bandThreshold)
                {
                    current.Add(item);
                    currentAnchorY = (currentAnchorY.Value * (current.Count - 1) + item.Y) / current.Count;
                }
                else
                {
                    // A band may have picked up items out of X order because the outer sort is by
                    // Y first, so each band is re-sorted by X.
                    bands.Add(current.OrderBy(r => r.X).ToList());
                    current = new List<MutableItem> { item };
                    currentAnchorY = item.Y;
                }
            }

            if (current.Count > 0)
                bands.Add(current.OrderBy(r => r.X).ToList());

            return bands.SelectMany(r => r).ToList();
        }


        /// <summary>
        /// Linear interpolation between neighbouring sorted values. An empty list returns 1. The
        /// list is sorted in place, which is harmless here because the callers pass fresh lists.
        /// </summary>
        private static double Quantile(List<double> values, double q)
        {
            if (values is null || values.Count == 0)
                return 1;

            values.Sort();
            var pos = (values.Count - 1) * q;
            var lo = (int)Math.Floor(pos);
            var hi = Math.Min(values.Count - 1, lo + 1);
            var t = pos - lo;
            return values[lo] * (1 - t) + values[hi] * t;
        }

        /// <summary>
        /// Returns the first index holding the smallest value, so ties go to the leftmost masonry
        /// column. The array must be non-empty.
        /// </summary>
        private static int MinIndex(double[] values)
        {
            var idx = 0;
            var min = values[0];
            for (var i = 1; i < values.Length; i++)
            {
                if (values[i] < min)
                {
                    min = values[i];
                    idx = i;
                }
            }

            return idx;
        }

        /// <summary>
        /// Top is the highest Y and bottom is the lowest Y minus Height. An empty set gives a zero
        /// box.
        /// </summary>
        private static TidyBounds ComputeBounds(Dictionary<Guid, TidyRect> after)
        {
            if (after.Count == 0)
                return new TidyBounds(0, 0, 0, 0);

            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            var minY = double.PositiveInfinity;

            foreach (var rect in after.Values)
            {
                minX = Math.Min(minX, rect.X);
                maxX = Math.Max(maxX, rect.X + rect.Width);
                maxY = Math.Max(maxY, rect.Y);
                minY = Math.Min(minY, rect.Y - rect.Height);
            }

            return new TidyBounds(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Same measurement over raw input items. Sizes are used as given rather than floored to 1.
        /// </summary>
        public static TidyBounds ComputeBounds(IReadOnlyList<TidyNodeLayoutItem> items)
        {
            if (items is null || items.Count == 0)
                return new TidyBounds(0, 0, 0, 0);

            var minX = double.PositiveInfinity;
            var maxX = double.NegativeInfinity;
            var maxY = double.NegativeInfinity;
            var minY = double.PositiveInfinity;

            foreach (var item in items)
            {
                minX = Math.Min(minX, item.X);
                maxX = Math.Max(maxX, item.X + item.Width);
                maxY = Math.Max(maxY, item.Y);
                minY = Math.Min(minY, item.Y - item.Height);
            }

            return new TidyBounds(minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Rounds to the nearest multiple of the grid, with halves going away from zero: 15 on a
        /// grid of 10 becomes 20, and -15 becomes -20.
        /// </summary>
        private static double Snap(double value, double gridSize)
        {
            return Math.Round(value / gridSize, MidpointRounding.AwayFromZero) * gridSize;
        }

        /// <summary>
        /// Unrecognised or blank mode strings fall back to Masonry. After normalising, "Strip-H"
        /// and "strip_h" both match "striph".
        /// </summary>
        private static TidyMode ParseMode(string? raw)
        {
            var value = NormalizeEnumKey(raw);
            return value switch
            {
                "grid" => TidyMode.Grid,
                "masonry" => TidyMode.Masonry,
                "striphorizontal" or "striph" => TidyMode.StripHorizontal,
                "stripvertical" or "stripv" => TidyMode.StripVertical,
                _ => TidyMode.Masonry
            };
        }

        /// <summary>
        /// Only "selectionorder" selects input order; any other text, blank included, gives spatial
        /// reading order.
        /// </summary>
        private static TidyOrderMode ParseOrderMode(string? raw)
        {
            return NormalizeEnumKey(raw) == "selectionorder"
                ? TidyOrderMode.SelectionOrder
                : TidyOrderMode.SpatialReading;
        }

        private static TidyAnchorMode ParseAnchorMode(string? raw)
        {
            var value = NormalizeEnumKey(raw);
            return value switch
            {
                "selectionboundscenter" => TidyAnchorMode.SelectionBoundsCenter,
                "viewporttopleft" => TidyAnchorMode.ViewportTopLeft,
                _ => TidyAnchorMode.SelectionBoundsTopLeft
            };
        }

        private static TidySizeMode ParseSizeMode(string? raw)
        {
            var value = NormalizeEnumKey(raw);
            return value switch
            {
                "fitcelldownonly" => TidySizeMode.FitCellDownOnly,
                "uniformwidth" => TidySizeMode.UniformWidth,
                "uniformheight" => TidySizeMode.UniformHeight,
                _ => TidySizeMode.Preserve
            };
        }

        /// <summary>
        /// Lowercases the text and drops every character that is not a letter or digit, so spacing,
        /// hyphens and underscores do not affect matching. Null or blank input matches no case, so
        /// each parser uses its default.
        /// </summary>
        private static string NormalizeEnumKey(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var trimmed = raw.Trim().ToLowerInvariant();
            return new string(trimmed.Where(c => char.IsLetterOrDigit(c)).ToArray());
        }

        /// <summary>
        /// Working copy of one node that the sizing and placement steps change in place. Width and
        /// Height start at 1 or more, so the scale divisions never divide by zero.
        /// </summary>
        private sealed class MutableItem
        {
            public Guid NodeId { get; init; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public int SelectionIndex { get; init; }

            public MutableItem(TidyNodeLayoutItem source)
            {
                NodeId = source.NodeId;
                X = source.X;
                Y = source.Y;
                Width = Math.Max(1, source.Width);
                Height = Math.Max(1, source.Height);
                SelectionIndex = source.SelectionIndex;
            }
        }
    }
}
