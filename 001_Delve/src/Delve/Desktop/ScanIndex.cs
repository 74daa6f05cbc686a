using Delve.Core;

namespace Delve.Desktop;

/// <summary>
/// What the window lists for one scan, gathered in a single walk: every file, largest first (each
/// file's <see cref="Entry.Index"/> is its position here), the item count and the totals per type.
/// </summary>
public sealed class ScanIndex
{
    public Entry[] Files { get; private init; } = [];
    public long TotalItemCount { get; private init; }
    public IReadOnlyList<FileTypeTotal> FileTypes { get; private init; } = [];

    public static ScanIndex Build(Entry root)
    {
        // Ties break by ordinal path, so equal sizes keep one order from build to build.
        var files = root.Descendants().Where(entry => !entry.IsDirectory)
            .OrderByDescending(entry => entry.MetricBytes).ThenBy(entry => entry.Path, StringComparer.Ordinal).ToArray();
        for (var index = 0; index < files.Length; index++) files[index].Index = index;
        // A type's size on disk is known only when every one of its files has one, as for folders.
        var types = files.GroupBy(file => file.Extension)
            .Select(group => new FileTypeTotal(group.Key, group.LongCount(), group.Sum(file => file.Bytes),
                group.Select(file => file.AllocatedBytes).Nullable().Sum(),
                group.GroupBy(file => file.BlockType).OrderByDescending(blockType => blockType.LongCount()).First().Key))
            .OrderByDescending(type => type.AllocatedBytes ?? type.Bytes).ThenBy(type => type.Extension, StringComparer.Ordinal)
            .ToArray();
        return new ScanIndex { Files = files, TotalItemCount = root.TotalItemCount, FileTypes = types };
    }
}

/// <summary>The files of one extension (".png", or "" for none): their count, logical bytes and size on disk.</summary>
public sealed record FileTypeTotal(string Extension, long Count, long Bytes, long? AllocatedBytes, int BlockType);
