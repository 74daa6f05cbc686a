/*
 * Pairs each expected spot with at most one nearby object and decides what the leftovers mean.
 * Settle gathers every spot–object pair closer than the radius and claims pairs from nearest
 * outward, so each spot and each object is used at most once. It then looks only at what went
 * unclaimed. One free spot with one free object becomes a move; no free spots turns unclaimed
 * whole objects into new objects; free spots left over while any object is whole hold back
 * restoring them.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    public readonly struct DriftSpot
    {
        public DriftSpot(int id, Vec3 position)
        {
            Id = id;
            Position = position;
        }

        public int Id { get; }
        public Vec3 Position { get; }
    }

    public readonly struct DriftObject
    {
        public DriftObject(int id, Vec3 position, bool whole)
        {
            Id = id;
            Position = position;
            Whole = whole;
        }

        public int Id { get; }
        public Vec3 Position { get; }
        public bool Whole { get; }
    }

    public readonly struct DriftMove
    {
        public DriftMove(int spotId, int objectId)
        {
            SpotId = spotId;
            ObjectId = objectId;
        }

        public int SpotId { get; }
        public int ObjectId { get; }
    }

    /// <summary>
    /// Result of Settle: at most one move, the ids of whole objects no spot took, and whether
    /// missing spots are kept from being restored.
    /// </summary>
    public sealed class DriftSettlement
    {
        public DriftSettlement(IReadOnlyList<DriftMove> moves, IReadOnlyList<int> newObjects, bool blockMissingRestore)
        {
            Moves = moves ?? throw new ArgumentNullException(nameof(moves));
            NewObjects = newObjects ?? throw new ArgumentNullException(nameof(newObjects));
            BlockMissingRestore = blockMissingRestore;
        }

        public IReadOnlyList<DriftMove> Moves { get; }
        public IReadOnlyList<int> NewObjects { get; }
        public bool BlockMissingRestore { get; }
    }

    public static class DriftRules
    {
        public static DriftSettlement Settle(
            IReadOnlyList<DriftSpot> spots,
            IReadOnlyList<DriftObject> objects,
            float radius = 6f)
        {
            if (spots == null)
                throw new ArgumentNullException(nameof(spots));
            if (objects == null)
                throw new ArgumentNullException(nameof(objects));
            // The negated test also rejects NaN, because every comparison with NaN is false; zero,
            // negatives and infinity are refused too.
            if (!(radius > 0f) || float.IsInfinity(radius))
                throw new ArgumentException("Expected a positive drift radius.", nameof(radius));

            var candidates = new List<(int Spot, int Object, float Distance)>();
            for (var spot = 0; spot < spots.Count; spot++)
            {
                for (var @object = 0; @object < objects.Count; @object++)
                {
                    var distance = Vec3.Flat(spots[spot].Position, objects[@object].Position);
                    if (distance < radius)
                        candidates.Add((spot, @object, distance));
                }
            }

            // Nearest pairs come first; equal distances fall back to spot index, then object
            // index, so the claim order is fixed. Example: distances A–X 1, A–Y 2, B–Y 2, B–X 3
            // claim A–X, skip A–Y as A is taken, claim B–Y, skip B–X.
            candidates.Sort((a, b) =>
            {
                var distance = a.Distance.CompareTo(b.Distance);
                if (distance != 0) return distance;
                var spot = a.Spot.CompareTo(b.Spot);
                return spot != 0 ? spot : a.Object.CompareTo(b.Object);
            });

            var spotClaimed = new bool[spots.Count];
            var objectClaimed = new bool[objects.Count];
            foreach (var candidate in candidates)
            {
                // A pair is dropped once a nearer pair has used its spot or its object; only which
                // indices were used is kept, not the pairs.
                if (spotClaimed[candidate.Spot] || objectClaimed[candidate.Object])
                    continue;

                spotClaimed[candidate.Spot] = true;
                objectClaimed[candidate.Object] = true;
            }

            var missingSpots = new List<int>();
            for (var s = 0; s < spots.Count; s++)
                if (!spotClaimed[s])
                    missingSpots.Add(s);

            var missingObjects = new List<int>();
            var anyWhole = false;
            for (var o = 0; o < objects.Count; o++)
            {
                if (objects[o].Whole)
                    anyWhole = true;
                if (!objectClaimed[o])
                    missingObjects.Add(o);
            }

            var moves = new List<DriftMove>();
            var newObjects = new List<int>();
            // Only an exact one-to-one leftover is paired, at any distance; two or more leftovers
            // on either side produce no move.
            if (missingSpots.Count == 1 && missingObjects.Count == 1)
            {
                moves.Add(new DriftMove(spots[missingSpots[0]].Id, objects[missingObjects[0]].Id));
            }
            else if (missingSpots.Count == 0)
            {
                // Every spot is held, so unclaimed objects have no spot; only the whole ones are
                // reported as new.
                foreach (var index in missingObjects)
                    if (objects[index].Whole)
                        newObjects.Add(objects[index].Id);
            }

            // Counts spots still free after the move. Example: 3 spots, 1 whole object, none in
            // range gives 3 missing, no move, block true; 1 spot and 1 object out of range gives a
            // move and block false.
            var blockMissingRestore = anyWhole && missingSpots.Count - moves.Count > 0;
            return new DriftSettlement(moves, newObjects, blockMissingRestore);
        }
    }
}
