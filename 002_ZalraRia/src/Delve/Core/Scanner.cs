/*
 * Measures a directory tree into an Entry hierarchy with logical, unique and allocated byte
 * totals, file counts and warnings. The public Scan first offers a drive-root path to
 * NtfsVolumeScanner when the switch and policy allow it, and otherwise walks the tree depth-first
 * with an explicit stack, building entries or, for directories the atomic policy picks, folding
 * the whole subtree into one SummaryAccumulator. After the walk, three passes must run in this
 * order: each hard-link group picks one physical charge, accumulators copy their totals onto their
 * entries, and a reverse pass rolls totals up from leaves to root and sorts children. Progress
 * goes through a throttled local Report, and access errors mark the affected directory partial
 * rather than stopping the scan.
 */
using System.Diagnostics;

namespace Delve.Core;

public static class Scanner
{
    /// <summary>
    /// The NTFS fast path is tried only when the Delve.EnableNtfsFileTable switch is unset or true,
    /// an atomic policy is passed and disabled, the platform is Windows and the full path is three
    /// characters long, as a drive root such as C:\ is.
    /// </summary>
    public static ScanResult Scan(
        string path,
        CancellationToken cancellation = default,
        IProgress<ScanProgress>? progress = null,
        ScanExclusions? exclusions = null,
        AtomicDirectoryPolicy? atomicPolicy = null)
    {
        cancellation.ThrowIfCancellationRequested();
        string? fallback = null;
        if (!AppContext.TryGetSwitch("Delve.EnableNtfsFileTable", out var enabled) || enabled)
        {
            if (atomicPolicy is not null && !atomicPolicy.Enabled && OperatingSystem.IsWindows() &&
                Path.GetFullPath(path).Length == 3 &&
                NtfsVolumeScanner.TryScan(
                    path,
                    cancellation,
                    progress,
                    exclusions,
                    out var fast,
                    out fallback))
                return fast;
        }

        // A null atomicPolicy skips the fast path entirely, so fallback stays null and no fallback
        // progress is sent.
        if (fallback is not null) progress?.Report(new ScanProgress(0, path, ScanPhase.FastScanFallback, 0, 0, 0L, 0, 0, fallback));
        var result = Scan(path, FileMetadataReader.Instance, cancellation, progress, exclusions, atomicPolicy);
        // The with-expression returns the slow result carrying the fast path's failure reason,
        // which is null unless TryScan gave one.
        return result with { FastScanFallbackReason = fallback };
    }

