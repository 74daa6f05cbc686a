namespace Delve.Core;

/// <summary>
/// A reviewed cleanup: the items that passed the safety policy and those it blocked. It is valid
/// once, and only while its collector is unchanged (see <see cref="CleanupCollector.ExecuteAsync"/>).
/// </summary>
public sealed class CleanupPlan
{
    internal CleanupPlan(CleanupCollector owner, long version, IReadOnlyList<CleanupItem> items, IReadOnlyList<CleanupFailure> blocked)
    {
        Owner = owner;
        Version = version;
        Items = items;
        Blocked = blocked;
    }

    internal CleanupCollector Owner { get; }
    internal long Version { get; }
    public IReadOnlyList<CleanupItem> Items { get; }
    public IReadOnlyList<CleanupFailure> Blocked { get; }
    internal bool Consumed { get; set; }
}
