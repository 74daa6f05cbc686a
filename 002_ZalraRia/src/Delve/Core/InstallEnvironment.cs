using System.Diagnostics.CodeAnalysis;

namespace Delve.Core;

/// <summary>
/// Immutable snapshot of the caller environment.
/// No I/O is performed; this record is constructed from pre-resolved values.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1711:Identifiers should not have incorrect suffix",
    Justification = "InstallEnvironment is the domain term.")]
#pragma warning disable MA0048
public sealed record InstallEnvironment(
    string Username,
    string FullName,
    string Version,
    string Build,
    string OsVersion,
    string Architecture);
#pragma warning restore MA0048
