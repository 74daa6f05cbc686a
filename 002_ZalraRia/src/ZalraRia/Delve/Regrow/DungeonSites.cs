using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// Pure placement of a point against a dungeon's rooms, entrances and doors.
    public static class DungeonSites
    {
        /// interior floors sit several kilometres above the world
        public const float InteriorHeight = 3000f;

        /// an outdoor dungeon's door lies within the generator zone, well inside this
        public const float DoorSearch = 100f;

        /// <summary>Which of our rooms a point inside stands in: the nearest within range and at a similar height, and none when an interior that is not ours lies nearer still.</summary>
        public static int? InsideOf(Vec3 p, System.Collections.Generic.IReadOnlyList<Vec3> mine, System.Collections.Generic.IReadOnlyList<Vec3> others, float insideRadius)
        {
            // Points below the interior height are outdoors, so no room can claim them however
            // close they lie flat.
            if (p.Y < InteriorHeight)
            {
                return null;
            }

            int? best = null;
            // Starting the best distance at the radius makes it the strict upper bound, so a room
            // exactly at the radius is never taken.
            float bestFlat = insideRadius;
            for (int k = 0; k < mine.Count; k++)
            {
                float flat = Vec3.Flat(p, mine[k]);
                // The height check keeps a room on a different interior floor from matching by
                // flat distance alone.
                if (flat < bestFlat && System.Math.Abs(p.Y - mine[k].Y) < 500f)
                {
                    best = k;
                    bestFlat = flat;
                }
            }

            if (best == null)
            {
                return null;
            }

            // Only interiors are weighed here; an outdoor point among others never vetoes the
            // match.
            foreach (Vec3 o in others)
            {
                // A foreign interior nearer than our best room means the point belongs to that
                // one, so we claim nothing.
                if (o.Y > InteriorHeight && Vec3.Flat(p, o) < bestFlat)
                {
                    return null;
                }
            }

            return best;
        }

        /// <summary>Which entrance a point steps through, outdoors.</summary>
        public static int? EntranceOf(Vec3 p, System.Collections.Generic.IReadOnlyList<Vec3> entrances, float radius)
        {
            // Only points below the interior height count, so a player already inside never
            // re-triggers an entrance.
            if (p.Y >= InteriorHeight)
            {
                return null;
            }

            int? best = null;
            // Strictly nearer than the radius wins; on equal distance the earlier index is kept.
            float bestFlat = radius;
            for (int k = 0; k < entrances.Count; k++)
            {
                float flat = Vec3.Flat(p, entrances[k]);
                if (flat < bestFlat)
                {
                    best = k;
                    bestFlat = flat;
                }
            }

            return best;
        }

        /// <summary>The door nearest a generator, within <see cref="DoorSearch"/>, when there is one.</summary>
        public static int? NearestDoor(Vec3 generator, System.Collections.Generic.IReadOnlyList<Vec3> doors)
        {
            int? best = null;
            // Doors at or beyond the search distance are ignored, so a generator far from any door
            // yields null.
            float bestFlat = DoorSearch;
            for (int k = 0; k < doors.Count; k++)
            {
                float flat = Vec3.Flat(generator, doors[k]);
                if (flat < bestFlat)
                {
                    best = k;
                    bestFlat = flat;
                }
            }

            return best;
        }
    }
}
