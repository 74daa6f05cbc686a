/*
 * Records hold a cleanup's recycled items and failures, an undo's restored strings and failures,
 * and cancellation flags.
 */
namespace Delve.Core;

public sealed record CleanupResult(
    IReadOnlyList<CleanupItem> Recycled,
    IReadOnlyList<CleanupFailure> Failures,
    CleanupUndoBatch? Undo,
    bool Cancelled);

public sealed record CleanupUndoResult(
    IReadOnlyList<string> Restored,
    IReadOnlyList<CleanupFailure> Failures,
    bool Cancelled);
