/*
 * A session basket of file and folder paths is gathered, checked against a safety policy and moved
 * to the Recycle Bin through an ITrashService, with receipts kept for undo. CleanupCollector keys
 * items by normalized path. Prepare filters the top-level items through CleanupSafetyPolicy,
 * captures a fingerprint of each, and returns a plan stamped with the collector's version.
 * ExecuteAsync accepts that plan only while the version is unchanged, rechecks each item, recycles
 * it and returns a CleanupUndoBatch of receipts. Each class has a busy flag that rejects
 * overlapping calls while its async work is running.
 */
using System.Runtime.InteropServices;

namespace Delve.Core;

public sealed class CleanupUndoBatch
{
    /// <summary>
    /// Receipts not yet restored. A successful restore removes its receipt, so a repeated UndoAsync
    /// retries only the failed receipts and those skipped by cancellation.
    /// </summary>
    private readonly List<TrashReceipt> pending;
    /// <summary>
    /// Stays set while UndoAsync awaits, so a second call made before the first finishes throws
    /// instead of restoring the same receipt twice.
    /// </summary>
    private bool busy;

    internal CleanupUndoBatch(IEnumerable<TrashReceipt> receipts)
    {
        // Copies the receipts into a list owned by this batch, so later removals do not touch the
        // caller's sequence.
        pending = receipts.ToList();
    }

    public bool CanUndo => pending.Count > 0;
    public int Count => pending.Count;

    public async Task<CleanupUndoResult> UndoAsync(ITrashService service, CancellationToken cancellation = default)
    {
        if (busy)
            throw new InvalidOperationException("An undo is already in progress.");
        busy = true;
        var restored = new List<string>();
        var failures = new List<CleanupFailure>();
        bool cancelled = false;
        try
        {
            // Iterates over a snapshot because successful restores remove receipts from pending
            // during the loop.
            foreach (var receipt in pending.ToArray())
            {
                // Cancellation is checked before each receipt. Restores that already succeeded
                // stay done, and the remaining receipts stay pending.
                if (cancellation.IsCancellationRequested) { cancelled = true; break; }
                try
                {
                    await service.RestoreAsync(receipt, cancellation);
                    pending.Remove(receipt);
                    restored.Add(receipt.OriginalPath);
                }
                catch (OperationCanceledException) { cancelled = true; break; }
                catch (Exception ex) when (CleanupCollector.IsOperationError(ex))
                {
                    // The receipt stays pending so a later undo can retry it. Exceptions not
                    // matched by IsOperationError propagate, and the finally still clears busy.
                    failures.Add(new CleanupFailure(receipt.OriginalPath, ex.Message));
                }
            }
            return new CleanupUndoResult(restored.AsReadOnly(), failures.AsReadOnly(), cancelled);
        }
        finally { busy = false; }
    }
}

/// <summary>
/// Session-local cleanup basket; nothing is persisted.
/// </summary>
public sealed class CleanupCollector
{
    /// <summary>
    /// Keys are normalized full paths compared case-insensitively, so C:\Temp\ and c:\temp count as
    /// one item.
    /// </summary>
    private readonly Dictionary<string, CleanupItem> items =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly CleanupSafetyPolicy policy;
    /// <summary>
    /// Bumped on every change to items. A plan records it, so ExecuteAsync can reject a plan made
    /// before a later add, remove, clear or recycle.
    /// </summary>
    private long version;
    /// <summary>
    /// Set only during ExecuteAsync. RequireIdle then blocks every mutating call.
    /// </summary>
    private bool busy;

    public CleanupCollector(CleanupSafetyPolicy? policy = null)
    {
        this.policy = policy ?? CleanupSafetyPolicy.CreateDefault();
    }

    public IReadOnlyList<CleanupItem> Items =>
        Array.AsReadOnly(items.Values.OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToArray());

    /// <summary>Only selected items that will not be removed with a selected parent.</summary>
    public IReadOnlyList<CleanupItem> TopLevelItems =>
        Array.AsReadOnly(items.Values
            .Where(item => !HasCollectedAncestor(item.Path))
            .OrderBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray());

