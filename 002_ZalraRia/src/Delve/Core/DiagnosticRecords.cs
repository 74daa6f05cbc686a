/*
 * Immutable records hold process resource readings and a timestamped snapshot of scan counters
 * combined with those same readings.
 */
namespace Delve.Core;

/// <summary>
/// All four readings default to null, so any unavailable measurement is simply omitted.
/// </summary>
public sealed record DiagnosticResourceSample(
    long? WorkingSetBytes = null,
    long? PrivateBytes = null,
    long? ManagedBytes = null,
    long? ProcessCpuMilliseconds = null);

/// <summary>
/// Holds the resource readings as flat fields, not a nested sample; NoProgressObserved defaults to
/// false.
/// </summary>
public sealed record DiagnosticScanSample(
    DateTimeOffset At,
    ScanPhase Phase,
    long Files,
    int Directories,
    int PendingDirectories,
    long LogicalBytes,
    int Warnings,
    int ExcludedPaths,
    long? WorkingSetBytes,
    long? PrivateBytes,
    long? ManagedBytes,
    long? ProcessCpuMilliseconds,
    bool NoProgressObserved = false);
