/*
 * Scans a small temporary tree of five files, built fresh for each test. It checks rolled-up
 * sizes, ordering, summarised generated folders, exclusions, cancellation, refused roots and
 * hard-link accounting. Sizes keep the totals easy to trace: 10 + 20 + 30 + 5 + 7 = 72 bytes in
 * all, 12 of them under node_modules. A custom metadata reader controls file identity, and an
 * inline progress reporter lets a test cancel from inside the scan.
 */
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class ScannerTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("delve-scan-").FullName;

    public ScannerTests()
    {
        Write("a.txt", 10);
        Write("sub/b.bin", 20);
        Write("sub/deep/c.log", 30);
        // node_modules holds x.js, pkg and y.js, the 3 items counted later as its hidden
        // descendants.
        Write("node_modules/x.js", 5);
        Write("node_modules/pkg/y.js", 7);
    }

    public void Dispose() => Directory.Delete(root, true);

    private void Write(string relative, int bytes)
    {
        var path = Path.Combine(root, relative);
        // Parent folders are created first, so nested paths such as sub/deep can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    private static Entry Child(Entry parent, string name) => parent.Children.Single(child => child.Name == name);

    [Fact]
    public void ScanRollsUpSizesAndCountsLargestFirst()
    {
        var result = Scanner.Scan(root);
        var tree = result.Root;

        Assert.Equal(ScanBackend.DirectoryWalk, result.Backend);
        Assert.Empty(result.Warnings);
        Assert.Equal(72, tree.Bytes);
        Assert.Equal(5, tree.FileCount);
        // Largest first: sub 20 + 30 = 50, node_modules 5 + 7 = 12, a.txt 10.
        Assert.Equal(["sub", "node_modules", "a.txt"], tree.Children.Select(child => child.Name));
        var sub = Child(tree, "sub");
        Assert.Equal((50, 2), (sub.Bytes, sub.FileCount));
        Assert.Equal(Path.Combine(root, "sub", "deep", "c.log"), Child(Child(sub, "deep"), "c.log").Path);
        // No size on disk is known here, so every entry measures by logical bytes.
        Assert.Equal(72, tree.MetricBytes);
        Assert.All(tree.Descendants(), entry => Assert.True(entry.UseLogicalMetric));
    }

    [Fact]
    public void GeneratedFoldersAreSummarizedWithTheirHiddenItemsCounted()
    {
        var tree = Scanner.Scan(root).Root;
        var modules = Child(tree, "node_modules");

        Assert.True(modules.IsSummarized);
        Assert.Empty(modules.Children);
        Assert.Equal((12, 2, 3L), (modules.Bytes, modules.FileCount, modules.SummaryDescendantCount));
        // root, a.txt, sub, b.bin, deep, c.log, node_modules and its 3 hidden items
        Assert.Equal(10, tree.TotalItemCount);
        // With summarising disabled, node_modules is scanned as an ordinary folder.
        Assert.False(Child(Scanner.Scan(root, atomicPolicy: AtomicDirectoryPolicy.Disabled).Root, "node_modules").IsSummarized);
    }

    [Fact]
    public void ExcludedItemsAreSkippedAndCounted()
    {
        // Dropping c.log (30) and node_modules (12) leaves 72 - 42 = 30 bytes and counts 2
        // excluded paths.
        var result = Scanner.Scan(root, exclusions: new ScanExclusions("*.log, node_modules/"));

        Assert.Equal(2, result.ExcludedPaths);
        Assert.Equal(30, result.Root.Bytes);
        Assert.DoesNotContain(result.Root.Descendants(), entry => entry.Name is "c.log" or "node_modules");
        // Blank entries and a bare "*." produce no rules.
        Assert.False(new ScanExclusions(" , *. ").HasRules);
    }

    [Fact]
    public void CancellingDuringTheScanStopsIt()
    {
        using var cancellation = new CancellationTokenSource();
        // The first progress report cancels the token; because Inline reports synchronously, the
        // scan meets the cancellation before it can finish.
        var progress = new Inline<ScanProgress>(_ => cancellation.Cancel());

        Assert.ThrowsAny<OperationCanceledException>(() => Scanner.Scan(root, cancellation.Token, progress));
    }

    [Fact]
    public void MissingFolderOrFileIsRefused()
    {
        Assert.ThrowsAny<IOException>(() => Scanner.Scan(Path.Combine(root, "missing")));
        // A path to a file is refused as a missing directory.
        Assert.Throws<DirectoryNotFoundException>(() => Scanner.Scan(Path.Combine(root, "a.txt")));
    }

    [Fact]
    public void HardLinksAddTheirDataOnce()
    {
        Write("sub/link-one", 40);
        Write("sub/deep/link-two", 40);
        var reader = new LinkedReader();

        // Both link-* files share one identity, so only one of them is treated as the primary
        // link.
        var tree = Scanner.Scan(root, reader, atomicPolicy: AtomicDirectoryPolicy.Disabled).Root;

        var first = Child(Child(Child(tree, "sub"), "deep"), "link-two");
        var second = Child(Child(tree, "sub"), "link-one");
        Assert.True(first.IsHardLink && !first.IsSecondaryHardLink && second.IsSecondaryHardLink);
        Assert.Equal((40, 40, 0L, 0L), (first.UniqueBytes, second.Bytes, second.UniqueBytes, second.AllocatedBytes!.Value));
        // Logical bytes count both names, 72 + 40 + 40. Unique and allocated bytes count the
        // shared data once, 72 + 40, since the reader reports allocated equal to logical.
        Assert.Equal(72 + 80, tree.Bytes);
        Assert.Equal(72 + 40, tree.UniqueBytes);
        Assert.Equal(72 + 40, tree.AllocatedBytes);
        Assert.True(tree.UsesAllocatedMetric);
    }

    /// <summary>Reports a known size on disk, and one file identity shared by the files named link-*.</summary>
    private sealed class LinkedReader : IFileMetadataReader
    {
        public FileMetadata Read(FileSystemInfo item)
        {
            // Starts from the default reader's facts and overrides only the allocated size, link
            // count and identity.
            var facts = FileMetadataReader.Instance.Read(item);
            var linked = item.Name.StartsWith("link-", StringComparison.Ordinal);
            return facts with
            {
                AllocatedBytes = facts.LogicalBytes, LinkCount = linked ? 2 : 1,
                Identity = linked ? new FileIdentity(1, 42) : null,
            };
        }
    }
}

/// <summary>Reports on the calling thread, so a test sees every report before the scan goes on.</summary>
internal sealed class Inline<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the callback directly instead of posting it to a synchronization context, as
    /// Progress&lt;T&gt; would.
    /// </summary>
    public void Report(T value) => report(value);
}
