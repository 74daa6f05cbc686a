namespace Delve.Core;

/// <summary>Treemap algorithms (Bruls et al., squarified). Pure and stateless.</summary>
public static class Layout {
    /// <summary>
    /// Squarifies <paramref name="entries"/>, largest first, into <paramref name="bounds"/>.
    /// Every positive entry yields exactly one rectangle; zero/unknown entries are excluded.
    /// </summary>
    public static IReadOnlyList<(Entry Entry, Box Box)> Squarify(IEnumerable<Entry> entries, Box bounds, bool allocated = true) {
        // Total order (ties broken by name) so equal-sized/placeholder entries lay out stably.
        var items = entries.Where(x => Weight(x, allocated) > 0).OrderByDescending(x => Weight(x, allocated))
            .ThenBy(x => x.Name, StringComparer.Ordinal).ToArray();
        // Rectangles come out in the same order as the sorted items, largest first, one per
        // positive entry.
        var result = new List<(Entry, Box)>();
        double total = items.Sum(x => (double)Weight(x, allocated));
        // An empty list, a zero total or degenerate bounds return no rectangles, which also avoids
        // dividing by zero below.
        if (total <= 0 || bounds.Width <= 0 || bounds.Height <= 0) { return result; }
        // Areas are scaled so they sum to bounds.Area; a 3:1 split of a 100x40 box gives 3000 and
        // 1000.
        var areas = items.Select(x => Weight(x, allocated) / total * bounds.Area).ToArray();

        int i = 0;
        while (i < items.Length) {
            double side = Math.Min(bounds.Width, bounds.Height);
            int j = i + 1;
            double sum = areas[i];
            // A row keeps growing while adding the next item does not worsen its worst aspect
            // ratio; items are sorted descending, so areas[i] is the row maximum and areas[j] the
            // minimum.
            while (j < items.Length && Worst(sum + areas[j], areas[j], areas[i], side) <= Worst(sum, areas[j - 1], areas[i], side)) {
                sum += areas[j++];
            }
            // Lay this row along the short side of the remaining space.
            bool horizontal = bounds.Width >= bounds.Height;
            // With the row area spread along the short side, thickness times side equals sum; a
            // 3000 area on a 40 side gives a thickness of 75.
            double thickness = sum / side;
            double offset = 0;
            for (int k = i; k < j; k++) {
                double length = areas[k] / thickness;
                result.Add((items[k], horizontal
                    ? new Box(bounds.X, bounds.Y + offset, thickness, length)
                    : new Box(bounds.X + offset, bounds.Y, length, thickness)));
                offset += length;
            }
            // Max(0, ...) keeps rounding error from leaving a negative width or height for the
            // remaining rows.
            bounds = horizontal
                ? new Box(bounds.X + thickness, bounds.Y, Math.Max(0, bounds.Width - thickness), bounds.Height)
                : new Box(bounds.X, bounds.Y + thickness, bounds.Width, Math.Max(0, bounds.Height - thickness));
            i = j;
        }
        return result;
    }

    /// <summary>
    /// Recursively squarifies a model tree into bounded tiles. Small siblings are grouped
    /// into a placeholder before running the same algorithm, so no file can disappear below
    /// the aggregation size. Directory headers require enough room; deeper levels are bounded
    /// so a very deep tree cannot create an unbounded number of sub-pixel rectangles.
    /// </summary>
    public static List<Tile> Treemap(Entry root,
        Box bounds,
        bool directoryHeaders = true,
        double minTileArea = 24,
        int maxDepth = 15,
        bool allocated = true) {
        // NaN or infinite thresholds would make every grouping test false or true, so they are
        // rejected.
        if (!double.IsFinite(minTileArea) || minTileArea < 0) { throw new ArgumentOutOfRangeException(nameof(minTileArea)); }
        if (maxDepth < 0) { throw new ArgumentOutOfRangeException(nameof(maxDepth)); }

        var tiles = new List<Tile>();
        // A summarized root is drawn as one tile and never subdivided.
        if (root.IsSummarized) {
            if (Weight(root, allocated) > 0 && bounds.Width > 0 && bounds.Height > 0) {
                tiles.Add(new Tile(root, bounds, 0, false));
            }
            return tiles;
        }
        Squarify(root, bounds, 0);
        return tiles;

        void Squarify(Entry parent, Box box, int depth) {
            if (depth > maxDepth || box.Area <= 0) { return; }
            var children = parent.Children.Where(entry => Weight(entry, allocated) > 0).ToList();
            double total = children.Sum(entry => (double)Weight(entry, allocated));
            // Items under minTileArea at this box size are grouped; with minTileArea 24 and a
            // 1000x500 box, anything below 0.0048% of the total is grouped.
            var tiny = children.Where(entry => Weight(entry, allocated) / total * box.Area < minTileArea).ToArray();
            Entry? placeholder = null;
            if (tiny.Length > 0) {
                var grouped = new HashSet<Entry>(tiny);
                // Entries are removed by reference, since the set holds the same instances as the
                // tiny array.
                children.RemoveAll(grouped.Contains);
                placeholder = new Entry($"{tiny.Length} smaller items", parent.Path, false)
                    { Bytes = tiny.Sum(entry => Weight(entry, allocated)), AllocatedBytes = tiny.Sum(entry => Weight(entry, allocated)) };
                children.Add(placeholder);
            }

            foreach (var (entry, childBox) in Layout.Squarify(children, box, allocated)) {
                // The placeholder tile is keyed to the parent and carries the grouped entries, so
                // they stay reachable.
                if (ReferenceEquals(entry, placeholder)) {
                    tiles.Add(new Tile(parent, childBox, depth, false, aggregatedEntries: tiny));
                    continue;
                }
                // A header needs room (110x70) and a sibling, so a lone child fills its box
                // without a title strip.
                bool hasHeader = directoryHeaders && children.Count > 1
                    && entry.IsDirectory && !entry.IsSummarized
                    && childBox.Width >= 110 && childBox.Height >= 70;
                tiles.Add(new Tile(entry, childBox, depth, hasHeader));
                // Boxes of 3 units or less are not recursed into, which bounds the work on very
                // small tiles.
                if (entry.IsDirectory && childBox.Width > 3 && childBox.Height > 3) {
                    Squarify(entry, new Box(childBox.X, childBox.Y + (hasHeader ? 20 : 0),
                        childBox.Width, childBox.Height - (hasHeader ? 20 : 0)), depth + 1);
                }
            }
        }
    }

    /// <summary>The size a layout weighs: size on disk where known (allocated), else logical bytes.</summary>
    public static long Weight(Entry entry, bool allocated) => allocated ? entry.MetricBytes : entry.Bytes;

    /// <summary>
    /// Worst aspect ratio of a row with total area s, laid along side; lower means squarer
    /// rectangles.
    /// </summary>
    private static double Worst(double s, double min, double max, double side) =>
        Math.Max(side * side * max / (s * s), s * s / (side * side * min));
}
