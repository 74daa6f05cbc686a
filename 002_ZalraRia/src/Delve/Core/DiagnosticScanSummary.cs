/*
 * Holds optional scan totals, each left null when not given.
 */
namespace Delve.Core;

public sealed record DiagnosticScanSummary(
    long? Files = null,
    long? LogicalBytes = null,
    long? AllocatedBytes = null,
    int? Warnings = null);
