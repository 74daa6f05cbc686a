namespace Delve.Core;

public sealed record ScanProgress(long Files, string Path, ScanPhase Phase, int Directories, int PendingDirectories,
    long LogicalBytesSoFar, int Warnings, int ExcludedPaths, string? FastScanFallbackReason = null);

public sealed record ScanResult(Entry Root, IReadOnlyList<string> Warnings, int ExcludedPaths)
{
    public ScanBackend Backend { get; init; }
    public int NativeMetadataQueries { get; init; }
    public double NativeMetadataMilliseconds { get; init; }
    public IReadOnlyDictionary<string, int>? NativeQueryKinds { get; init; }
    public string? FastScanFallbackReason { get; init; }
}

/// <summary>
/// What a scan leaves out, from the same text as the window's Exclude box (see
/// <see cref="DisplayFilter.Parse"/>): a file or folder whose name holds any token is skipped with
/// everything below it.
/// </summary>
public sealed class ScanExclusions(string text)
{
    private readonly string[] tokens = DisplayFilter.Parse(text);

    public bool HasRules => tokens.Length > 0;

    public bool ExcludesChild(string parentPath, string childName, bool isDirectory) =>
        tokens.Any(token => childName.Contains(token, StringComparison.OrdinalIgnoreCase));
}

/// <summary>A file's volume serial and file reference: equal for every hard link to one file.</summary>
public readonly record struct FileIdentity(ulong VolumeSerial, ulong FileReference);

public sealed record FileMetadata(long LogicalBytes, long? AllocatedBytes, FileAttributes Attributes,
    DateTimeOffset? ModifiedUtc, FileIdentity? Identity, int LinkCount, uint? ReparseTag)
{
    /// <summary>The cloud files reparse tags, 0x9000001A and its sixteen sub-tags 0x9000X01A.</summary>
    public bool IsCloudTag => ReparseTag is { } tag && (tag & 0xFFFF0FFF) == 0x9000001A;
    /// <summary>Offline, or recalled from elsewhere on open or on data access.</summary>
    public bool IsCloudPlaceholder => (Attributes & (FileAttributes.Offline | (FileAttributes)0x00040000 | (FileAttributes)0x00400000)) != 0;
    /// <summary>A reason the native size or identity could not be read; the rest still holds.</summary>
    public string? Warning { get; init; }
}

public enum ScanSortColumn { Name, Size, OnDisk }

public enum TypeSortColumn { Type, Size, Count }