    /// <summary>
    /// Sums only top-level items, so a selected folder's bytes are not counted again for entries
    /// selected inside it.
    /// </summary>
    public long TotalBytes => SumBytes(TopLevelItems);

    public bool Contains(string path) => items.ContainsKey(CleanupSafetyPolicy.Normalize(path));

    /// <summary>Adds a scanned entry to the basket.</summary>
    public bool Add(Entry entry) => Add(new CleanupItem(entry.Path, entry.MetricBytes, entry.IsDirectory, null));

    public bool Add(CleanupItem item)
    {
        RequireIdle();
        if (item.Bytes < 0) throw new ArgumentOutOfRangeException(nameof(item), "Cleanup bytes cannot be negative.");
        // Normalize throws ArgumentException for a blank path or one that is not fully qualified,
        // so such items are never stored.
        string key = CleanupSafetyPolicy.Normalize(item.Path);
        if (items.ContainsKey(key))
            return false;
        // The stored copy takes the normalized path and drops any fingerprint, so only Prepare
        // ever sets one.
        items.Add(key, item with { Path = key, Fingerprint = null });
        version++;
        return true;
    }

    public bool Remove(string path)
    {
        RequireIdle();
        bool removed = items.Remove(CleanupSafetyPolicy.Normalize(path));
        if (removed)
            version++;
        return removed;
    }

    public void Clear()
    {
        RequireIdle();
        // Clearing an empty basket leaves version unchanged, so an existing plan stays valid.
        if (items.Count > 0)
        {
            items.Clear();
            version++;
        }
    }

    /// <summary>Checks top-level items against the safety policy and captures their current state.</summary>
    public CleanupPlan Prepare()
    {
        RequireIdle();
        var accepted = new List<CleanupItem>();
        var blocked = new List<CleanupFailure>();
        // Descendants of a collected directory are skipped because recycling the parent removes
        // them.
        foreach (var item in TopLevelItems)
        {
            string? reason = policy.BlockReason(item.Path);
            if (reason is not null)
            {
                blocked.Add(new CleanupFailure(item.Path, reason));
                continue;
            }
            try
            {
                var fingerprint = CleanupFingerprint.Capture(item.Path);
                // A path scanned as a file that is now a directory, or the reverse, is blocked
                // rather than recycled.
                if (fingerprint.IsDirectory != item.IsDirectory)
                    throw new IOException("This item's type changed since the scan. Scan again before cleanup.");
                accepted.Add(item with { Fingerprint = fingerprint });
            }
            catch (Exception ex) when (IsOperationError(ex))
            {
                blocked.Add(new CleanupFailure(item.Path, ex.Message));
            }
        }
        // The plan carries this collector and its current version, which ExecuteAsync later
        // compares.
        return new CleanupPlan(this, version, accepted, blocked);
    }

