using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// Pure decisions shared by dungeon effects that place their own things and never write them back.
    public static class DungeonRegrowRules
    {
        /// <summary>How a visited dungeon's things stand: whether regrowth is due, and whether it may run now.</summary>
        public static DungeonOutcome Decide(
            Stamp? lastVisit,
            Stamp now,
            ClockKind clock,
            double delay,
            bool regenerateNow,
            bool bossKind,
            bool bossAlive,
            bool bossPlaceKnown,
            int missing,
            bool occupied)
        {
            // An unvisited dungeon is only recorded on first sight unless a regeneration is
            // forced; this also guards the lastVisit value read further down.
            if (lastVisit == null && !regenerateNow)
            {
                return DungeonOutcome.FirstSight;
            }

            // A living boss blocks regrowth even when forced, so a second boss is never placed.
            if (bossKind && bossAlive)
            {
                return DungeonOutcome.BossAlive;
            }

            // Without a known place for the boss there is nowhere to put it back, so the check
            // comes before the timer.
            if (bossKind && !bossPlaceKnown)
            {
                return DungeonOutcome.NoBossPlace;
            }

            // By here lastVisit is known to be set unless regenerateNow is true, which
            // short-circuits before it is read.
            if (!regenerateNow && !ClockRules.Due(clock, delay, lastVisit.Value.CompletedWith(now), now))
            {
                return DungeonOutcome.Waiting;
            }

            // with nothing taken and no boss to bring back there is nothing to put back
            if (missing == 0 && !bossKind)
            {
                return DungeonOutcome.NothingTaken;
            }

            // Occupancy is weighed last, so a due dungeon reports Occupied instead of Waiting
            // while players are inside.
            return occupied ? DungeonOutcome.Occupied : DungeonOutcome.Regenerate;
        }

        /// <summary>Nothing player-built within the clearance of a spot to re-place onto.</summary>
        public static bool SpotClear(Vec3 spot, float clearance, System.Collections.Generic.IEnumerable<Vec3> playerBuilt)
        {
            return !WorldRules.BuiltNear(spot, clearance, playerBuilt);
        }

        public static int UnitsLeft(Stamp? lastVisit, Stamp now, ClockKind clock, double delay, bool inside)
        {
            // Inside, or never visited, shows the full delay clamped with 30 rather than a
            // countdown.
            if (inside || lastVisit == null)
            {
                return ClockRules.WholeUnitsLeft(ClockRules.Clamp(clock, delay, 30d));
            }

            return ClockRules.WholeUnitsLeft(ClockRules.Remaining(clock, delay, lastVisit.Value.CompletedWith(now), now));
        }
    }
}
