/*
 * Records one diagnostic event with its time, kind, and app and OS versions, plus optional error
 * and scan details and scan samples.
 */
using System;
using System.Collections.Generic;

namespace Delve.Core;

/// <summary>
/// Every parameter after OsVersion defaults to null, so callers may leave any of them out.
/// </summary>
public sealed record DiagnosticEvent(
    DateTimeOffset At,
    DiagnosticEventKind Kind,
    string AppVersion,
    string OsVersion,
    string? ErrorType = null,
    long? Files = null,
    long? LogicalBytes = null,
    long? AllocatedBytes = null,
    int? Warnings = null,
    Guid? ScanId = null,
    DateTimeOffset? ScanStartedAt = null,
    IReadOnlyList<DiagnosticScanSample>? Samples = null);