    public async Task<CleanupResult> ExecuteAsync(
        CleanupPlan plan,
        bool confirmed,
        ITrashService service,
        CancellationToken cancellation = default)
    {
        RequireIdle();
        if (!confirmed)
            throw new InvalidOperationException("Review and confirm the items before moving them to the Recycle Bin.");
        // The plan must come from this collector, match its current version and not have been run
        // before.
        if (!ReferenceEquals(plan.Owner, this) || plan.Version != version || plan.Consumed)
            throw new InvalidOperationException("The collector changed after review. Review the current items again.");

        // Marked consumed before any work, so even a failed or cancelled run cannot be replayed
        // with the same plan.
        plan.Consumed = true;
        busy = true;
        var recycled = new List<CleanupItem>();
        // Starts with the plan's blocked items, so the result reports both blocked and failed
        // paths.
        var failures = new List<CleanupFailure>(plan.Blocked);
        var receipts = new List<TrashReceipt>();
        bool cancelled = false;
        try
        {
            foreach (var item in plan.Items)
            {
                if (cancellation.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                try
                {
                    // The policy is checked again and the fingerprint is verified at execution
                    // time, because the file system may have changed since Prepare. Either failure
                    // is recorded for this item only.
                    string? reason = policy.BlockReason(item.Path);
                    if (reason is not null)
                        throw new IOException(reason);
                    item.Fingerprint!.RequireUnchanged(item.Path);
                    var receipt = await service.RecycleAsync(item, cancellation);
                    // The receipt must name the same path and carry a restore token. Otherwise the
                    // item is recorded as a failure and no receipt is kept for undo.
                    if (!StringComparer.OrdinalIgnoreCase.Equals(receipt.OriginalPath, item.Path) ||
                        string.IsNullOrWhiteSpace(receipt.RestoreToken))
                    {
                        throw new IOException(
                            "The Recycle Bin did not return an undo record for this item.");
                    }
                    recycled.Add(item);
                    receipts.Add(receipt);

                    // Remove the item and any now-invalid descendant selections.
                    foreach (var path in items.Keys.Where(path =>
                                 CleanupSafetyPolicy.IsWithin(path, item.Path)).ToArray())
                    {
                        items.Remove(path);
                    }
                    version++;
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception ex) when (IsOperationError(ex))
                {
                    failures.Add(new CleanupFailure(item.Path, ex.Message));
                }
            }
            // The undo batch is null when nothing was recycled.
            return new CleanupResult(
                recycled.AsReadOnly(),
                failures.AsReadOnly(),
                receipts.Count == 0 ? null : new CleanupUndoBatch(receipts),
                cancelled);
        }
        finally { busy = false; }
    }

    /// <summary>
    /// For C:\A\B\c.txt this checks C:\A\B, then C:\A, then C:\. GetDirectoryName returns null
    /// above the root, which ends the loop. Only a collected directory counts as an ancestor.
    /// </summary>
    private bool HasCollectedAncestor(string path)
    {
        for (string parent = Path.GetDirectoryName(path)!;
             parent is not null && parent.Length > 0;
             parent = Path.GetDirectoryName(parent)!)
        {
            if (items.TryGetValue(parent, out var item) && item.IsDirectory)
                return true;
        }
        return false;
    }

    private void RequireIdle()
    {
        if (busy)
            throw new InvalidOperationException("Wait for the current cleanup to finish.");
    }

    /// <summary>
    /// These exception types become per-item failures. Any other type propagates out of the loop.
    /// </summary>
    internal static bool IsOperationError(Exception ex) => ex is IOException
        or UnauthorizedAccessException
        or InvalidOperationException
        or NotSupportedException
        or System.Security.SecurityException
        or COMException;

    /// <summary>
    /// Saturating sum. With a total of long.MaxValue - 10 and an item of 20 bytes, 20 &gt; 10, so
    /// the result stays at long.MaxValue instead of wrapping. Add rejects negative sizes.
    /// </summary>
    internal static long SumBytes(IEnumerable<CleanupItem> values) =>
        values.Aggregate(0L, (total, item) =>
            item.Bytes > long.MaxValue - total ? long.MaxValue : total + item.Bytes);
}

public sealed class CleanupSafetyPolicy
{
    private readonly string[] roots;
    private readonly string[] trees;

    public CleanupSafetyPolicy(
        IEnumerable<string>? protectedRoots = null,
        IEnumerable<string>? protectedTrees = null)
    {
        // Blank entries are dropped before normalizing, so empty results from GetFolderPath do not
        // reach Normalize, which would throw on them.
        roots = (protectedRoots ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Normalize)
            .ToArray();
        trees = (protectedTrees ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Normalize)
            .ToArray();
    }

    /// <summary>Automatically excludes the core framework/user directories.</summary>
    public static CleanupSafetyPolicy CreateDefault()
    {
        // Roots protect only the exact folder. Trees, passed separately, protect everything
        // beneath them.
        var roots = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
        };
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The parent of the profile folder is also protected as an exact match.
        if (!string.IsNullOrWhiteSpace(profile) && Path.GetDirectoryName(profile) is { } userRoot)
            roots.Add(userRoot);
        foreach (var folder in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles,
                     Environment.SpecialFolder.ProgramFilesX86,
                     Environment.SpecialFolder.CommonApplicationData,
                     Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolder.ApplicationData,
                 })
        {
            roots.Add(Environment.GetFolderPath(folder));
        }

