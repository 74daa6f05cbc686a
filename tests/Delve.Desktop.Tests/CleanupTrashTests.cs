using Delve.Core;

namespace Delve.Desktop.Tests;

/// <summary>
/// The collector's review, move and undo through ITrashService, as the cleanup actions drive it.
/// The Windows Recycle Bin cannot run here, so a folder stands in for it.
/// </summary>
public sealed class CleanupTrashTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("delve-trash-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    private string Make(string name)
    {
        var path = Path.Combine(root, name);
        File.WriteAllText(path, name);
        return path;
    }

    private static async Task<CleanupResult> Recycle(ITrashService trash, params string[] paths)
    {
        var collector = new CleanupCollector();
        foreach (var path in paths) collector.Add(new CleanupItem(path, 10, false));
        return await collector.ExecuteAsync(collector.Prepare(), confirmed: true, trash);
    }

    [Fact]
    public async Task UndoRefusedByAnOccupiedPathKeepsTheReceiptForARetry()
    {
        var trash = new FolderTrash(Path.Combine(root, ".bin"));
        var file = Make("report.pdf");
        var result = await Recycle(trash, file);
        File.WriteAllText(file, "someone else");

        var refused = await result.Undo!.UndoAsync(trash);
        Assert.Empty(refused.Restored);
        Assert.Equal(file, refused.Failures.Single().Path);
        Assert.Equal("someone else", File.ReadAllText(file));
        Assert.Equal(1, result.Undo.Count);

        File.Delete(file);
        var retried = await result.Undo.UndoAsync(trash);
        Assert.Equal([file], retried.Restored);
        Assert.Equal("report.pdf", File.ReadAllText(file));
        Assert.False(result.Undo.CanUndo);
    }

    [Fact]
    public async Task AReceiptThatCannotUndoCountsAsAFailure()
    {
        var file = Make("video.mp4");
        var result = await Recycle(new FolderTrash(Path.Combine(root, ".bin")) { TokenLess = true }, file);

        Assert.Empty(result.Recycled);
        Assert.Contains("did not return an undo record", result.Failures.Single().Message);
        Assert.Null(result.Undo);
    }

    /// <summary>Moves items into a folder and back; a move never replaces what is there.</summary>
    private sealed class FolderTrash(string folder) : ITrashService
    {
        public bool TokenLess { get; init; }

        public Task<TrashReceipt> RecycleAsync(CleanupItem item, CancellationToken cancellation = default)
        {
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            File.Move(item.Path, target);
            return Task.FromResult(new TrashReceipt(item.Path, TokenLess ? "" : target));
        }

        public Task RestoreAsync(TrashReceipt receipt, CancellationToken cancellation = default)
        {
            File.Move(receipt.RestoreToken, receipt.OriginalPath, overwrite: false);
            return Task.CompletedTask;
        }
    }
}
