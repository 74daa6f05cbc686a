/*
 * Tests the cleanup flow end to end on real files in a temporary folder. Items are added to a
 * CleanupCollector, Prepare turns them into a plan, and ExecuteAsync carries the plan out through
 * an ITrashService, returning what was recycled, what failed and an undo record. FolderTrash moves
 * items into a folder under the same temporary root and back, so each test can check both the disk
 * and the results. xUnit builds a new instance for each test, so every test gets its own root, and
 * Dispose deletes that root along with the trash folder inside it.
 */
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class CleanupTests : IDisposable
{
    /// <summary>
    /// Each test gets a unique folder. The trash lives inside it, so the one recursive delete in
    /// Dispose clears both.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("delve-cleanup-").FullName;
    private readonly FolderTrash trash;

    public CleanupTests() => trash = new FolderTrash(Path.Combine(root, ".trash"));

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Creates any missing parent folders and writes the given number of zero bytes. It returns the
    /// full path, which is what Item and the assertions compare against.
    /// </summary>
    private string Make(string relative, int bytes = 10)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>
    /// IsDirectory is read from the disk when the item is built, so the path must already exist.
    /// The byte count is whatever the caller passes, not the real size; the folder below is given
    /// 20 while its file holds 10.
    /// </summary>
    private static CleanupItem Item(string path, long bytes = 10) => new(path, bytes, Directory.Exists(path));

    [Fact]
    public async Task ReviewedItemsAreRecycledAndCanBeRestored()
    {
        var file = Make("old.zip");
        var folder = Path.GetDirectoryName(Make("cache/a.bin"))!;
        var collector = new CleanupCollector(new CleanupSafetyPolicy());
        collector.Add(Item(file));
        collector.Add(Item(folder, 20));
        // A file inside a collected folder goes with the folder and is counted once.
        collector.Add(Item(Path.Combine(folder, "a.bin")));
        // Two top-level items: the file and the folder. 10 + 20 = 30, because the nested a.bin's
        // 10 bytes are not added again.
        Assert.Equal((2, 30L), (collector.TopLevelItems.Count, collector.TotalBytes));

        var plan = collector.Prepare();
        var result = await collector.ExecuteAsync(plan, confirmed: true, trash);

        Assert.Equal(2, result.Recycled.Count);
        Assert.Empty(result.Failures);
        Assert.False(File.Exists(file) || Directory.Exists(folder));
        // A run that recycles everything leaves the collector with no items.
        Assert.Empty(collector.Items);
        // Restoring the folder brings back a.bin inside it, so two restores cover all three added
        // paths.
        var undo = await result.Undo!.UndoAsync(trash);
        Assert.Equal(2, undo.Restored.Count);
        Assert.True(File.Exists(file) && File.Exists(Path.Combine(folder, "a.bin")));
    }

    [Fact]
    public async Task ProtectedLocationsAreBlocked()
    {
        var kept = Path.GetDirectoryName(Make("system/keep.dat"))!;
        var policy = new CleanupSafetyPolicy(protectedTrees: [kept]);
        var collector = new CleanupCollector(policy);
        collector.Add(Item(kept));

        var plan = collector.Prepare();
        var result = await collector.ExecuteAsync(plan, true, trash);

        Assert.Empty(plan.Items);
        // A blocked item is left out of the plan's items, and its block entry is reported
        // unchanged as an execution failure.
        Assert.Contains("protected", plan.Blocked.Single().Message);
        Assert.Equal(plan.Blocked, result.Failures);
        Assert.True(File.Exists(Path.Combine(kept, "keep.dat")));
        // BlockReason also covers paths below a protected tree and the drive root holding the
        // temporary folder. Only the kept folder was named; an ordinary file gets null.
        Assert.NotNull(policy.BlockReason(Path.Combine(kept, "keep.dat")));
        Assert.NotNull(policy.BlockReason(Path.GetPathRoot(root)!));
        Assert.Null(policy.BlockReason(Make("free.dat")));
    }

    [Fact]
    public async Task PlansMustBeConfirmedCurrentAndUnchanged()
    {
        var file = Make("a.log");
        var collector = new CleanupCollector(new CleanupSafetyPolicy());
        collector.Add(Item(file));
        var plan = collector.Prepare();

        // A plan that is not confirmed throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => collector.ExecuteAsync(plan, false, trash));
        collector.Add(Item(Make("b.log")));
        // Adding an item after Prepare makes the existing plan unusable.
        await Assert.ThrowsAsync<InvalidOperationException>(() => collector.ExecuteAsync(plan, true, trash));

        plan = collector.Prepare();
        // Appending changes the 10-byte file to 17 bytes after it was planned. That one item fails
        // as changed, and b.log is still recycled.
        File.AppendAllText(file, "changed");
        var result = await collector.ExecuteAsync(plan, true, trash);
        Assert.Equal([Path.Combine(root, "b.log")], result.Recycled.Select(item => item.Path));
        Assert.Contains("changed since", result.Failures.Single().Message);
        // A plan that has already been executed cannot be run a second time.
        await Assert.ThrowsAsync<InvalidOperationException>(() => collector.ExecuteAsync(plan, true, trash));
        // Add checks paths up front and rejects a relative one.
        Assert.Throws<ArgumentException>(() => collector.Add(new CleanupItem("relative/path", 1, false)));
    }

    [Fact]
    public async Task UndoRefusedByAnOccupiedPathKeepsTheReceiptForARetry()
    {
        var file = Make("report.pdf");
        var collector = new CleanupCollector(new CleanupSafetyPolicy());
        collector.Add(Item(file));
        var result = await collector.ExecuteAsync(collector.Prepare(), true, trash);
        // A new file now occupies the original path, so restoring must not overwrite it.
        File.WriteAllText(file, "someone else");

        var refused = await result.Undo!.UndoAsync(trash);
        Assert.Empty(refused.Restored);
        Assert.Equal(file, refused.Failures.Single().Path);
        Assert.Equal("someone else", File.ReadAllText(file));
        // The refused receipt is kept, so the same undo record can be tried again later.
        Assert.Equal(1, result.Undo.Count);

        File.Delete(file);
        var retried = await result.Undo.UndoAsync(trash);
        Assert.Equal([file], retried.Restored);
        // Once every receipt is restored, the record reports that nothing is left to undo.
        Assert.False(result.Undo.CanUndo);
    }

    [Fact]
    public async Task AReceiptThatCannotUndoCountsAsAFailure()
    {
        var collector = new CleanupCollector(new CleanupSafetyPolicy());
        collector.Add(Item(Make("video.mp4")));
        // A TokenLess trash returns receipts with an empty restore token. The collector does not
        // count such an item as recycled and produces no undo record.
        var result = await collector.ExecuteAsync(collector.Prepare(), true, new FolderTrash(Path.Combine(root, ".bin")) { TokenLess = true });

        Assert.Empty(result.Recycled);
        Assert.Contains("did not return an undo record", result.Failures.Single().Message);
        Assert.Null(result.Undo);
    }

    /// <summary>Moves items into a folder and back, as a recycle bin would; a move never replaces what is there.</summary>
    private sealed class FolderTrash(string folder) : ITrashService
    {
        /// <summary>
        /// When set, receipts carry an empty restore token instead of the trash path.
        /// </summary>
        public bool TokenLess { get; init; }

        public Task<TrashReceipt> RecycleAsync(CleanupItem item, CancellationToken cancellation = default)
        {
            Directory.CreateDirectory(folder);
            // A fresh GUID name keeps items with the same file name from colliding inside the
            // trash folder.
            var target = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            if (item.IsDirectory) Directory.Move(item.Path, target); else File.Move(item.Path, target);
            // The work is done synchronously, and a finished task is returned.
            return Task.FromResult(new TrashReceipt(item.Path, TokenLess ? "" : target));
        }

        public Task RestoreAsync(TrashReceipt receipt, CancellationToken cancellation = default)
        {
            // The receipt does not say whether it holds a folder, so the disk is checked. Neither
            // move overwrites, so an occupied original path makes the call throw, and the
            // undo-refusal test relies on this.
            if (Directory.Exists(receipt.RestoreToken)) Directory.Move(receipt.RestoreToken, receipt.OriginalPath);
            else File.Move(receipt.RestoreToken, receipt.OriginalPath);
            return Task.CompletedTask;
        }
    }
}