    /// <summary>
    /// Depth-first walk whose attributes, sizes and link facts all come from the given
    /// IFileMetadataReader.
    /// </summary>
    internal static ScanResult Scan(
        string path,
        IFileMetadataReader metadata,
        CancellationToken cancellation = default,
        IProgress<ScanProgress>? progress = null,
        ScanExclusions? exclusions = null,
        AtomicDirectoryPolicy? atomicPolicy = null)
    {
        cancellation.ThrowIfCancellationRequested();
        var start = new DirectoryInfo(Path.GetFullPath(path));
        var startFacts = metadata.Read(start);
        // The start must be a real directory: a file path throws DirectoryNotFoundException, and a
        // link or junction is rejected unless it is cloud-tagged.
        if ((startFacts.Attributes & FileAttributes.Directory) == 0)
            throw new DirectoryNotFoundException(path);

        if ((startFacts.Attributes & FileAttributes.ReparsePoint) != 0 && !startFacts.IsCloudTag)
            throw new IOException("Choose the original folder rather than a link or junction.");

        var root = new Entry(start.Name.Length == 0 ? start.FullName : start.Name, start.FullName, true, null);
        // Without a caller policy, the policy for this path decides which directories get
        // summarized.
        atomicPolicy ??= AtomicDirectoryPolicy.ForPath(start.FullName);
        SetMetadata(root, startFacts);
        var warnings = new List<string>();
        // Holds each non-summarized directory in the order it was popped, so every parent comes
        // before its descendants; the rollup walks it backwards.
        var entriesInOrder = new List<Entry>();
        // Groups each file that has more than one link by its identity, so only one path per group
        // is charged physically.
        var hardLinks = new Dictionary<FileIdentity, List<HardlinkClaim>>();
        var summarized = new Dictionary<Entry, SummaryAccumulator>();
        // For a subtree under a summarized directory the Entry here is the summarized ancestor,
        // not the directory itself.
        var pending = new Stack<(Entry Entry, string Path)>();
        pending.Push((root, root.Path));
        int files = 0, completedDirectories = 0, excluded = 0;
        long logicalBytes = 0, lastReport = 0;
        // While true, progress counts the popped directory as still outstanding.
        bool activeDirectory = false;
        Report(ScanPhase.Enumerating, root.Path, force: true);

        while (pending.TryPop(out var item))
        {
            cancellation.ThrowIfCancellationRequested();
            var entry = item.Entry;
            activeDirectory = true;
            // A directory that gets summarized at this pop is still added, because the decision
            // comes later; the rollup skips it through IsSummarized.
            if (!entry.IsSummarized) entriesInOrder.Add(entry);
            try
            {
                var folder = new DirectoryInfo(item.Path);
                // Refresh rereads attributes so a folder that turned into a link after being
                // queued is caught; the IOException lands in the outer catch and marks the entry
                // partial.
                folder.Refresh();
                if ((folder.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    var entryFacts = metadata.Read(folder);
                    if (!entryFacts.IsCloudTag) throw new IOException("The folder became a link or unsupported reparse point during the scan.");
                }

                List<FileSystemInfo> items = [];
                try
                {
                    // All children are listed before any is processed so ShouldSummarize can see
                    // the whole listing; these options include hidden and system items and let
                    // access errors surface as exceptions.
                    foreach (var child in folder.EnumerateFileSystemInfos("*", new EnumerationOptions { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, ReturnSpecialDirectories = false }))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        items.Add(child);
                        Report(ScanPhase.Enumerating, item.Path);
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // An enumeration failure keeps whatever children were listed before it.
                    entry.IsPartial = true; warnings.Add($"{item.Path}: {error.Message}");
                }

                // The decision is made once, at the directory's own pop; descendants pushed with
                // an already summarized entry skip it and share its accumulator.
                if (!entry.IsSummarized && ShouldSummarize(atomicPolicy, entry.Name, items, cancellation))
                {
                    entry.IsSummarized = true;
                    summarized[entry] = new SummaryAccumulator(entry);
                }
                summarized.TryGetValue(entry, out var summary);
                // A batched reader is opened only for eight or more children and only when
                // metadata is the concrete FileMetadataReader; otherwise each child is read
                // through metadata, and the batch is disposed in finally.
                var batch = items.Count >= 8
                    ? (metadata as FileMetadataReader)?.OpenDirectory(item.Path)
                    : null;
                try
                {
                    foreach (var child in items)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        try
                        {
                            // Excluded children are counted but neither read nor pushed.
                            if (exclusions?.ExcludesChild(item.Path, child.Name, (child.Attributes & FileAttributes.Directory) != 0) == true)
                            {
                                excluded++; Report(ScanPhase.Enumerating, item.Path); continue;
                            }
                            var reader = batch ?? metadata;
                            var childFacts = reader.Read(child);
                            var childIsDirectory = (childFacts.Attributes & FileAttributes.Directory) != 0;
                            // Links and unsupported reparse points are skipped with a warning and
                            // never descended into.
                            if ((childFacts.Attributes & FileAttributes.ReparsePoint) != 0 && !childFacts.IsCloudTag)
                            {
                                warnings.Add($"Skipped link, junction, or unsupported reparse point: {child.FullName}");
                                Report(ScanPhase.Enumerating, item.Path);
                                continue;
                            }

                            if (childFacts.Warning is not null) warnings.Add($"{child.FullName}: {childFacts.Warning}");

                            Entry? childEntry = null;
                            // Inside a summarized subtree no Entry is made; Descendants counts
                            // every file and directory met below it instead.
                            if (summary is null)
                            {
                                childEntry = new Entry(
                                    child.Name,
                                    child.FullName,
                                    childIsDirectory,
                                    entry);
                                SetMetadata(childEntry, childFacts);
                                entry.Children.Add(childEntry);
                            }
                            else summary.Descendants++;
                            if (childIsDirectory)
                            {
                                // A subdirectory under a summary is pushed with the summarized
                                // entry, so its files flow into that same accumulator.
                                pending.Push((childEntry ?? entry, child.FullName));
                            }
                            else
                            {
                                files++;
                                // checked throws OverflowException past long.MaxValue, and no
                                // catch here handles that exception.
                                logicalBytes = checked(logicalBytes + childFacts.LogicalBytes);
                                if (childEntry is not null)
                                {
                                    childEntry.Bytes = childFacts.LogicalBytes;
                                    childEntry.AllocatedBytes = childFacts.AllocatedBytes;
                                    childEntry.FileCount = 1;
                                }
                                else summary!.AddFile(childFacts);
                                // Only files with a known identity become claims; a linked file
                                // without one is charged in full.
                                if (childFacts.LinkCount > 1 && childFacts.Identity is { } identity)
                                {
                                    if (!hardLinks.TryGetValue(identity, out var claims))
                                        hardLinks[identity] = claims = [];
                                    claims.Add(new(child.FullName, childEntry, summary,
                                        childFacts.LogicalBytes, childFacts.AllocatedBytes));
                                }
                            }

                            Report(ScanPhase.Enumerating, item.Path);
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                        {
                            // A failure on one child marks the parent partial and moves on to the
                            // next child.
                            entry.IsPartial = true;
                            warnings.Add($"{child.FullName}: {error.Message}");
                            Report(ScanPhase.Enumerating, item.Path);
                        }
                    }
                }
                finally { batch?.Dispose(); }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                entry.IsPartial = true;
                warnings.Add($"{item.Path}: {error.Message}");
            }
            activeDirectory = false;
            completedDirectories++;
            // Only the first completed directory forces a report; later ones go through the 100 ms
            // throttle.
            Report(ScanPhase.Enumerating, item.Path, force: completedDirectories == 1);
        }

        // Hardlinks before rollup.
        // Only uncovered inodes add data.
        Report(ScanPhase.HardLinkAccounting, root.Path, force: true);
        foreach (var claims in hardLinks.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // Ordinal path order makes the representative the same whatever order enumeration
            // produced.
            claims.Sort((a, b) => StringComparer.Ordinal.Compare(a.Path, b.Path));
            // E.g. claims A (entry, 4096) and B (summarized, allocation null) give 4096 to A, and
            // B's removal subtracts its logical bytes from the summary's unique total and turns
            // its unknown allocation into a known zero.
            var representative = claims.Select(claim => claim.AllocatedBytes).FirstOrDefault(value => value.HasValue);
            // If no claim knows its allocation, claims[0] keeps what it had; a group with one
            // claim gets only this step.
            if (representative is { } repAllocated) claims[0].SetRepresentativeAllocation(repAllocated);
            for (var index = 1; index < claims.Count; index++) claims[index].RemoveDuplicate();
            Report(ScanPhase.HardLinkAccounting, root.Path);
        }

        // Apply must follow the hard-link pass, because RemoveDuplicate and SetAllocation change
        // the accumulator totals it copies.
        foreach (var accumulator in summarized.Values) { cancellation.ThrowIfCancellationRequested(); accumulator.Apply(); }

        Report(ScanPhase.Rollup, root.Path, force: true);
        // Walking backwards finishes every child directory before its parent reads that child's
        // totals.
        for (var index = entriesInOrder.Count - 1; index >= 0; index--)
        {
            cancellation.ThrowIfCancellationRequested();
            var entry = entriesInOrder[index];
            if (entry.IsSummarized) continue;
            long bytes = 0, unique = 0, allocated = 0; int childCount = 0;
            // Allocation stays known only if this directory and all children are complete and
            // every child has an allocation.
            var allocationKnown = !entry.IsPartial;
            foreach (var child in entry.Children)
            {
                cancellation.ThrowIfCancellationRequested();
                bytes = checked(bytes + child.Bytes); unique = checked(unique + child.UniqueBytes);
                childCount = checked(childCount + child.FileCount);
                if (child.AllocatedBytes is { } physical) allocated = checked(allocated + physical); else allocationKnown = false;
                // A partial child makes every ancestor partial.
                entry.IsPartial |= child.IsPartial;
            }
            entry.Bytes = bytes; entry.UniqueBytes = unique; entry.FileCount = childCount;
            entry.AllocatedBytes = allocationKnown && !entry.IsPartial ? allocated : null;
            // Largest logical size first, with ordinal name breaking ties: sizes 10, 30 named b
            // and 30 named a end as a, b, then the 10.
            entry.Children.Sort((a,b) => {
                int result = b.Bytes.CompareTo(a.Bytes);
                return result == 0 ? StringComparer.Ordinal.Compare(a.Name, b.Name) : result;
            });
            Report(ScanPhase.Rollup, entry.Path);
        }

        // With the root's allocation unknown, every descendant is switched to logical sizes.
        if (root.AllocatedBytes is null)
            foreach (var descendant in root.Descendants())
            {
                cancellation.ThrowIfCancellationRequested(); descendant.UseLogicalMetric = true;
            }
        cancellation.ThrowIfCancellationRequested();
        Report(ScanPhase.Complete, root.Path, force: true);
        cancellation.ThrowIfCancellationRequested();
        return new ScanResult(root, warnings, excluded);

        // Checks cancellation on every call even with no progress sink, then reports at most once
        // per 100 ms unless forced; the outstanding count adds one while a popped directory is
        // still being processed.
        void Report(ScanPhase phase, string currentPath, bool force = false)
        {
            cancellation.ThrowIfCancellationRequested();
            if (progress is null) return;
            var now = Stopwatch.GetTimestamp();
            if (force || Stopwatch.GetElapsedTime(lastReport, now) >= TimeSpan.FromMilliseconds(100))
            {
                lastReport = now;
                progress.Report(new ScanProgress(files, currentPath, phase, completedDirectories,
                    pending.Count + (activeDirectory ? 1 : 0), logicalBytes, warnings.Count, excluded, null));
            }
            cancellation.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// False for a disabled policy or empty directory, true for a generated name at any size, false
    /// below MinEntryCount, otherwise the policy judges the child count, plain-file count and
    /// summed lengths. Only immediate children are measured; unreadable lengths and reparse-point
    /// files are left out and negative lengths count as zero.
    /// </summary>
    private static bool ShouldSummarize(AtomicDirectoryPolicy policy, string name, IReadOnlyList<FileSystemInfo> items, CancellationToken cancellation)
    {
        if (!policy.Enabled || items.Count == 0) return false;
        if (policy.IsGeneratedName(name)) return true;
        if (items.Count < policy.MinEntryCount) return false;
        var files = 0; long logical = 0;
        foreach (var child in items)
        {
            cancellation.ThrowIfCancellationRequested();
            try
            {
                if (child is FileInfo file && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                {
                    files++; logical = checked(logical + Math.Max(0L, file.Length));
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        }
        return policy.ShouldSummarize(name, items.Count, files, logical);
    }

    /// <summary>
    /// Copies attributes, time and flags only; sizes are set by the caller.
    /// </summary>
    private static void SetMetadata(Entry entry, FileMetadata facts)
    {
        entry.Attributes = facts.Attributes;
        entry.ModifiedUtc = facts.ModifiedUtc;
        // Linux/Windows can count directories as hardlinked.
        // The same UI warning would be false.
        entry.IsHardLink = facts.LinkCount > 1 && !entry.IsDirectory;
        entry.IsCloudPlaceholder = facts.IsCloudPlaceholder;
    }

    /// <summary>
    /// Totals for a summarized directory's whole subtree, written to its Entry only by Apply.
    /// unique starts equal to logical and drops as secondary hard links are removed, while
    /// allocation is kept as a known sum plus a count of files without one.
    /// </summary>
    private sealed class SummaryAccumulator(Entry entry)
    {
        public long Descendants;
        private long logical, unique, knownAllocation;
        private int files, unknownAllocations;

        public void AddFile(FileMetadata facts)
        {
            logical = checked(logical + facts.LogicalBytes);
            unique = checked(unique + facts.LogicalBytes);
            files++;
            if (facts.AllocatedBytes is { } value) knownAllocation = checked(knownAllocation + value);
            else unknownAllocations++;
            // Marks the summarized entry when any file inside it has other links.
            entry.HasSummarizedHardLinks |= facts.LinkCount > 1;
        }

        /// <summary>
        /// Swaps one file's allocation contribution: a null previous means it was counted as
        /// unknown, so the count drops. E.g. known 8192 with one unknown, then SetAllocation(null,
        /// 4096), gives known 12288 and no unknowns.
        /// </summary>
        public void SetAllocation(long? previous, long next)
        {
            if (previous is { } old) knownAllocation = checked(knownAllocation - old);
            else unknownAllocations--;
            knownAllocation = checked(knownAllocation + next);
        }

        /// <summary>
        /// A secondary link keeps its logical bytes in the total but loses its unique bytes and its
        /// allocation.
        /// </summary>
        public void RemoveDuplicate(long bytes, long? allocation)
        {
            unique = checked(unique - bytes);
            SetAllocation(allocation, 0);
        }

        public void Apply()
        {
            entry.Bytes = logical;
            entry.UniqueBytes = unique;
            entry.FileCount = files;
            entry.SummaryDescendantCount = Descendants;
            // Allocation is reported only when every file's allocation was known and the directory
            // was read completely.
            entry.AllocatedBytes = unknownAllocations == 0 && !entry.IsPartial
                ? knownAllocation
                : null;
        }
    }

    /// <summary>Exact inode path entry; lets one claim become the only physical charge.</summary>
    private sealed record HardlinkClaim(string Path, Entry? Entry, SummaryAccumulator? Summary, long LogicalBytes, long? AllocatedBytes)
    {
        /// <summary>
        /// A standalone entry takes the value directly; a summarized file swaps its earlier
        /// contribution in the accumulator for this value.
        /// </summary>
        public void SetRepresentativeAllocation(long allocation)
        {
            if (Entry is not null) Entry.AllocatedBytes = allocation; else Summary!.SetAllocation(AllocatedBytes, allocation);
        }

        /// <summary>Secondary links still appear, but add no rollup cost.</summary>
        public void RemoveDuplicate()
        {
            // Only unique and allocated bytes are zeroed, so Bytes still shows the logical size.
            if (Entry is not null)
            {
                Entry.IsSecondaryHardLink = true;
                Entry.UniqueBytes = 0;
                Entry.AllocatedBytes = 0;
            }
            else Summary!.RemoveDuplicate(LogicalBytes, AllocatedBytes);
        }
    }
}
