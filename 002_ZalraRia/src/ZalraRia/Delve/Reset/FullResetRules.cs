using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Reset
{
    /// <summary>
    /// Whole dungeon instances: a dungeon comes back once the delay has passed
    /// since the last visit, unless a player, a tombstone, a built piece or a
    /// player base holds it back.
    /// </summary>
    public static class FullResetRules
    {
        /// <summary>How far the wiped box reaches beyond the zone's size.</summary>
        public const float Margin = 8f;

        public const bool NativeProbePassed = true;

        /// <summary>The boss dungeon's generator.</summary>
        public const string Citadel = "DG_DvergrBoss";

        public static bool EffectiveDryRun(bool dryRun) => dryRun;

        public static FullResetOutcome Decide(
            Stamp? lastVisit,
            Stamp now,
            ClockKind clock,
            double delay,
            bool regenerateNow,
            bool playerInside,
            bool tombstoneInside,
            bool builtInside,
            bool buildClearance,
            bool inPlayerBase)
        {
            // A dungeon seen for the first time only records the visit. The reset starts from the
            // next visit.
            if (lastVisit == null && !regenerateNow)
                return FullResetOutcome.FirstSight;

            // Regenerating now skips the delay, and also the null visit: the && stops .Value from
            // being read when lastVisit is null.
            if (!regenerateNow && !ClockRules.Due(clock, delay, lastVisit.Value.CompletedWith(now), now))
                return FullResetOutcome.Waiting;

            if (playerInside)
                return FullResetOutcome.PlayerInside;

            if (tombstoneInside)
                return FullResetOutcome.Tombstone;

            // A built piece only holds the dungeon back when build clearance is on.
            if (builtInside && buildClearance)
                return FullResetOutcome.Built;

            if (inPlayerBase)
                return FullResetOutcome.PlayerBase;

            return FullResetOutcome.Reset;
        }

        /// <summary>Which side a replacement reset removes: the old objects
        /// once the replacement is ready, otherwise what was created.</summary>
        public readonly struct ResetCommit
        {
            ResetCommit(bool removeOld, bool removeCreated)
            {
                RemoveOld = removeOld;
                RemoveCreated = removeCreated;
            }

            public bool RemoveOld { get; }
            public bool RemoveCreated { get; }

            public static ResetCommit For(bool replacementReady) =>
                replacementReady ? new ResetCommit(removeOld: true, removeCreated: false) :
                    new ResetCommit(removeOld: false, removeCreated: true);

            /// <summary>The ids that stay after the commit.</summary>
            public static long[] Surviving(IReadOnlyList<long> oldIds, IReadOnlyList<long> createdIds, bool replacementReady)
            {
                if (oldIds == null)
                    throw new ArgumentNullException(nameof(oldIds));
                if (createdIds == null)
                    throw new ArgumentNullException(nameof(createdIds));

                // If the replacement is ready the created ids survive; if not, the old ids stay.
                return (For(replacementReady).RemoveCreated ? oldIds : createdIds).ToArray();
            }
        }

        /// <summary>The boss room is put back in the boss dungeon when the
        /// queen is not inside and the room was found.</summary>
        public static bool RestoreQueen(string generator, bool queenInside, bool bossRoomFound) =>
            generator == Citadel && !queenInside && bossRoomFound;

        /// <summary>The sealed door of the boss dungeon is closed again when
        /// asked for and found.</summary>
        public static bool RelockDoor(string generator, bool closeSealedDoor, bool doorFound) =>
            generator == Citadel && closeSealedDoor && doorFound;

        /// <summary>What to do with one object in the zone box.</summary>
        public static WipeAction Wipe(bool isGenerator, bool isPlayer, bool isTombstone) =>
            isGenerator || isPlayer || isTombstone ? WipeAction.Keep : WipeAction.Remove;

        /// <summary>The box that gets wiped: the zone's footprint around its
        /// centre, at the generator's height, widened by the margin.</summary>
        public static Box Interior(Vec3 generator, Vec3 zoneSize, Vec3 zoneCenter)
        {
            // Uses the zone's x and z centre with the generator's own height. For example, a size
            // of 64 gives a half-width of 32 + 8 = 40.
            var halfX = zoneSize.X / 2f + Margin;
            var halfY = zoneSize.Y / 2f + Margin;
            var halfZ = zoneSize.Z / 2f + Margin;
            // Written as !(x > 0) so that NaN sizes are rejected as well.
            if (!(halfX > 0) || !(halfY > 0) || !(halfZ > 0))
                throw new ArgumentException("Expected a positive zone size.", nameof(zoneSize));

            return new Box(
                new Vec3(zoneCenter.X - halfX, generator.Y - halfY, zoneCenter.Z - halfZ),
                new Vec3(zoneCenter.X + halfX, generator.Y + halfY, zoneCenter.Z + halfZ));
        }
    }
}
