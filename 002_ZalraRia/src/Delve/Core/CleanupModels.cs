namespace Delve.Core;

/// <summary>Controls whether review may omit files hidden in one generated directory.</summary>
public sealed record AtomicDirectoryPolicy(
    bool Enabled = true,
    int MinEntryCount = 200,
    long MaxAverageFileBytes = 65_536,
    double MinFileFraction = 0.50)
{
    private static readonly HashSet<string> GeneratedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "build", "DerivedData", "caches", "cache", ".cache", ".gradle", ".npm",
        "Pods", ".venv", "venv", "target", "dist", ".next", ".nuxt", "__pycache__"
    };

    public static readonly AtomicDirectoryPolicy Default = new();
    public static readonly AtomicDirectoryPolicy Disabled = new(Enabled: false);

    internal bool IsGeneratedName(string name) => Enabled && GeneratedNames.Contains(name);

    /// <summary>
    /// A generated name alone is enough to summarize. Otherwise all three limits must hold. For
    /// example, 300 entries with 200 files totalling 6,000,000 bytes gives a fraction of 0.67 and
    /// an average of 30,000 bytes, so the folder is summarized.
    /// </summary>
    internal bool ShouldSummarize(string name, int immediateEntries, int immediateFiles, long logicalBytes) =>
        Enabled && (IsGeneratedName(name) ||
            (immediateEntries >= MinEntryCount &&
            immediateFiles > 0 &&
            (double)immediateFiles / immediateEntries >= MinFileFraction &&
            logicalBytes / immediateFiles <= MaxAverageFileBytes));

    internal static AtomicDirectoryPolicy ForPath(string path)
    {
        // Off Windows, paths are never checked for network locations.
        if (!OperatingSystem.IsWindows()) return Default;
        // These prefixes indicate network locations.
        if (path.StartsWith(@"\\", StringComparison.Ordinal) && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return Disabled;
        // The long-path form of a share starts with the prefix the check above lets through, so it
        // is caught here.
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return Disabled;
        try
        {
            return new DriveInfo(Path.GetPathRoot(path)!).DriveType == DriveType.Network ? Disabled : Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException) { return Disabled; }
    }
}

/// <summary>Describes a top-level item that may be moved after evidence-based confirmation.</summary>
public sealed record CleanupItem(
    string Path,
    long Bytes,
    bool IsDirectory,
    CleanupFingerprint? Fingerprint = null)
{
    public string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>Records the metadata used to detect file or folder changes before cleanup.</summary>
public sealed record CleanupFingerprint(long CreatedUtcTicks, long ModifiedUtcTicks, long Length, bool IsDirectory)
{
    /// <summary>Captures metadata while refusing links, junctions, and cloud placeholders.</summary>
    public static CleanupFingerprint Capture(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Links, junctions, and cloud placeholders cannot be moved to the Recycle Bin from Delve.");
        var directory = (attributes & FileAttributes.Directory) != 0;
        var info = directory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
        // A directory always records length zero, so only its timestamps can show a change.
        return new(info.CreationTimeUtc.Ticks, info.LastWriteTimeUtc.Ticks,
            directory ? 0 : ((FileInfo)info).Length, directory);
    }

    /// <summary>Rejects cleanup if the item differs from the reviewed plan.</summary>
    public void RequireUnchanged(string path)
    {
        // Record equality compares both timestamps, the length and the directory flag, so any
        // difference rejects the item.
        if (Capture(path) != this)
            throw new IOException("This item changed since the cleanup review. Review it again before moving it.");
    }
}

/// <summary>Explains why one review item could not be evaluated or moved.</summary>
public sealed record CleanupFailure(string Path, string Message);

/// <summary>Identifies the original location of an item moved to the Recycle Bin.</summary>
public sealed record TrashReceipt(string OriginalPath, string RestoreToken);
