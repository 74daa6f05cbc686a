/*
 * Builds a scanned directory tree, with sizes, from a table of NTFS file records instead of
 * walking the file system. Extension records are first merged into their base records, and each
 * named record is then filed under its parent. A parent walk rejects directory cycles and
 * directories with no path to the root before any tree is built. A depth-first pass from root
 * record 5 creates entries, asks the fallback reader for records the table cannot describe, and
 * groups hard links. Hard-link duplicates are then zeroed, and totals are rolled up bottom-up
 * while children are sorted by size.
 */
using System.Diagnostics;
using System.Linq;
namespace Delve.Core;
internal static class NtfsTreeBuilder
{
    internal static ScanResult Build(
        string volumePath,
        ulong serial,
        Dictionary<ulong, NtfsRecord> records,
        CancellationToken cancellation = default,
        IProgress<ScanProgress>? progress = null,
        ScanExclusions? exclusions = null,
        IFileMetadataReader? fallback = null,
        bool consumeRecords = false)
    {
        // Wraps the dictionary in a record table and runs the main overload. When consumeRecords
        // is set, the caller's dictionary is also cleared once the build returns.
        var result = Build(volumePath, serial, new NtfsRecordTable(records), cancellation, progress,
            exclusions, fallback, consumeRecords);
        if (consumeRecords) records.Clear();
        return result;
    }
    internal static ScanResult Build(
        string volumePath,
        ulong serial,
        NtfsRecordTable records,
        CancellationToken cancellation = default,
        IProgress<ScanProgress>? progress = null,
        ScanExclusions? exclusions = null,
        IFileMetadataReader? fallback = null,
        bool consumeRecords = false,
        string? snapshotWarning = null)
    {
        cancellation.ThrowIfCancellationRequested();
        fallback ??= FileMetadataReader.Instance;
        var extensions = new List<ulong>();
        // Folds every extension record into its base record. The base must exist and must not
        // itself be an extension; otherwise the table is stale. Extensions are removed only after
        // the loop so the table is not changed while its Values are being enumerated.
        foreach (var record in records.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            if (record.BaseReference == 0) continue;
            if (!records.TryGetValue(record.BaseReference, out var baseRecord) ||
                baseRecord.BaseReference != 0)
                throw new InvalidDataException("Stale NTFS extension reference.");
            baseRecord.Merge(record);
            extensions.Add(record.Reference);
        }
        foreach (var reference in extensions) records.Remove(reference);
        var root = records.At(5);
        if (root is null || !root.Directory || !root.HasStandard)
            throw new InvalidDataException("NTFS root metadata is missing.");
        // Maps each parent reference to its (record, name) pairs, with one pair for each distinct
        // hard-link name. The traversal below takes each list out of this map exactly once.
        var children = new Dictionary<ulong, List<(NtfsRecord Record, string Name)>>();
        foreach (var record in records.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // Visit is reset on every record, skipped ones included, because the cycle check below
            // relies on 0 meaning unvisited.
            record.Visit = 0;
            // Skips extensions, references whose low 48 bits are below 16, and records with
            // neither links nor names. A record with links but no names is an error.
            if (record.BaseReference != 0 || (record.Reference & 0xffffffffffff) < 16 ||
                record.Links == 0 && record.Names.Count == 0) continue;
            if (record.Names.Count == 0)
                throw new InvalidDataException("NTFS filename is missing.");
            if (record.Names.Count > 1)
            {
                // Removes repeated (parent, name) pairs, so one name seen twice becomes a single
                // link.
                var names = record.Names.DistinctBy(name => (name.Parent, name.Name)).ToArray();
                record.Names.Clear();
                record.Names.AddRange(names);
            }
            // A directory must have exactly one parent, because the ancestor walk below only
            // follows Names[0].Parent.
            if (record.Directory && record.Names.Count != 1)
                throw new InvalidDataException("Ambiguous NTFS directory parent.");
            // Link count becomes the distinct name count, so Metadata treats a record as
            // hard-linked only when it has two or more distinct names. The checked cast throws if
            // there are more than 65535 names.
            record.Links = checked((ushort)record.Names.Count);
            HashSet<(ulong Parent, string Name)>? seenNames = record.Names.Count > 1 ? [] : null;
            foreach (var name in record.Names)
            {
                if (name.Name == "." || name.Name.Contains(':'))
                    throw new InvalidDataException("Invalid NTFS path component.");
                if (seenNames is not null && !seenNames.Add((name.Parent, name.Name))) continue;
                // The parent must be a base record that is a directory. Otherwise the child would
                // hang under something that is never traversed.
                if (!records.TryGetValue(name.Parent, out var parent) || !parent.Directory ||
                    parent.BaseReference != 0)
                    throw new InvalidDataException("Stale NTFS parent reference.");
                if (!children.TryGetValue(name.Parent, out var list))
                    children[name.Parent] = list = [];
                list.Add((record, name.Name));
            }
        }
        // Visit states: 0 is not yet seen, 1 is on the current ancestor walk, and 2 is known to
        // reach the root. The root starts at 2, so every walk ends there.
        root.Visit = 2;
        var stack = new List<NtfsRecord>();
        foreach (var record in records.Values.Where(
            record => record.BaseReference == 0 && record.Directory && record.Names.Count == 1))
        {
            cancellation.ThrowIfCancellationRequested();
            if (record.Visit == 2) continue;
            stack.Clear();
            var current = record;
            // Climbs parents until it meets a record already proven to reach the root. Meeting a 1
            // means this walk looped back on itself. After a successful walk the whole path is
            // marked 2, so later walks stop early; each directory is climbed past at most once.
            while (current.Visit != 2)
            {
                if (current.Visit == 1) throw new InvalidDataException("Cyclic NTFS directory parents.");
                current.Visit = 1;
                stack.Add(current);
                if (!records.TryGetValue(current.Names[0].Parent, out var parent) || !parent.Directory ||
                    parent.Names.Count != 1) throw new InvalidDataException("Missing NTFS directory ancestor.");
                current = parent;
            }
            foreach (var visited in stack) visited.Visit = 2;
        }
        // The root entry uses volumePath as both its name and its path. It starts partial when a
        // snapshot warning was supplied.
        var rootEntry = new Entry(volumePath, volumePath, true, null) { IsPartial = snapshotWarning is not null };
        Apply(rootEntry, root, serial);
        // From here on only the children map and the root are needed, so the table may be emptied
        // to release it.
        if (consumeRecords) records.Clear();
        var warnings = new List<string>();
        if (snapshotWarning is not null) warnings.Add(snapshotWarning);
        var directories = new List<Entry>();
        var physicalGroups = new Dictionary<FileIdentity, List<Entry>>();
        // Depth-first work stack. Because each directory is added to directories when popped,
        // every directory appears in that list before any of its descendants.
        var pending = new Stack<(Entry Entry, ulong Reference)>();
        pending.Push((rootEntry, root.Reference));
        int files = 0, excluded = 0, completed = 0;
        long logical = 0, lastReport = 0;
        long nativeMetadataTicks = 0;
        int nativeMetadataQueries = 0;
        var nativeQueryKinds = new Dictionary<string, int>();
        Report(ScanPhase.Enumerating, rootEntry, force: true);
        while (pending.TryPop(out var work))
        {
            cancellation.ThrowIfCancellationRequested();
            directories.Add(work.Entry);
            var directoryPath = work.Entry.Path;
            // A directory with no map entry has no children. Capacity is reserved only when no
            // exclusion rules exist, since exclusions could leave fewer children than records.
            if (!children.Remove(work.Reference, out var childRecords))
                childRecords = [];
            else if (exclusions is null || !exclusions.HasRules)
                work.Entry.Children.EnsureCapacity(childRecords.Count);
            foreach (var (record, childName) in childRecords)
            {
                cancellation.ThrowIfCancellationRequested();
                if (exclusions?.ExcludesChild(directoryPath, childName, record.Directory) == true)
                {
                    excluded++;
                    continue;
                }
                var child = new Entry(childName, null, record.Directory, work.Entry);
                try
                {
                    var metadata = Metadata(record, serial);
                    // The first reparse check uses the table metadata; a second check repeats it
                    // after the fallback read, since that read can return different attributes.
                    // Cloud placeholder files are kept, while cloud directories are skipped and
                    // their parent is marked partial.
                    if (record.HasStandard && metadata.ReparseTag.HasValue &&
                        (metadata.Attributes & FileAttributes.ReparsePoint) != 0 &&
                        (record.Directory || !metadata.IsCloudTag))
                    {
                        warnings.Add("Skipped link, junction, or unsupported reparse point: " + child.Path);
                        if (record.Directory && metadata.IsCloudTag)
                            work.Entry.IsPartial = true;
                        continue;
                    }
                    // Allocation is unknown for a file that has no known physical allocation and
                    // is sparse or compressed. A resident, compressed, non-sparse file is the
                    // exception, because Metadata already uses its logical size as its allocation.
                    var allocationUnknown = !record.Directory && !record.PhysicalAllocationKnown &&
                        (!record.ResidentData || (metadata.Attributes & FileAttributes.Compressed) == 0 ||
                         (metadata.Attributes & FileAttributes.SparseFile) != 0) &&
                        (metadata.Attributes & (FileAttributes.SparseFile | FileAttributes.Compressed)) != 0;
                    // Falls back to reading the live file when standard info, file data or the
                    // allocation is missing, or when Offline or either of the two other listed
                    // attribute bits is set.
                    if (!record.HasStandard || !record.Directory && !record.HasData || allocationUnknown ||
                        (metadata.Attributes & (FileAttributes.Offline | (FileAttributes)0x00040000 |
                                                (FileAttributes)0x00400000)) != 0)
                    {
                        // Counts fallback reads by reason. For example, Offline (0x1000) with no
                        // reparse tag is counted as "Special-1000-". The elapsed time is added to
                        // the native timing totals.
                        var query = !record.HasStandard ? "MissingStandard" :
                            !record.Directory && !record.HasData ? "MissingData" :
                            allocationUnknown ? "PhysicalAllocation" :
                            "Special-" + ((uint)metadata.Attributes).ToString("X") +
                            '-' + metadata.ReparseTag?.ToString("X");
                        nativeQueryKinds[query] = nativeQueryKinds.GetValueOrDefault(query) + 1;
                        var measurementStarted = Stopwatch.GetTimestamp();
                        nativeMetadataQueries++;
                        metadata = fallback.Read(record.Directory ?
                            new DirectoryInfo(child.Path) : new FileInfo(child.Path));
                        nativeMetadataTicks += Stopwatch.GetTimestamp() - measurementStarted;
                    }
                    // Metadata from the table always agrees with the record type, so only a
                    // fallback read can trigger this.
                    if ((metadata.Attributes & FileAttributes.Directory) != 0 != record.Directory)
                        throw new InvalidDataException("NTFS entry changed type during the scan.");
                    if ((metadata.Attributes & FileAttributes.ReparsePoint) != 0 &&
                        (record.Directory || !metadata.IsCloudTag))
                    {
                        warnings.Add("Skipped link, junction, or unsupported reparse point: " + child.Path);
                        if (record.Directory && metadata.IsCloudTag)
                            work.Entry.IsPartial = true;
                        continue;
                    }
                    var warning = metadata.Warning;
                    if (warning is not null) warnings.Add(child.Path + ": " + warning);
                    child.Attributes = metadata.Attributes;
                    child.ModifiedUtc = metadata.ModifiedUtc;
                    child.IsCloudPlaceholder = metadata.IsCloudPlaceholder;
                    child.IsHardLink = !record.Directory && metadata.LinkCount > 1;
                    work.Entry.Children.Add(child);
                    if (record.Directory)
                    {
                        pending.Push((child, record.Reference));
                        continue;
                    }
                    // Only files carry sizes here; directory sizes are filled in by the rollup
                    // below. The checked sum throws on overflow instead of wrapping.
                    child.Bytes = metadata.LogicalBytes;
                    child.AllocatedBytes = metadata.AllocatedBytes;
                    child.FileCount = 1;
                    files++;
                    logical = checked(logical + child.Bytes);
                    // Files with several links are grouped by volume serial and record reference,
                    // so every path of the same file ends up in one group.
                    if (metadata.LinkCount > 1 &&
                        metadata.Identity is FileIdentity identity)
                    {
                        if (!physicalGroups.TryGetValue(identity, out var group))
                            physicalGroups[identity] = group = new(2);
                        group.Add(child);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    if (ex is InvalidDataException) throw;
                    work.Entry.IsPartial = true;
                    warnings.Add(child.Path + ": " + ex.Message);
                }
                Report(ScanPhase.Enumerating, child);
            }
            completed++;
            Report(ScanPhase.Enumerating, work.Entry);
        }
        Report(ScanPhase.HardLinkAccounting, rootEntry, force: true);
        // Within each group, the path that sorts first ordinally keeps the first reported
        // allocation. Every other path gets zero unique and allocated bytes but keeps its logical
        // Bytes. For example, links /a/x and /b/x of a 4096-byte allocation leave /a/x at 4096 and
        // /b/x at 0.
        foreach (var group in physicalGroups.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            group.Sort((a, b) => string.Compare(a.Path, b.Path, StringComparison.Ordinal));
            var reportedAllocation = group.Select(entry => entry.AllocatedBytes).FirstOrDefault(value => value.HasValue);
            if (reportedAllocation.HasValue)
                group[0].AllocatedBytes = reportedAllocation;
            for (int i = 1; i < group.Count; i++)
            {
                group[i].UniqueBytes = 0;
                group[i].AllocatedBytes = 0;
                group[i].IsSecondaryHardLink = true;
            }
            Report(ScanPhase.HardLinkAccounting, rootEntry);
        }
        Report(ScanPhase.Rollup, rootEntry, force: true);
        // Reverse order visits every directory after all of its subdirectories, so child totals
        // are final before they are summed.
        for (int i = directories.Count - 1; i >= 0; i--)
        {
            cancellation.ThrowIfCancellationRequested();
            var entry = directories[i];
            long bytes = 0, unique = 0, allocated = 0;
            int total = 0;
            bool complete = !entry.IsPartial;
            foreach (var child in entry.Children)
            {
                cancellation.ThrowIfCancellationRequested();
                bytes = checked(bytes + child.Bytes);
                unique = checked(unique + child.UniqueBytes);
                total = checked(total + child.FileCount);
                // One child with unknown allocation makes the parent's allocation unknown. Partial
                // state also spreads upward, which can null out allocations all the way to the
                // root.
                if (child.AllocatedBytes is { } childAllocated)
                    allocated = checked(allocated + childAllocated);
                else complete = false;
                entry.IsPartial |= child.IsPartial;
            }
            entry.Bytes = bytes;
            entry.UniqueBytes = unique;
            entry.FileCount = total;
            entry.AllocatedBytes = complete && !entry.IsPartial ? allocated : null;
            // Largest first, with ties broken by ordinal name. For example, children of 10 "b", 10
            // "a" and 20 "c" sort as c, a, b.
            entry.Children.Sort((a, b) =>
            {
                var comparison = b.Bytes.CompareTo(a.Bytes);
                return comparison != 0 ? comparison :
                    StringComparer.Ordinal.Compare(a.Name, b.Name);
            });
            Report(ScanPhase.Rollup, entry);
        }
        // When the root's allocation is unknown, every descendant switches to logical sizes so the
        // whole tree uses one consistent measure.
        if (rootEntry.AllocatedBytes is null)
            foreach (var descendant in rootEntry.Descendants())
            {
                cancellation.ThrowIfCancellationRequested();
                descendant.UseLogicalMetric = true;
            }
        if (!consumeRecords) Report(ScanPhase.Complete, rootEntry, force: true);
        return new ScanResult(rootEntry, warnings, excluded)
        {
            Backend = ScanBackend.NtfsFileTable,
            NativeMetadataQueries = nativeMetadataQueries,
            NativeMetadataMilliseconds = nativeMetadataTicks * 1000d / Stopwatch.Frequency,
            NativeQueryKinds = nativeQueryKinds
        };
        // Converts a table record into the same shape the fallback reader returns. Directories
        // report zero sizes. Resident compressed files report their logical size as allocated. An
        // identity is created only for records with more than one link.
        static FileMetadata Metadata(NtfsRecord record, ulong serial)
        {
            var attributes = record.Attributes |
                (record.Directory ? FileAttributes.Directory : 0);
            return new(record.Directory ? 0 : record.Logical, record.Directory ? 0 :
                record.ResidentData && (record.Attributes & FileAttributes.Compressed) != 0 ? record.Logical : record.Allocated, attributes,
                record.Modified, record.Links > 1 ? new FileIdentity(serial, record.Reference) : null,
                record.Links, record.ReparseTag);
        }
        static void Apply(Entry entry, NtfsRecord record, ulong serial)
        {
            var metadata = Metadata(record, serial);
            entry.Attributes = metadata.Attributes;
            entry.ModifiedUtc = metadata.ModifiedUtc;
        }
        // Progress reports are throttled to one per 100 ms unless forced; lastReport starting at 0
        // lets the first report through. Cancellation is checked both before and after the
        // callback, so a cancel raised inside the handler stops the scan at once.
        void Report(ScanPhase phase, Entry entry, bool force = false)
        {
            cancellation.ThrowIfCancellationRequested();
            if (progress is null) return;
            var now = Stopwatch.GetTimestamp();
            if (force || Stopwatch.GetElapsedTime(lastReport, now).TotalMilliseconds >= 100)
            {
                lastReport = now;
                progress.Report(new ScanProgress(files, entry.Path, phase, completed,
                    pending.Count, logical, warnings.Count, excluded));
            }
            cancellation.ThrowIfCancellationRequested();
        }
    }
}
