using System;
using System.Collections.Generic;

namespace ZalraRia.Delve.Regrow;

/// <summary>
/// The occupancy projection of a timed sweep, keyed to its inputs. The projection depends only on
/// the players, the geometry revision and the radius, so it is rebuilt only when one of them
/// changes; on every other sweep it is a lookup. Identity of the player list is the working test:
/// a moved player is a new list.
/// </summary>
internal sealed class SweepOccupancy<TSite, TPlayer> where TSite : class
{
    private readonly Func<IReadOnlyList<TPlayer>, HashSet<TSite>> project;
    private IReadOnlyList<TPlayer>? players;
    private HashSet<TSite>? occupied;
    private long geometryRevision;
    private float insideRadius;

    internal SweepOccupancy(Func<IReadOnlyList<TPlayer>, HashSet<TSite>> project) =>
        this.project = project;

    internal bool Contains(
        TSite site, IReadOnlyList<TPlayer> snapshot, long revision, float radius)
    {
        // The projection is rebuilt on the first call and whenever the player list instance, the
        // geometry revision or the radius differs; a list with equal contents but a new identity
        // still rebuilds.
        if (occupied is null
            || !ReferenceEquals(players, snapshot)
            || geometryRevision != revision
            || !insideRadius.Equals(radius))
        {
            // Fields are assigned only after the projection returns, so a throwing projection
            // leaves the previous cache and its keys intact.
            HashSet<TSite> p = project(snapshot);
            players = snapshot;
            geometryRevision = revision;
            insideRadius = radius;
            occupied = p;
        }

        return occupied.Contains(site);
    }
}