        // On Windows, the Windows and System folders are protected as whole trees.
        return new CleanupSafetyPolicy(roots,
            OperatingSystem.IsWindows()
                ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                          Environment.GetFolderPath(Environment.SpecialFolder.System) }
                : Array.Empty<string>());
    }

    public string? BlockReason(string path)
    {
        string normalized;
        // An invalid path is reported as a block reason rather than thrown.
        try { normalized = Normalize(path); }
        catch (ArgumentException ex) { return ex.Message; }

        // Core system directories are always locked, even when a test supplies a
        // custom policy.  A user can still select their ordinary Program Files
        // children, but Windows, System32, and boot areas cannot be recycled.
        if (IsCoreWindowsLocation(normalized))
            return "Core Windows files are protected. Changing them can prevent Windows from starting or working correctly. Delve will not move them.";

        // Blocks a drive root, an exact protected root, or any path inside a protected tree.
        // Children of a root such as Program Files remain allowed.
        if (StringComparer.OrdinalIgnoreCase.Equals(normalized, Path.GetPathRoot(normalized))
            || roots.Contains(normalized, StringComparer.OrdinalIgnoreCase)
            || trees.Any(tree => IsWithin(normalized, tree)))
        {
            return "This is a protected system location and cannot be moved to the Recycle Bin.";
        }
        if (OperatingSystem.IsWindows())
        {
            // Network paths and paths with additional colons are not cleaned up.
            if (normalized.StartsWith(@"\\", StringComparison.Ordinal) ||
                normalized.AsSpan(2).Contains(':'))
            {
                return "Cleanup is available only for ordinary files and folders on local drives.";
            }

            // Takes the first segment after the root. For example, C:\Boot\x gives Boot.
            string topLevel = normalized[((Path.GetPathRoot(normalized)?.Length) ?? 0)..]
                .Split(Path.DirectorySeparatorChar)[0];
            string[] systemParts = { "$Recycle.Bin", "System Volume Information", "Recovery",
                                     "Boot", "EFI", "Config.Msi", "bootmgr", "BOOTNXT",
                                     "ntldr", "ntdetect.com", "boot.ini", "pagefile.sys",
                                     "hiberfil.sys", "swapfile.sys" };
            if (systemParts.Contains(topLevel, StringComparer.OrdinalIgnoreCase))
                return "This Windows system location cannot be moved to the Recycle Bin.";
        }
        return null;
    }

    /// <summary>
    /// Returns false off Windows and for paths that fail Normalize.
    /// </summary>
    public static bool IsCoreWindowsLocation(string path)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        string normalized;
        try { normalized = Normalize(path); }
        catch (ArgumentException) { return false; }

        foreach (var folder in new[] { Environment.SpecialFolder.Windows,
                                       Environment.SpecialFolder.System })
        {
            string location = Environment.GetFolderPath(folder);
            if (!string.IsNullOrWhiteSpace(location) &&
                IsWithin(normalized, Normalize(location)))
            {
                return true;
            }
        }

        // Applies the same top-level name list as BlockReason, so these locations also get the
        // core-files message.
        string topLevel = normalized[((Path.GetPathRoot(normalized)?.Length) ?? 0)..]
            .Split(Path.DirectorySeparatorChar)[0];
        string[] systemParts = { "$Recycle.Bin", "System Volume Information", "Recovery",
                                 "Boot", "EFI", "Config.Msi", "bootmgr", "BOOTNXT",
                                 "ntldr", "ntdetect.com", "boot.ini", "pagefile.sys",
                                 "hiberfil.sys", "swapfile.sys" };
        return systemParts.Contains(topLevel, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires a fully qualified path. GetFullPath collapses . and .. segments, alternate
    /// separators are unified, and a trailing separator is trimmed except on a root.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Choose an item from a completed local scan.");
        return Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(path).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// Performs a case-insensitive prefix match on a separator boundary. C:\A\B is within C:\A, but
    /// C:\AB is not. An ancestor that already ends in a separator, such as C:\, is used unchanged.
    /// </summary>
    public static bool IsWithin(string path, string ancestor)
    {
        return StringComparer.OrdinalIgnoreCase.Equals(path, ancestor) ||
            path.StartsWith(Path.EndsInDirectorySeparator(ancestor)
                ? ancestor
                : ancestor + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }
}
