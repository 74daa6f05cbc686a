using System;
using System.Collections.Generic;

using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// <summary>
    /// Spots are keyed by their position on a ten-centimetre grid: two identical spots
    /// in one position share a key, and a grid is the ordinary hash for finding near
    /// keys. Position is the whole identity, because every near-duplicate of a spot
    /// sits centimetres away while neighbours sit metres away.
    /// </summary>
    public sealed class SpotIndex
    {
        // Grid integers, not world coordinates: the index is a bookkeeping structure,
        // never an input to the game, and an integer key hashes and compares cheaply
        // across a few thousand spots.
        private readonly Dictionary<(int, int, int), Spot> spots = new Dictionary<(int, int, int), Spot>();

        public int Count => spots.Count;

        public IEnumerable<Spot> Spots => spots.Values;

        public static (int, int, int) Key(Vec3 p)
        {
            // Each axis is scaled to tenths of a metre and rounded, with ties going to the even
            // integer. For example, X = 1.25 scales to 12.5 and rounds to 12, while X = 1.35
            // scales to 13.5 and rounds to 14. The cast to int assumes coordinates stay within
            // about ±214 million metres.
            return ((int)Math.Round(p.X * 10, MidpointRounding.ToEven),
                    (int)Math.Round(p.Y * 10, MidpointRounding.ToEven),
                    (int)Math.Round(p.Z * 10, MidpointRounding.ToEven));
        }

        /// <summary>
        /// The key of a spot this index already remembers here. Exact keys answer one
        /// dictionary lookup. A worldgen module's spots move each place pass by up to
        /// the six-metre drift allowance, so a whole-prefab
        /// registration searches that module's remembered spots by distance instead.
        /// </summary>
        public (int, int, int)? KeyAt(Vec3 p, string wholePrefab, bool drifts)
        {
            // Drifting spots are matched by module and flat distance, not by grid cell. This is a
            // linear scan over every remembered spot. The first match in dictionary enumeration
            // order wins.
            if (drifts)
            {
                foreach (var held in spots)
                {
                    if (held.Value.Prefab != wholePrefab)
                        continue;
                    // The comparison is strict, so a spot exactly six metres away counts as a
                    // different spot.
                    if (Vec3.Flat(held.Value.Position, p) < DriftRadius) return held.Key;
                }
                return null;
            }
            var key = Key(p);
            // This is the fast path: an exact cell hit is accepted without any distance check.
            if (spots.ContainsKey(key)) return key;
            // A point exactly on a grid line may sit a bit on either side of it: look
            // in the neighbouring cells, but only for genuine near-duplicates.
            for (var dx = -2; dx <= 2; dx++)
            for (var dy = -2; dy <= 2; dy++)
            for (var dz = -2; dz <= 2; dz++)
            {
                // The search covers ±2 cells on each axis, which is 125 cells and ±20 cm. That
                // span matches the 0.2 m duplicate radius, so no spot within the radius can fall
                // outside it.
                var near = (key.Item1 + dx, key.Item2 + dy, key.Item3 + dz);
                if (!spots.TryGetValue(near, out var held)) continue;
                // Only a spot strictly closer than 20 cm counts as a duplicate. A neighbour in the
                // searched cube that is farther away is skipped.
                if (Vec3.SqrDistance(held.Position, p) < DuplicateRadiusSquared) return near;
            }
            return null;
        }

        // The near-duplicate tolerance of twenty centimetres, squared (0.2^2).
        private const float DuplicateRadiusSquared = 0.04F;

        // Where a spot of a module whose spots drift can be, checked by
        // direct flat distance against that module's remembered spots.
        public const float DriftRadius = 6F;

        /// <summary>
        /// Remember a spot unless this index holds a duplicate of it. Returns whether
        /// it was added, which is how a build knows how far persistence is ahead.
        /// </summary>
        public bool Remember(Spot spot, bool drifts)
        {
            // The duplicate check must run before the store. Without it, the indexer below would
            // overwrite a remembered spot in the same cell.
            if (KeyAt(spot.Position, spot.Prefab, drifts).HasValue) return false;
            // The spot is stored under its own exact key, including for drifting modules. That
            // means a later exact lookup finds only this position.
            spots[Key(spot.Position)] = spot;
            return true;
        }

        public bool TryGet((int, int, int) key, out Spot spot) => spots.TryGetValue(key, out spot);
    }
}
