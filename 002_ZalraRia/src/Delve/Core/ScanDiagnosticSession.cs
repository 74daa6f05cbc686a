using System.Diagnostics;

namespace Delve.Core;

/// <summary>
/// Follows one scan in the diagnostics journal: a report opened when the scan starts, a sample
/// of its counters and the process's resources every few seconds, and the kind it ended with.
/// A sample whose counters did not move since the last one is marked NoProgressObserved.
/// </summary>
public sealed class ScanDiagnosticSession : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
    private readonly DiagnosticsJournal journal;
    private readonly TimeProvider clock;
    private readonly Func<DiagnosticResourceSample> reader;
    private readonly Guid id = Guid.NewGuid();
    private readonly object gate = new();
    private readonly ITimer? timer;
    private ScanProgress latest = new(0, "", ScanPhase.Enumerating, 0, 0, 0, 0, 0);
    private DiagnosticScanSample? last;
    private bool finished;

    internal ScanDiagnosticSession(DiagnosticsJournal journal, TimeProvider clock, Func<DiagnosticResourceSample>? reader, bool periodic)
    {
        this.journal = journal;
        this.clock = clock;
        this.reader = reader ?? ProcessResources;
        journal.StartScan(id, last = Sample());
        if (periodic) timer = clock.CreateTimer(_ => Update(null, null, null), null, Interval, Interval);
    }

    /// <summary>Keeps the latest progress; it is written with the next sample.</summary>
    public void Report(ScanProgress progress)
    {
        lock (gate) latest = progress;
    }

    public void Complete(ScanResult result)
    {
        lock (gate)
            latest = latest with
            {
                Files = result.Root.FileCount, Phase = ScanPhase.Complete, PendingDirectories = 0,
                LogicalBytesSoFar = result.Root.Bytes, Warnings = result.Warnings.Count, ExcludedPaths = result.ExcludedPaths
            };
        Update(DiagnosticEventKind.ScanCompleted, null, result.Root.AllocatedBytes);
    }

    public void Cancel() => Update(DiagnosticEventKind.ScanCancelled, null, null);

    public void Fail(Exception error) => Update(DiagnosticEventKind.ScanFailed, error, null);

    public void Dispose() => timer?.Dispose();

    private void Update(DiagnosticEventKind? terminal, Exception? error, long? allocatedBytes)
    {
        lock (gate)
        {
            // After the terminal kind is written, timer ticks and repeated endings change nothing.
            if (finished) return;
            finished = terminal is not null;
            var sample = Sample();
            journal.UpdateScan(id, sample, terminal, error, allocatedBytes);
            last = sample;
        }
        if (terminal is not null) Dispose();
    }

    private DiagnosticScanSample Sample()
    {
        var resources = reader();
        var progress = latest;
        var unchanged = last is { } previous && previous.Phase == progress.Phase && previous.Files == progress.Files
            && previous.Directories == progress.Directories && previous.LogicalBytes == progress.LogicalBytesSoFar;
        return new(clock.GetUtcNow(), progress.Phase, progress.Files, progress.Directories, progress.PendingDirectories,
            progress.LogicalBytesSoFar, progress.Warnings, progress.ExcludedPaths, resources.WorkingSetBytes,
            resources.PrivateBytes, resources.ManagedBytes, resources.ProcessCpuMilliseconds, unchanged);
    }

    private static DiagnosticResourceSample ProcessResources()
    {
        using var process = Process.GetCurrentProcess();
        return new(process.WorkingSet64, process.PrivateMemorySize64, GC.GetTotalMemory(false),
            (long)process.TotalProcessorTime.TotalMilliseconds);
    }
}

public sealed partial class DiagnosticsJournal
{
    /// <summary>A scan's own report, opened by StartScan; cancel requests carry a ScanId but no start time.</summary>
    private static bool IsScanReport(DiagnosticEvent entry) => entry.ScanId is not null && entry.ScanStartedAt is not null;
}
