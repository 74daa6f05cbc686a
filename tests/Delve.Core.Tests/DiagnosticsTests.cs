/*
 * Tests DiagnosticsJournal, which keeps a history of diagnostic events in a JSON file. The journal
 * is built with a fixed clock, an app version and an OS string. Scan sessions opened with
 * BeginScan write one report when they end. A session that was never ended is turned into an
 * interrupted report when the journal is opened again. ExportArchive writes a zip holding a
 * summary and the history. Several tests open a second journal on the same file to show that
 * events were persisted.
 */
using System.IO.Compression;
using System.Text.Json;
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("delve-diagnostics-").FullName;
    private readonly Clock clock = new() { Now = new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero) };
    /// <summary>
    /// Each Journal() call opens a new instance on this one file, so a later instance reads what an
    /// earlier one saved.
    /// </summary>
    private string JournalPath => Path.Combine(folder, "diagnostics.json");

    public void Dispose() => Directory.Delete(folder, true);

    private DiagnosticsJournal Journal() => new(JournalPath, "1.4.2", "Test OS 1.0", clock);

    /// <summary>
    /// The four sample values. The third, 300, comes back as a sample's ManagedBytes.
    /// </summary>
    private static DiagnosticResourceSample Resources() => new(100, 200, 300, 400);

    [Fact]
    public void ExportHoldsTheSummaryAndTheHistory()
    {
        var journal = Journal();
        // Only the exception's type name may reach the history; its message "private detail" must
        // not.
        journal.Record(DiagnosticEventKind.UnhandledException, new InvalidOperationException("private detail"));
        using var archive = new MemoryStream();

        // The negative third value comes out in the summary as a JSON null AllocatedBytes, as
        // checked below.
        journal.ExportArchive(archive, new DiagnosticScanSummary(12, 3400, -1, 2));

        // ToArray copies all the bytes whatever the stream position, so the zip reader starts from
        // the beginning.
        using var zip = new ZipArchive(new MemoryStream(archive.ToArray()));
        Assert.Equal(["summary.json", "history.json"], zip.Entries.Select(entry => entry.FullName));
        using var summary = JsonDocument.Parse(zip.GetEntry("summary.json")!.Open());
        var current = summary.RootElement.GetProperty("Current");
        Assert.Equal((12, JsonValueKind.Null), (current.GetProperty("Files").GetInt32(), current.GetProperty("AllocatedBytes").ValueKind));
        Assert.Equal("1.4.2", summary.RootElement.GetProperty("AppVersion").GetString());
        var history = new StreamReader(zip.GetEntry("history.json")!.Open()).ReadToEnd();
        Assert.Contains("\"UnhandledException\"", history);
        Assert.Contains("System.InvalidOperationException", history);
        Assert.DoesNotContain("private detail", history);
    }

    [Fact]
    public void ScanSessionWritesOneReportWithSamplesAndItsEnding()
    {
        var journal = Journal();
        // With periodic sampling off, samples come only from Report and from the ending, which
        // gives two.
        using var session = journal.BeginScan(Resources, periodicSampling: false);
        session.Report(new ScanProgress(5, "/data", ScanPhase.Enumerating, 2, 1, 500, 0, 0));
        var root = new Entry("data", "/data") { Bytes = 900, AllocatedBytes = 4096, FileCount = 9 };
        // ScanResult's last value, 3, appears as ExcludedPaths on the final sample, which has the
        // Complete phase. The single warning gives Warnings = 1.
        session.Complete(new ScanResult(root, ["one warning"], 3));
        // Fail after Complete adds no second report.
        session.Fail(new IOException());

        var report = Assert.Single(Journal().Snapshot());
        Assert.Equal(DiagnosticEventKind.ScanCompleted, report.Kind);
        // Files, bytes and allocated bytes are read from the root entry: 9, 900 and 4096.
        Assert.Equal((9L, 900L, 4096L, 1), (report.Files, report.LogicalBytes, report.AllocatedBytes, report.Warnings));
        Assert.Equal(2, report.Samples!.Count);
        Assert.Equal((ScanPhase.Complete, 3, 300L), (report.Samples[1].Phase, report.Samples[1].ExcludedPaths, report.Samples[1].ManagedBytes));
    }

    [Fact]
    public void ACancelRequestNamesTheOneOpenScan()
    {
        var journal = Journal();
        using var first = journal.BeginScan(Resources, periodicSampling: false);
        journal.Record(DiagnosticEventKind.ScanCancelRequested);
        first.Cancel();
        using var second = journal.BeginScan(Resources, periodicSampling: false);
        journal.Record(DiagnosticEventKind.ScanCancelRequested);

        // Four events in two pairs: each cancel request shares a non-null ScanId with the scan
        // that was open when it was recorded.
        var events = journal.Snapshot();
        Assert.Equal(events[0].ScanId, events[1].ScanId);
        Assert.NotNull(events[3].ScanId);
        Assert.Equal(events[2].ScanId, events[3].ScanId);
    }

    [Fact]
    public void ScanLeftOpenIsMarkedInterruptedOnTheNextStart()
    {
        // The session is neither ended nor disposed, so the file is left with an open scan.
        Journal().BeginScan(Resources, periodicSampling: false).Report(new ScanProgress(1, "/x", ScanPhase.Enumerating, 0, 0, 0, 0, 0));

        var reloaded = Journal();

        Assert.Equal(DiagnosticEventKind.ScanInterrupted, Assert.Single(reloaded.Snapshot()).Kind);
        // After MaximumScanReports + 5 scans, the count is capped at MaximumScanReports.
        for (var scan = 0; scan < DiagnosticsJournal.MaximumScanReports + 5; scan++)
            reloaded.BeginScan(Resources, false).Cancel();
        Assert.Equal(DiagnosticsJournal.MaximumScanReports, reloaded.Snapshot().Count);
    }
}
