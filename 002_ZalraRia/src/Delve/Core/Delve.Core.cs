/*
 * Holds workspace preferences that are saved to and loaded from a JSON file, plus the filter used
 * to show or hide scan entries by name or extension. Load fills in any null list, dictionary or
 * table left by the stored JSON, and FileTablePreferences.Normalize tidies each saved table.
 * FileTable builds a folder or largest-files table from the flat FileColumns, FileColumnOrder,
 * FileColumnWidths, FileSort and SortDescending settings the first time one is missing.
 * DisplayFilter turns typed text into lowercase tokens that Matches then tests against each entry.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Delve.Core;

public sealed class WorkspacePreferences
{
    public bool FocusMode { get; set; }
    public FileTablePreferences? FolderTable { get; set; }
    public FileTablePreferences? LargestFilesTable { get; set; }
    public string UpdateResumePath { get; set; } = "";
    public bool ShowTypeCount { get; set; }
    public bool ShowTypePercent { get; set; }

    /// <summary>
    /// Creates each missing table on first use and stores it, so later calls return that same
    /// instance and later changes to the flat column settings no longer reach it.
    /// </summary>
    public FileTablePreferences FileTable(bool largest)
    {
        // Clones the arrays and copies the dictionary, so the two tables built from the flat
        // settings never share a collection.
        FileTablePreferences Legacy() => new()
        {
            Columns = (string[])FileColumns.Clone(), ColumnOrder = (string[])FileColumnOrder.Clone(),
            ColumnWidths = new(FileColumnWidths), Sort = FileSort, SortDescending = SortDescending,
        };
        FolderTable ??= Legacy(); LargestFilesTable ??= Legacy();
        return largest ? LargestFilesTable : FolderTable;
    }
    public string Appearance { get; set; } = "System";
    public bool FoldersExpanded { get; set; } = true;
    public double TableFraction { get; set; } = 0.28;
    public double SidebarWidth { get; set; } = 252;
    public double InspectorWidth { get; set; } = 316;
    public string[] FileColumns { get; set; } = [];
    public string[] FileColumnOrder { get; set; } = [];
    public Dictionary<string, double> FileColumnWidths { get; set; } = [];
    public void Save(string path)
    {
        // A bare file name is saved in the current directory, so only a root path reaches this
        // throw.
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new ArgumentException("A settings directory is required.");
        Directory.CreateDirectory(directory);
        // Writes to a temporary file in the target directory first, so a failed write leaves any
        // earlier preferences file untouched.
        var temporary = Path.Combine(directory, ".preferences-" + Guid.NewGuid().ToString("N"));
        // The overwriting move replaces the old file. If the write or the move throws, the finally
        // block removes the leftover temporary file.
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(this)); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public string TutorialChoice { get; set; } = "";
    public string UpdateResumeExclusions { get; set; } = "";
    public string FileSort { get; set; } = nameof(ScanSortColumn.OnDisk);
    public bool SortDescending { get; set; } = true;
    public string[] HiddenExtensions { get; set; } = [];
    public string TypeSort { get; set; } = nameof(TypeSortColumn.Size);
    public bool TypeSortDescending { get; set; } = true;
    public string[] TypeColumnOrder { get; set; } = [];
    public Dictionary<string, double> TypeColumnWidths { get; set; } = [];
    public SpaceSavedTally SpaceSaved { get; set; } = new();
    public string? PreferredLanguage { get; set; }
    public bool AllowReveal { get; set; } = true;
    public bool AllowFileOperations { get; set; } = true;

    /// <summary>
    /// Reads saved preferences; a missing or unreadable file gives the defaults, and lists or
    /// tables stored as null come back empty.
    /// </summary>
    public static WorkspacePreferences Load(string path)
    {
        WorkspacePreferences? loaded = null;
        // A file holding the JSON literal null gives null here, so it gets the defaults just like
        // a missing file.
        try { if (File.Exists(path)) loaded = JsonSerializer.Deserialize<WorkspacePreferences>(File.ReadAllText(path)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
        loaded ??= new();
        loaded.FileColumns ??= []; loaded.FileColumnOrder ??= []; loaded.FileColumnWidths ??= [];
        loaded.HiddenExtensions ??= []; loaded.TypeColumnOrder ??= []; loaded.TypeColumnWidths ??= [];
        // Tables stored as null stay null here, because FileTable rebuilds them from the flat
        // settings.
        loaded.FolderTable?.Normalize(); loaded.LargestFilesTable?.Normalize();
        (loaded.SpaceSaved ??= new()).Normalize();
        return loaded;
    }
}

public sealed class FileTablePreferences
{
    internal void Normalize()
    {
        Columns ??= []; ColumnOrder ??= []; Sort ??= nameof(ScanSortColumn.OnDisk);
        // Drops NaN and infinite widths and clamps the others into 32 to 1600, so 10 becomes 32
        // and 2000 becomes 1600.
        ColumnWidths = (ColumnWidths ?? new()).Where(pair => double.IsFinite(pair.Value))
            .ToDictionary(pair => pair.Key, pair => Math.Clamp(pair.Value, 32, 1600));
    }
    public string[] Columns { get; set; } = [];
    public string[] ColumnOrder { get; set; } = [];
    public Dictionary<string, double> ColumnWidths { get; set; } = [];
    public string Sort { get; set; } = nameof(ScanSortColumn.OnDisk);
    public bool SortDescending { get; set; } = true;
}

public static class DisplayFilter
{
    /// <summary>
    /// Commas and whitespace both split tokens. For example, "*.Log, node_modules/" gives "log" and
    /// "node_modules", while a token such as "*." trims to nothing and is dropped.
    /// </summary>
    public static string[] Parse(string value) => value.Replace(',', ' ')
        .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
        .Select(token => token.TrimStart('*', '.').TrimEnd('/', '\\').ToLowerInvariant())
        .Where(token => token.Length > 0).ToArray();
    public static bool Matches(Entry entry, IReadOnlyList<string> include, IReadOnlyList<string> exclude)
    {
        // A token matches when it appears anywhere in the name or equals the extension without its
        // dot, ignoring case. So "log" matches the name "catalog.txt" as well as the extension
        // ".log".
        bool Any(IReadOnlyList<string> tokens) => tokens.Any(token =>
            entry.Name.Contains(token, StringComparison.OrdinalIgnoreCase)
            || entry.Extension.TrimStart('.').Equals(token, StringComparison.OrdinalIgnoreCase));
        // An exclude match always wins over an include match. An empty include list lets through
        // every entry that is not excluded.
        return !Any(exclude) && (include.Count == 0 || Any(include));
    }
}

public enum AccountProvider
{
    Apple,
    Discord,
}

public enum DiagnosticEventKind
{
    ScanStarted,
    ScanCompleted,
    ScanCancelled,
    ScanFailed,
    ScanInterrupted,
    UnhandledException,
    UnobservedTaskException,
    ScanProgress,
    AccessError,
    FileError,
    Cancellation,
    ScanCancelRequested,
    CancelAcknowledged,
}

internal interface IFileMetadataReader
{
    FileMetadata Read(FileSystemInfo item);
}

public interface ITrashService
{
    /// <summary>
    /// The receipt returned here is what RestoreAsync takes to undo the same recycle.
    /// </summary>
    Task<TrashReceipt> RecycleAsync(CleanupItem item, CancellationToken cancellation = default);
    Task RestoreAsync(TrashReceipt receipt, CancellationToken cancellation = default);
}

public enum ScanBackend
{
    DirectoryWalk,
    NtfsFileTable,
}

public enum ScanPhase
{
    Enumerating,
    HardLinkAccounting,
    Rollup,
    Complete,
    ReadingMetadata,
    FastScanFallback,
    PreparingResults,
}
