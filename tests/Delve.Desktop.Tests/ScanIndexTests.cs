/*
 * Builds ScanIndex from a scanned tree and from a hand-made entry tree, and checks the file list,
 * the item count and the per-extension totals.
 */
using Delve.Core;

namespace Delve.Desktop.Tests;

public sealed class ScanIndexTests
{
    [Fact]
    public void IndexListsFilesLargestFirstWithTypeTotals()
    {
        using var tree = new ScannedTree();

        var index = ScanIndex.Build(tree.Root);

        // 47 files: the six named ones, keep.dat and forty bit files.
        Assert.Equal(47, index.Files.Length);
        // Largest first: 50,000, then 20,000, then 8,000 bytes.
        Assert.Equal(["movie.mp4", "report.pdf", "main.cs"], index.Files.Take(3).Select(file => file.Name));
        // Index is each file's position in that order, from 0 to 46.
        Assert.Equal(Enumerable.Range(0, 47), index.Files.Select(file => file.Index));
        // The root, five folders and 47 files.
        Assert.Equal(53, index.TotalItemCount);
        Assert.Equal(".mp4", index.FileTypes[0].Extension);
        // main.cs at 8,000 plus util.cs at 4,000 gives 12,000.
        Assert.Equal((2L, 12_000L), index.FileTypes.Single(type => type.Extension == ".cs") is var cs ? (cs.Count, cs.Bytes) : default);
        // Forty one-byte .tmp files give 40 bytes.
        Assert.Equal((40L, 40L), index.FileTypes.Single(type => type.Extension == ".tmp") is var tmp ? (tmp.Count, tmp.Bytes) : default);
    }

    [Fact]
    public void TypeSizeOnDiskIsKnownOnlyWhenEveryFileHasOne()
    {
        var root = new Entry("root", "root");
        root.Children.AddRange([
            new("a.bin", null, false, root) { Bytes = 5, AllocatedBytes = 10 },
            new("b.bin", null, false, root) { Bytes = 5, AllocatedBytes = 20 },
            new("c.log", null, false, root) { Bytes = 50, AllocatedBytes = 60 },
            new("d.log", null, false, root) { Bytes = 50 },
        ]);

        var types = ScanIndex.Build(root).FileTypes;

        // .log sorts first with 100 bytes, and its allocated total is null because d.log has none.
        // .bin sums 10 + 20 = 30.
        Assert.Equal([(".log", 100L, (long?)null), (".bin", 10L, 30L)], types.Select(type => (type.Extension, type.Bytes, type.AllocatedBytes)));
    }
}
