namespace Delve.Core;

/// <summary>
/// One node of a scanned tree. Entries compare by reference, so the same name and path in two
/// scans are two entries. A null path is joined from the parent's path and the name.
/// </summary>
public sealed class Entry(string name, string? path, bool isDirectory = true, Entry? parent = null)
{
    private long? uniqueBytes;

    public string Name { get; } = name;
    public string Path { get; } = path ?? System.IO.Path.Join(parent?.Path, name);
    public bool IsDirectory { get; } = isDirectory;
    public Entry? Parent { get; } = parent;
    public List<Entry> Children { get; } = [];
    public long Bytes { get; set; }
    public long? AllocatedBytes { get; set; }
    /// <summary>Bytes this entry adds once hard links are counted once; until set, equal to Bytes.</summary>
    public long UniqueBytes { get => uniqueBytes ?? Bytes; set => uniqueBytes = value; }
    public int FileCount { get; set; }
    public FileAttributes Attributes { get; set; }
    public DateTimeOffset? ModifiedUtc { get; set; }
    public bool IsCloudPlaceholder { get; set; }
    public bool IsHardLink { get; set; }
    public bool IsSecondaryHardLink { get; set; }
    public bool HasSummarizedHardLinks { get; set; }
    public bool IsPartial { get; set; }
    public bool IsSummarized { get; set; }
    public long SummaryDescendantCount { get; set; }
    public bool UseLogicalMetric { get; set; }
    public int Index { get; set; }
    public int BlockType { get; set; }

    /// <summary>Size on disk when it is known and the tree is not switched to logical sizes.</summary>
    public bool UsesAllocatedMetric => !UseLogicalMetric && AllocatedBytes is not null;
    public long MetricBytes => UsesAllocatedMetric ? AllocatedBytes!.Value : Bytes;
    public string MetricSize => Format.Bytes(MetricBytes);
    public string Size => Format.Bytes(Bytes);
    public string OnDiskSize => Format.Bytes(AllocatedBytes ?? 0);
    /// <summary>Lower-case extension with its dot, such as ".png"; empty for folders.</summary>
    public string Extension => IsDirectory ? "" : System.IO.Path.GetExtension(Name).ToLowerInvariant();
    /// <summary>This entry, every entry below it, and the items hidden inside summarized folders.</summary>
    public long TotalItemCount => 1 + SummaryDescendantCount + Descendants().Sum(entry => 1 + entry.SummaryDescendantCount);

    /// <summary>Every entry below this one, depth first, without this one.</summary>
    public IEnumerable<Entry> Descendants()
    {
        var pending = new Stack<Entry>(Children);
        while (pending.TryPop(out var entry))
        {
            yield return entry;
            foreach (var child in entry.Children) pending.Push(child);
        }
    }
}

public static class Format
{
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB", "EB"];

    /// <summary>Decimal units, as drives are sold: 1500 bytes are "1.5 KB".</summary>
    public static string Bytes(long bytes)
    {
        double value = bytes;
        var unit = 0;
        while (Math.Abs(value) >= 1000 && unit < Units.Length - 1) { value /= 1000; unit++; }
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {Units[unit]}";
    }
}
