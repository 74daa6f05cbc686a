using System.Collections.Generic;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// <summary>The frozen king's room: its location, boss and phases, where the boss stands, and the ranges that say whether a player is inside or at the entrance.</summary>
    public static class KallRoom
    {
        public const string Location = "DN_Bossroom";
        public const string Boss = "FrozenKing";
        public const string Proxy = "LocationProxy";
        public const float BossYaw = 180f;

        /// insides sit several kilometres above the world, and stay clear of every entrance by a wide margin
        public const float InsideRadius = 40f;
        public const float EntranceRadius = 30f;

        /// the boss's prefab through each of its phases
        public static readonly IReadOnlyList<string> Phases = System.Array.AsReadOnly(new[] { "FrozenKing", "FrozenKing_p2", "FrozenKing_p3" });

        /// where the boss stands, relative to the location
        public static readonly Vec3 BossOffset = new Vec3(-50f, 5002f, 200.48f);

        /// <summary>Where the boss stands: the boss offset rotated by the location's yaw, with the boss's yaw turned alongside it.</summary>
        public static (Vec3 Position, float Yaw) BossSpot(Vec3 location, float locationYaw)
        {
            // Yaw is in degrees; the offset is turned about the vertical axis only, so Y is added
            // unrotated.
            double a = locationYaw * System.Math.PI / 180.0;
            float cos = (float)System.Math.Cos(a);
            float sin = (float)System.Math.Sin(a);
            Vec3 o = BossOffset;
            var position = new Vec3(
                location.X + (o.X * cos) + (o.Z * sin),
                location.Y + o.Y,
                location.Z - (o.X * sin) + (o.Z * cos));
            // The modulo can leave a negative value for a negative yaw, so it is brought back into
            // 0 to 360; for example a yaw of -270 gives -90 and then 270.
            float yaw = (locationYaw + BossYaw) % 360f;
            return (position, yaw < 0f ? yaw + 360f : yaw);
        }

        public static bool Inside(Vec3 p, Vec3 bossSpot)
        {
            // Inside needs both the interior height and the flat range from the boss spot, with
            // the range edge counting as inside.
            return p.Y >= DungeonSites.InteriorHeight && Vec3.Flat(p, bossSpot) <= InsideRadius;
        }

        public static bool AtEntrance(Vec3 p, Vec3 location)
        {
            // Only points below the interior height can be at the entrance, so the two checks
            // never hold for the same point.
            return p.Y < DungeonSites.InteriorHeight && Vec3.Flat(p, location) <= EntranceRadius;
        }

        /// <summary>What the room is owed: a boss kind whose place is always known, with nothing counted missing.</summary>
        public static DungeonOutcome Decide(
            Stamp? lastVisit,
            Stamp now,
            ClockKind clock,
            double delay,
            bool regenerateNow,
            bool bossAlive,
            bool occupied)
        {
            // The room always counts as a boss kind with a known place and nothing missing, so it
            // regrows only when the boss is gone.
            return DungeonRegrowRules.Decide(lastVisit, now, clock, delay, regenerateNow, true, bossAlive, true, 0, occupied);
        }
    }
}
