/*
 * Keeps a bounded history of diagnostic events and per-scan progress reports in memory and in a
 * JSON file, reloading it on construction and rewriting the whole file after each change. The
 * constructor reads the file under a size cap, drops unusable entries, sanitizes the rest, and
 * marks scan reports still in progress as interrupted. Record, StartScan and UpdateScan change the
 * shared event list under one lock and then call Persist. Persist trims by count, by scan-report
 * count and by serialized size, then replaces the file through a temporary file. ExportArchive
 * writes a zip holding a summary and a copy of the history.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace Delve.Core;

public sealed partial class DiagnosticsJournal
{
    public const int MaximumEvents = 100;
    public const int MaximumScanReports = 24;
    public const int MaximumSamplesPerScan = 20;
    /// <summary>
    /// The same 262,144-byte cap applies when reading the file and when writing it.
    /// </summary>
    private const int MaximumFileBytes = 256 * 1024;
    /// <summary>
    /// Enums are stored by name, and loading uses the same options, so renamed enum members will
    /// not load from older files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters =
        {
            new System.Text.Json.Serialization.JsonStringEnumConverter<DiagnosticEventKind>(),
            new System.Text.Json.Serialization.JsonStringEnumConverter<ScanPhase>()
        }
    };

    /// <summary>
    /// Guards events in Record, StartScan, UpdateScan and Snapshot; Persist runs with it held,
    /// except when the constructor calls it.
    /// </summary>
    private readonly object gate = new();
    private readonly List<DiagnosticEvent> events = new();
    /// <summary>
    /// When null, the journal lives only in memory, because Persist returns before any file work.
    /// </summary>
    private readonly string path;
    private readonly TimeProvider clock;

    public string AppVersion { get; }
    public string OsVersion { get; }

    public DiagnosticsJournal(string path, string appVersion, string osVersion, TimeProvider? clock = null)
    {
        this.path = path;
        this.clock = clock ?? TimeProvider.System;
        AppVersion = VersionText(appVersion);
        OsVersion = VersionText(osVersion);
        if (path is null)
        {
            return;
        }

        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            // The sharing flags let other handles write, replace or delete the file while it is
            // being read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // An oversized file is rejected before reading, leaving the history empty.
            if (stream.Length > MaximumFileBytes)
            {
                return;
            }
            using var bounded = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            // Each read is limited so that at most cap + 1 bytes are ever buffered; a file that
            // grew after the Length check then still trips the check below.
            while ((read = stream.Read(buffer, 0, Math.Min(buffer.Length, (MaximumFileBytes + 1) - (int)bounded.Length))) > 0)
            {
                bounded.Write(buffer, 0, read);
                if (bounded.Length > MaximumFileBytes)
                {
                    // This return leaves the constructor, so the interruption handling below is
                    // skipped and the file is not rewritten until the next change.
                    return;
                }
            }

            // A JSON null literal yields an empty array instead of failing.
            var loaded = JsonSerializer.Deserialize<DiagnosticEvent[]>(bounded.ToArray(), Json) ?? Array.Empty<DiagnosticEvent>();
            // Null entries and undefined kinds are dropped before keeping the newest 100, so bad
            // entries do not take up slots.
            events.AddRange(loaded
                .Where(entry => entry is not null && Enum.IsDefined(entry.Kind))
                .TakeLast(MaximumEvents)
                .Select(Sanitize));
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException or System.Security.SecurityException)
        {
            // A partial load is discarded, and the constructor continues with an empty history.
            events.Clear();
        }

        // This is captured before the loop below, so its Kind still shows ScanProgress if the
        // previous run stopped mid-scan.
        var lastScanEvent = events.LastOrDefault(entry => entry.Kind is DiagnosticEventKind.ScanProgress or DiagnosticEventKind.AccessError
            or DiagnosticEventKind.FileError or DiagnosticEventKind.Cancellation or DiagnosticEventKind.ScanInterrupted);
        var convertedAnyInterruption = false;
        // A ScanProgress entry with an id is a report that the previous process never finished; it
        // becomes ScanInterrupted and keeps its samples.
        for (var index = 0; index < events.Count; index++)
        {
            var entry = events[index];
            if (entry is not null && entry.Kind == DiagnosticEventKind.ScanProgress && entry.ScanId is not null)
            {
                events[index] = entry with { Kind = DiagnosticEventKind.ScanInterrupted };
                convertedAnyInterruption = true;
            }
        }
        // A trailing ScanProgress without an id gets a new ScanInterrupted event; Record also
        // persists, so no second write is needed.
        if (lastScanEvent?.Kind == DiagnosticEventKind.ScanProgress && lastScanEvent.ScanId is null)
        {
            Record(DiagnosticEventKind.ScanInterrupted);
        }
        else if (convertedAnyInterruption || events.Count(IsScanReport) > MaximumScanReports)
        {
            // The file is rewritten only when something changed or scan reports exceed 24, so a
            // plain open does not touch it.
            Persist();
        }
    }

    public void Record(DiagnosticEventKind kind, Exception? error = null, long? files = null, long? logicalBytes = null, long? allocatedBytes = null, int? warnings = null)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        lock (gate)
        {
            var openIds = events.Where(entry => entry.Kind is DiagnosticEventKind.ScanProgress && entry.ScanId is not null).ToArray();
            // A cancel request or acknowledgement is tied to the open scan only when exactly one
            // is open; with zero or several, the id stays null.
            var scanId = kind is DiagnosticEventKind.ScanCancelRequested or DiagnosticEventKind.CancelAcknowledged && openIds.Length == 1 ? openIds[0].ScanId : null;
            // Only the exception's full type name is stored, never its message.
            events.Add(Sanitize(new DiagnosticEvent(
                clock.GetUtcNow(), kind, AppVersion, OsVersion, error?.GetType().FullName, files, logicalBytes, allocatedBytes, warnings, scanId)));
            Persist();
        }
    }

    public ScanDiagnosticSession BeginScan(
        Func<DiagnosticResourceSample>? resourceReader = null,
        bool periodicSampling = true)
    {
        return new ScanDiagnosticSession(this, clock, resourceReader, periodicSampling);
    }

    /// <summary>
    /// Adds an open ScanProgress report whose start time and first sample come from the initial
    /// sample.
    /// </summary>
    internal void StartScan(Guid id, DiagnosticScanSample initial)
    {
        lock (gate)
        {
            events.Add(Sanitize(new DiagnosticEvent(
                initial.At,
                DiagnosticEventKind.ScanProgress,
                AppVersion,
                OsVersion,
                null,
                initial.Files,
                initial.LogicalBytes,
                null,
                initial.Warnings,
                id,
                initial.At,
                new[] { initial })));
            Persist();
        }
    }

    internal bool UpdateScan(
        Guid id,
        DiagnosticScanSample sample,
        DiagnosticEventKind? terminal = null,
        Exception? error = null,
        long? allocatedBytes = null)
    {
        lock (gate)
        {
            var index = events.FindIndex(entry => entry.ScanId == id && IsScanReport(entry));
            // Returns false when no report has this id or it already has a terminal kind, so a
            // report closes only once.
            if (index < 0 || events[index].Kind != DiagnosticEventKind.ScanProgress)
            {
                return false;
            }
            var existing = events[index];
            // ErrorType and AllocatedBytes are replaced on every update, so omitting them clears
            // earlier values; samples are appended and cut to the newest 20, so a 21st drops the
            // oldest.
            events[index] = Sanitize(existing with
            {
                At = sample.At,
                Kind = terminal ?? existing.Kind,
                ErrorType = error?.GetType().FullName,
                Files = sample.Files,
                LogicalBytes = sample.LogicalBytes,
                AllocatedBytes = allocatedBytes,
                Warnings = sample.Warnings,
                Samples = (existing.Samples ?? Array.Empty<DiagnosticScanSample>())
                    .Append(sample)
                    .TakeLast(MaximumSamplesPerScan)
                    .ToArray()
            });
            Persist();
            return true;
        }
    }

    public IReadOnlyList<DiagnosticEvent> Snapshot()
    {
        lock (gate)
        {
            // Returns a copy, so callers can enumerate without holding the lock.
            return Array.AsReadOnly(events.ToArray());
        }
    }

    public void ExportArchive(Stream destination, DiagnosticScanSummary? current = null)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // leaveOpen leaves the stream to the caller; the zip directory is written when the archive
        // is disposed at the end of this method.
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create, leaveOpen: true);
        // With no current summary, every field is null; negative values are also turned into null.
        var summary = new
        {
            Application = "Delve",
            AppVersion,
            OsVersion,
            Scope = "Memory and cumulative CPU samples describe the Delve process. NoProgressObserved means unchanged counters, not a confirmed deadlock.",
            Current = new DiagnosticScanSummary(
                Nonnegative(current?.Files), Nonnegative(current?.LogicalBytes), Nonnegative(current?.AllocatedBytes),
                current?.Warnings is >= 0 and var warnings ? warnings : null)
        };
        using (var stream = archive.CreateEntry("summary.json", CompressionLevel.Optimal).Open())
        {
            JsonSerializer.Serialize(stream, summary, Json);
        }
        using (var stream = archive.CreateEntry("history.json", CompressionLevel.Optimal).Open())
        {
            // Snapshot takes the lock on its own, so the history reflects the moment this entry is
            // written.
            JsonSerializer.Serialize(stream, Snapshot(), Json);
        }
    }

    /// <summary>
    /// The trims run in order: total count, then scan reports, then size, so the written file meets
    /// all three caps.
    /// </summary>
    private void Persist()
    {
        if (events.Count > MaximumEvents)
        {
            events.RemoveRange(0, events.Count - MaximumEvents);
        }
        var scanReportCount = events.Count(IsScanReport);
        // Removes the oldest scan reports first and skips other events; for example, 26 reports
        // lose the first two.
        for (var index = 0; scanReportCount > MaximumScanReports && index < events.Count;)
        {
            if (IsScanReport(events[index]))
            {
                events.RemoveAt(index);
                scanReportCount -= 1;
            }
            else
            {
                index += 1;
            }
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(events, Json);
        // Drops the oldest events one at a time until the JSON fits, but always keeps at least
        // one, even if it alone is too large.
        while (bytes.Length > MaximumFileBytes && events.Count > 1)
        {
            events.RemoveAt(0);
            bytes = JsonSerializer.SerializeToUtf8Bytes(events, Json);
        }
        // Trimming still applies to the in-memory list when there is no file.
        if (path is null)
        {
            return;
        }
        string? temporary = null;
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            Directory.CreateDirectory(directory);
            // The temporary file sits in the target directory, so the move replaces the file in
            // one step and readers never see a half-written one.
            temporary = Path.Combine(directory, ".diagnostics-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Diagnostics storage must not make file cleanup or scanning unsafe or unresponsive.
        }
        finally
        {
            // After a successful move the temporary file is gone; this delete handles a write that
            // failed partway.
            if (temporary is not null)
            {
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Converts times to UTC, replaces invalid version and type text, turns negative counts into
    /// null and drops null samples.
    /// </summary>
    private static DiagnosticEvent Sanitize(DiagnosticEvent entry) => entry with
    {
        At = entry.At.ToUniversalTime(),
        AppVersion = VersionText(entry.AppVersion),
        OsVersion = VersionText(entry.OsVersion),
        ErrorType = TypeText(entry.ErrorType),
        Files = Nonnegative(entry.Files),
        LogicalBytes = Nonnegative(entry.LogicalBytes),
        AllocatedBytes = Nonnegative(entry.AllocatedBytes),
        Warnings = entry.Warnings is >= 0 and var warnings ? warnings : null,
        ScanStartedAt = entry.ScanStartedAt?.ToUniversalTime(),
        Samples = entry.Samples is null ? null : Array.AsReadOnly(entry.Samples.Where(sample => sample is not null).TakeLast(MaximumSamplesPerScan).Select(SanitizeSample).ToArray())
    };

    /// <summary>
    /// An undefined phase becomes Enumerating; required counts are clamped to zero, while optional
    /// process figures become null.
    /// </summary>
    private static DiagnosticScanSample SanitizeSample(DiagnosticScanSample sample) => sample with
    {
        At = sample.At.ToUniversalTime(),
        Phase = Enum.IsDefined(sample.Phase) ? sample.Phase : ScanPhase.Enumerating,
        Files = Math.Max(0, sample.Files),
        Directories = Math.Max(0, sample.Directories),
        PendingDirectories = Math.Max(0, sample.PendingDirectories),
        LogicalBytes = Math.Max(0, sample.LogicalBytes),
        Warnings = Math.Max(0, sample.Warnings),
        ExcludedPaths = Math.Max(0, sample.ExcludedPaths),
        WorkingSetBytes = Nonnegative(sample.WorkingSetBytes),
        PrivateBytes = Nonnegative(sample.PrivateBytes),
        ManagedBytes = Nonnegative(sample.ManagedBytes),
        ProcessCpuMilliseconds = Nonnegative(sample.ProcessCpuMilliseconds)
    };

    /// <summary>
    /// For example, -5 becomes null, while 0 and null pass through unchanged.
    /// </summary>
    private static long? Nonnegative(long? value) => value is >= 0 ? value : null;

    /// <summary>
    /// Accepts 1 to 160 characters drawn from ASCII letters, digits and " .()-+_#"; null, empty or
    /// anything else becomes "Unavailable".
    /// </summary>
    private static string VersionText(string? value) => value is { Length: > 0 and <= 160 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || " .()-+_#".Contains(character)) ? value : "Unavailable";

    /// <summary>
    /// Null stays null, meaning no error; "System.IO.IOException" passes, but a generic type name
    /// containing brackets fails and becomes "System.Exception".
    /// </summary>
    private static string? TypeText(string? value) => value is null ? null :
        value is { Length: > 0 and <= 160 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || "._+`".Contains(character)) ? value : "System.Exception";
}
