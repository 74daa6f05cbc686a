namespace Delve.Desktop;

/// <summary>One mounted volume in the sidebar: free and total bytes, and whether it is a network drive.</summary>
public sealed record VolumeSnapshot(string Name, string Path, long Free, long Total, bool Network);
