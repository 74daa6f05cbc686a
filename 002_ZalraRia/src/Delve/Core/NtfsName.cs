namespace Delve.Core;

/// <summary>
/// Describes an NTFS file name entry: the parent directory reference, the
/// name itself and its namespace.
/// </summary>
readonly record struct NtfsName(ulong Parent, string Name, byte Namespace);
