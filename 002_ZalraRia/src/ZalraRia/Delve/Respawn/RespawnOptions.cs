using System;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Respawn
{
    /// <summary>
    /// What the running server is configured to do about respawns.
    /// </summary>
    public sealed class RespawnOptions
    {
        public RespawnOptions(bool camps, double campDays, bool dungeons, double dungeonDays)
        {
            Camps = camps;
            CampDays = campDays;
            Dungeons = dungeons;
            DungeonDays = dungeonDays;
        }

        public bool Camps { get; }
        public double CampDays { get; }
        public bool Dungeons { get; }
        public double DungeonDays { get; }

        public static RespawnOptions Defaults { get; } =
            new RespawnOptions(camps: false, campDays: 5.0, dungeons: false, dungeonDays: 7.0);
    }

    /// <summary>
    /// Whether a hatched mob may be asked for again, where and how that is
    /// asked, and the arithmetic that keeps those decisions testable.
    /// </summary>
    public static class SpawnerRules
    {
        /// <summary>Interiors sit at a fixed height of a few thousand, the
        /// outdoors far below.</summary>
        public const float InteriorHeight = 3000f;

        /// <summary>The configured interval in minutes, or zero when this
        /// kind of spawner is not managed. <c>daySeconds</c> is the length of
        /// a world day.</summary>
        public static double MinutesFor(bool inDungeon, RespawnOptions options, double daySeconds)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // Days are turned into minutes through the world day length. For example, 7 days at a
            // 1800 s day is 7 × 30 = 210 minutes.
            var minutesPerDay = daySeconds / 60.0;

            if (inDungeon)
                return options.Dungeons ? Math.Max(0, options.DungeonDays) * minutesPerDay : 0;

            return options.Camps ? Math.Max(0, options.CampDays) * minutesPerDay : 0;
        }

        /// <summary>The timer can only be armed while it is dormant:
        /// a countdown that is already running must not be restarted, and a
        /// spawner that has never hatched is none of this mod's business.</summary>
        public static float? Arm(float currentMinutes, bool hasSpawned, double minutes)
        {
            // A countdown that is already running, or a spawner that has never spawned, means no
            // change. Null tells the caller to leave the timer as it is.
            if (currentMinutes > 0f || !hasSpawned)
                return null;

            // Written as !(minutes > 0) so that NaN is turned away as well as zero and negatives.
            if (!(minutes > 0))
                return null;

            return (float)minutes;
        }

        public static RespawnApproach Approach(bool authorityOwnsSpawner) =>
            authorityOwnsSpawner ? RespawnApproach.ArmLocal : RespawnApproach.ServerReset;

        /// <summary>
        /// A loaded spawner this peer owns, on the in-game day clock, is armed
        /// locally; everything else is left to the server reset.
        /// </summary>
        public static RespawnApproach PathFor(bool loadedAndOwned, Engine.ClockKind clock)
        {
            // Local arming needs the spawner to be loaded and owned here, and the clock to count
            // in-game days. Any other clock falls back to the server reset.
            if (!loadedAndOwned || clock != ClockKind.InGameDays)
                return RespawnApproach.ServerReset;

            return RespawnApproach.ArmLocal;
        }

        /// <summary>The countdown to record, in minutes, for a window of
        /// <c>days</c> world days.</summary>
        public static double ArmMinutes(double days, double daySeconds) =>
            ClockRules.Clamp(ClockKind.InGameDays, days, 30d) * daySeconds / 60.0;

        /// <summary>The stamp for the world's alive-ticks counter.</summary>
        public static Stamp LastAlive(long aliveTicks, double daySeconds) =>
            WorldClock.FromGameTicks(aliveTicks, daySeconds);

        /// <summary>True inside a dungeon: interiors sit above the interior
        /// height.</summary>
        public static bool InDungeon(Vec3 position) => position.Y > InteriorHeight;

        /// <summary>
        /// What to do with one spawner this pass.
        /// </summary>
        public static SpawnerReset ServerReset(
            bool oneShot,
            bool hasSpawned,
            bool creatureAlive,
            Stamp lastAlive,
            Stamp now,
            ClockKind clock,
            double delay,
            GuardInput guard) =>
            ServerReset(oneShot, hasSpawned, creatureAlive, lastAlive, now, clock, delay, guard, out _);

        public static SpawnerReset ServerReset(
            bool oneShot,
            bool hasSpawned,
            bool creatureAlive,
            Stamp lastAlive,
            Stamp now,
            ClockKind clock,
            double delay,
            GuardInput guard,
            out GuardResult blockedBy)
        {
            if (guard == null)
                throw new ArgumentNullException(nameof(guard));

            blockedBy = GuardResult.Clear;
            // Only a one-shot spawner that has spawned and whose creature is dead is considered at
            // all.
            if (!oneShot || !hasSpawned || creatureAlive)
                return SpawnerReset.Leave;

            // The guards are checked only once the delay is due, so the guard result is only
            // reported for due spawners.
            if (!ClockRules.Due(clock, delay, lastAlive.CompletedWith(now), now))
                return SpawnerReset.Waiting;

            blockedBy = Guards.Evaluate(guard);
            return blockedBy == GuardResult.Clear ? SpawnerReset.Reset : SpawnerReset.Blocked;
        }
    }
}
