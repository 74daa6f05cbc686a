/*
 * Builds small entry trees with the Folder and File helpers. It checks that Treemap fills its box
 * in proportion to size, nests folders under header strips, merges tiny files into one aggregate
 * tile, and handles summarized or empty roots and bad thresholds. It also checks how DisplayFilter
 * parses include tokens and matches entries.
 */
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class LayoutTests
{
    /// <summary>
    /// The folder is linked to its parent in both directions. Its Bytes are left at zero, so a test
    /// that needs a sized folder sets them itself.
    /// </summary>
    private static Entry Folder(string name, Entry? parent = null)
    {
        var folder = new Entry(name, null, true, parent);
        parent?.Children.Add(folder);
        return folder;
    }

    private static Entry File(Entry parent, string name, long bytes)
    {
        var file = new Entry(name, null, false, parent) { Bytes = bytes, FileCount = 1 };
        parent.Children.Add(file);
        return file;
    }

    [Fact]
    public void TreemapFillsTheBoxInProportionToSize()
    {
        var root = Folder("root");
        File(root, "a", 600);
        File(root, "b", 300);
        File(root, "c", 100);
        File(root, "empty", 0);

        // The box area is 20000, so 600/1000, 300/1000 and 100/1000 give 12000, 6000 and 2000. The
        // zero-byte file and the root itself get no tile.
        var tiles = Layout.Treemap(root, new Box(0, 0, 200, 100));

        Assert.Equal(["a", "b", "c"], tiles.Select(tile => tile.Entry.Name));
        Assert.Equal([12_000, 6_000, 2_000], tiles.Select(tile => Math.Round(tile.Bounds.Area)));
        // The small allowance absorbs floating-point rounding at the box's edges.
        Assert.All(tiles, tile => Assert.True(tile.Bounds.X >= 0 && tile.Bounds.Y >= 0
            && tile.Bounds.X + tile.Bounds.Width <= 200.0001 && tile.Bounds.Y + tile.Bounds.Height <= 100.0001));
    }

    [Fact]
    public void TreemapNestsFoldersBelowHeadersAndGroupsTinyItems()
    {
        var root = Folder("root");
        var big = Folder("big", root);
        File(big, "inner", 100_000);
        // The folder's size is set by hand because Folder leaves it at zero.
        big.Bytes = 100_000;
        var small = Folder("small", root);
        File(small, "s", 50_000);
        small.Bytes = 50_000;
        // Two hundred 1-byte files, each far too small for a tile of its own.
        for (var index = 0; index < 200; index++) File(root, "tiny" + index, 1);

        var tiles = Layout.Treemap(root, new Box(0, 0, 600, 400));

        var bigTile = tiles.Single(tile => tile.Entry == big);
        var inner = tiles.Single(tile => tile.Entry.Name == "inner");
        Assert.True(bigTile.Header);
        // The child sits one level deeper and starts 20 units below its folder's top, below the
        // header strip.
        Assert.Equal((1, bigTile.Bounds.Y + 20), (inner.Depth, inner.Bounds.Y));
        // All the tiny files end up in one aggregate tile owned by their parent, and none is drawn
        // alone.
        var aggregate = tiles.Single(tile => tile.IsAggregate);
        Assert.Same(root, aggregate.Entry);
        Assert.Equal(200, aggregate.AggregatedEntries!.Count);
        Assert.DoesNotContain(tiles, tile => tile.Entry.Name.StartsWith("tiny"));
    }

    [Fact]
    public void SummarizedRootIsOneTileAndBadThresholdsAreRefused()
    {
        var summarized = new Entry("node_modules", "summary") { Bytes = 8192, IsSummarized = true, SummaryDescendantCount = 204 };

        // A summarized entry yields a single tile for itself.
        Assert.Same(summarized, Layout.Treemap(summarized, new Box(0, 0, 600, 600)).Single().Entry);
        // A NaN minimum tile area is rejected rather than used.
        Assert.Throws<ArgumentOutOfRangeException>(() => Layout.Treemap(summarized, new Box(0, 0, 1, 1), minTileArea: double.NaN));
        // A folder with nothing in it yields no tiles.
        Assert.Empty(Layout.Treemap(Folder("empty"), new Box(0, 0, 100, 100)));
    }

    [Fact]
    public void DisplayFilterParsesTokensAndExclusionWins()
    {
        // Tokens are split on commas and spaces and lower-cased. A leading "*." and a trailing "/"
        // are stripped, and empty results are dropped, so "*.LOG, temp/ *. ," gives log and temp.
        Assert.Equal(["log", "temp"], DisplayFilter.Parse("*.LOG, temp/ *. ,"));
        var root = Folder("root");
        var report = File(root, "Report.LOG", 1);
        var photo = File(root, "photo.jpg", 1);

        // With no include tokens, every entry matches.
        Assert.True(DisplayFilter.Matches(photo, [], []));
        Assert.True(DisplayFilter.Matches(report, ["log"], []));
        Assert.False(DisplayFilter.Matches(photo, ["log"], []));
        // The exclusion matches, so it wins even though the include also matches this entry.
        Assert.False(DisplayFilter.Matches(report, ["report"], ["log"]));
        // The upper-case token JPG still matches photo.jpg.
        Assert.True(DisplayFilter.Matches(photo, ["JPG"], ["log"]));
    }
}
