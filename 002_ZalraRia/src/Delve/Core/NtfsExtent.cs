namespace Delve.Core;

/// <summary>
/// Describes a clusterised component of an NTFS file extent (sparse allocation
/// unit; i.e. 'Virtual Cluster Number', or 'VCN').
/// </summary>
readonly record struct NtfsExtent(long Vcn, long Clusters, long Lcn);
