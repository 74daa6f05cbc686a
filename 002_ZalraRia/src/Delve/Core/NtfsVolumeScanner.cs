using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using static Delve.Core.NtfsRecordParser;

namespace Delve.Core;

/// <summary>
/// The fast path for a whole NTFS drive on Windows: opens the volume, reads its file table
/// through the table's own data runs and builds the tree from the records. Any failure returns
/// false with a reason, and the caller walks the folders instead.
/// </summary>
internal static class NtfsVolumeScanner
{
    private const int BatchBytes = 1 << 20;

    public static bool TryScan(string path, CancellationToken cancellation, IProgress<ScanProgress>? progress,
        ScanExclusions? exclusions, out ScanResult result, out string? fallbackReason)
    {
        result = null!;
        fallbackReason = null;
        var root = Path.GetFullPath(path);
        try
        {
            NtfsRecordTable records;
            ulong serial;
            // The volume handle is closed before the tree is built; the builder reads no more
            // from it.
            using (var volume = File.OpenHandle(@"\\.\" + root[..2], FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                (records, serial) = ReadFileTable(volume, root, cancellation, progress);
            result = NtfsTreeBuilder.Build(root, serial, records, cancellation, progress, exclusions, consumeRecords: true);
            progress?.Report(new ScanProgress(result.Root.FileCount, root, ScanPhase.Complete,
                result.Root.Descendants().Count(entry => entry.IsDirectory), 0, result.Root.Bytes, result.Warnings.Count, result.ExcludedPaths));
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            fallbackReason = "Reading the drive's file table needs administrator access.";
        }
        catch (Exception error) when (error is IOException or InvalidDataException or OverflowException or NotSupportedException or ArgumentException)
        {
            fallbackReason = "The drive's file table could not be read: " + error.Message;
        }
        return false;
    }

    private static (NtfsRecordTable Records, ulong Serial) ReadFileTable(SafeFileHandle volume, string root,
        CancellationToken cancellation, IProgress<ScanProgress>? progress)
    {
        // 4096 bytes are a whole number of sectors for both 512-byte and 4K-sector drives.
        var boot = new byte[4096];
        ReadAt(volume, boot, 0);
        if (!boot.AsSpan(3, 8).SequenceEqual("NTFS    "u8))
            throw new InvalidDataException("The drive is not formatted with NTFS.");
        int sectorSize = U16(boot, 11), sectorsPerCluster = boot[13] <= 0x80 ? boot[13] : 1 << (256 - boot[13]);
        var cluster = sectorSize * sectorsPerCluster;
        // A positive count is clusters per record; a negative one n means 2^-n bytes.
        var recordSize = (sbyte)boot[64] > 0 ? (sbyte)boot[64] * cluster : 1 << -(sbyte)boot[64];
        if (sectorSize < 512 || cluster <= 0 || recordSize < 512 || recordSize % 512 != 0)
            throw new InvalidDataException("Unsupported NTFS geometry.");

        // Record 0 is the file table's own record; its data runs say where the rest of it lies.
        var first = new byte[Math.Max(recordSize, cluster)];
        ReadAt(volume, first, I64(boot, 48) * cluster);
        var table = Parse(first.AsSpan(0, recordSize), 0, sectorSize, mappings: true)
            ?? throw new InvalidDataException("The NTFS file table record is missing.");
        // A very fragmented file table lists further records that hold the rest of its runs.
        if (table.AttributeList is not null || table.ListRuns is not null)
        {
            var list = table.AttributeList;
            if (list is null)
            {
                var runs = table.ListRuns!.OrderBy(run => run.Vcn).ToList();
                var buffer = new byte[RoundUp(table.ListLength, cluster)];
                ReadVirtual(volume, runs, cluster, 0, buffer);
                list = buffer[..(int)table.ListLength];
            }
            var record = new byte[RoundUp(recordSize, cluster)];
            foreach (var reference in AttributeReferences(list).Distinct())
            {
                var number = reference & 0xffff_ffff_ffff;
                if (number == 0) continue;
                ReadVirtual(volume, (table.DataRuns ?? []).OrderBy(run => run.Vcn).ToList(), cluster, (long)number * recordSize, record);
                if (Parse(record.AsSpan(0, recordSize), number, sectorSize, mappings: true) is { } extension)
                    table.Merge(extension);
            }
        }
        var extents = (table.DataRuns ?? throw new InvalidDataException("The NTFS file table has no data runs."))
            .OrderBy(run => run.Vcn).ToList();
        var count = checked((int)(table.Logical / recordSize));
        var records = new NtfsRecordTable(count);
        var batch = new byte[RoundUp(Math.Max(BatchBytes, recordSize), cluster)];
        long lastReport = 0;
        for (var start = 0; start < count; start += batch.Length / recordSize)
        {
            cancellation.ThrowIfCancellationRequested();
            ReadVirtual(volume, extents, cluster, (long)start * recordSize, batch);
            for (var index = 0; index < batch.Length / recordSize && start + index < count; index++)
                if (Parse(batch.AsSpan(index * recordSize, recordSize), (ulong)(start + index), sectorSize) is { } parsed)
                    records.Add(parsed);
            if (progress is not null && Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds >= 100)
            {
                lastReport = Stopwatch.GetTimestamp();
                progress.Report(new ScanProgress(start, root, ScanPhase.ReadingMetadata, 0, 0, 0, 0, 0));
            }
        }
        return (records, U64(boot, 72));
    }

    /// <summary>Reads from the file table's own byte offsets, mapped through its runs; sparse or unmapped parts read as zeros.</summary>
    private static void ReadVirtual(SafeFileHandle volume, List<NtfsExtent> runs, int cluster, long offset, Span<byte> buffer)
    {
        var done = 0;
        foreach (var run in runs)
        {
            long from = offset + done, runStart = run.Vcn * cluster, runEnd = (run.Vcn + run.Clusters) * cluster;
            if (done == buffer.Length || from < runStart) break;
            if (from >= runEnd) continue;
            var piece = buffer.Slice(done, (int)Math.Min(buffer.Length - done, runEnd - from));
            if (run.Lcn < 0) piece.Clear();
            else ReadAt(volume, piece, run.Lcn * cluster + (from - runStart));
            done += piece.Length;
        }
        buffer[done..].Clear();
    }

    private static void ReadAt(SafeFileHandle volume, Span<byte> buffer, long offset)
    {
        for (var done = 0; done < buffer.Length; )
        {
            var read = RandomAccess.Read(volume, buffer[done..], offset + done);
            if (read == 0) throw new EndOfStreamException("The drive ended inside its file table.");
            done += read;
        }
    }

    private static int RoundUp(long value, int unit) => checked((int)((value + unit - 1) / unit * unit));
}
