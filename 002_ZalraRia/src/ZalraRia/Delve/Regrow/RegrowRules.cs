using System;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// <summary>A spot by prefab name, with its position and rotation.</summary>
    public readonly struct Spot
    {
        public Spot(string prefab, Vec3 position, Vec3 rotation)
        {
            this.Prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
            this.Position = position;
            this.Rotation = rotation;
        }

        public string Prefab { get; }
        public Vec3 Position { get; }
        public Vec3 Rotation { get; }
    }

    /// <summary>Pure decisions for depleted unowned placements and their regrowth.</summary>
    public static class RegrowRules
    {
        /// zone pitch in metres, equal to the generator's
        public const float ZoneSize = 64f;

        /// <summary>Whether a found piece stands whole: the whole prefab, no health text, not dead, and no chunk hit on a kind whose pieces drift.</summary>
        public static bool IsWhole(bool wholePrefab, string healthText, bool dead, bool anyChunkHit, bool drifts)
        {
            // Any health text means the piece has been hit; chunk hits only count for kinds whose
            // pieces drift.
            return wholePrefab
                && string.IsNullOrEmpty(healthText)
                && !dead
                && !(drifts && anyChunkHit);
        }

        public static SpotOutcome Decide(SpotState state, int lastVisitDay, int today, int days, bool regenerateNow, GuardInput guard)
        {
            if (guard == null)
            {
                throw new ArgumentNullException(nameof(guard));
            }

            if (state == SpotState.Whole)
            {
                return SpotOutcome.Whole;
            }

            // A delay below one day is treated as one, so a spot never regrows on the day it was
            // visited unless forced; for example visited day 10 with days 0 is due on day 11.
            if (!(regenerateNow || today - lastVisitDay >= Math.Max(1, days)))
            {
                return SpotOutcome.Waiting;
            }

            // The guard is rebuilt with the base guard off, and holding only counts for damaged
            // spots.
            GuardResult g = Guards.Evaluate(new GuardInput(guard.Center, guard.PlayerRadius)
            {
                Interior = guard.Interior,
                Players = guard.Players,
                HeldByPlayer = guard.HeldByPlayer && state == SpotState.Damaged,
                Clearance = guard.Clearance,
                Built = guard.Built,
                BaseGuard = false,
            });
            // A player standing near or holding it both just defer the spot.
            if (g == GuardResult.PlayerNear || g == GuardResult.Held)
            {
                return SpotOutcome.Near;
            }

            if (g == GuardResult.Built)
            {
                return SpotOutcome.Built;
            }

            // Damaged pieces are replaced; missing ones are restored.
            return state == SpotState.Damaged ? SpotOutcome.Replace : SpotOutcome.Restore;
        }
        /// <summary>The same decision on a stamped clock: due when regenerating now, or when the clock has run out since the last visit.</summary>
        public static SpotOutcome DecideAt(SpotState state, Stamp? lastVisit, Stamp now, ClockKind clock, double delay, bool regenerateNow, GuardInput guard)
        {
            if (guard == null)
            {
                throw new System.ArgumentNullException(nameof(guard));
            }

            if (state == SpotState.Whole)
            {
                return SpotOutcome.Whole;
            }

            // Without a recorded visit a spot is due only when forced.
            bool due = regenerateNow || lastVisit.HasValue
                && ClockRules.Due(clock, delay, lastVisit.Value.CompletedWith(now), now);
            if (!due)
            {
                return SpotOutcome.Waiting;
            }

            // The arguments make the day check pass, so only state and guards decide from here.
            return Decide(state, 0, 1, 1, true, guard);
        }
        public static bool ZoneNear((int, int) zone, Vec3 p, float radius)
        {
            // distance from the point to the zone's square, which reaches half a zone either side of its centre
            const float Overlap = 32f;
            // Distance is to the edge of the square, half of 64 either side of the centre, so a
            // point inside the zone measures zero.
            float dx = Math.Max(0f, Math.Abs(p.X - (zone.Item1 * ZoneSize)) - Overlap);
            float dz = Math.Max(0f, Math.Abs(p.Z - (zone.Item2 * ZoneSize)) - Overlap);
            return (dx * dx) + (dz * dz) <= radius * radius;
        }
        public static (int, int) Zone(Vec3 p)
        {
            // Adding half a zone puts each centre mid-cell; for example x 31.9 falls in zone 0 and
            // x 32 in zone 1.
            return (
                (int)Math.Floor((p.X + (ZoneSize / 2f)) / ZoneSize),
                (int)Math.Floor((p.Z + (ZoneSize / 2f)) / ZoneSize));
        }
    }
}
