using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Regrow;

namespace ZalraRia.Delve.Surface
{
    /// <summary>
    /// What was measured about one spot and its surroundings.
    /// </summary>
    public sealed class SurfaceFacts
    {
        public SurfaceFacts(Vec3 spot, bool present, float baseClearance)
        {
            // NaN would compare false against every distance, so it is rejected here rather than
            // left to hold nothing back without warning.
            if (float.IsNaN(baseClearance) || float.IsInfinity(baseClearance) || baseClearance < 0f)
                throw new System.ArgumentException("Expected a finite clearance of 0 or more.", nameof(baseClearance));

            Spot = spot;
            Present = present;
            BaseClearance = baseClearance;
        }

        public Vec3 Spot { get; }

        /// <summary>A natural actor stands on the spot or within a stub radius.</summary>
        public bool Present { get; }

        /// <summary>Zero holds nothing back around built pieces.</summary>
        public float BaseClearance { get; }

        /// <summary>
        /// Empty lists by default, so Decide can run Any over them without null checks.
        /// </summary>
        public IReadOnlyList<Vec3> Built { get; set; } = System.Array.Empty<Vec3>();
        public IReadOnlyList<Area> Bases { get; set; } = System.Array.Empty<Area>();
        public IReadOnlyList<Area> Locations { get; set; } = System.Array.Empty<Area>();
        public IReadOnlyList<Vec3> Players { get; set; } = System.Array.Empty<Vec3>();
    }

    /// <summary>
    /// What one run changed.
    /// </summary>
    public sealed class SurfaceReport
    {
        public SurfaceReport(SurfaceScope scope, bool dryRun)
        {
            Scope = scope;
            DryRun = dryRun;
        }

        public SurfaceScope Scope { get; }
        public bool DryRun { get; }
        public int Zones { get; set; }
        public int ZonesSkipped { get; set; }
        public int Restored { get; set; }
        public int Stubs { get; set; }
        public int Diverged { get; private set; }

        public SortedSet<string> DivergedNames { get; } = new SortedSet<string>(System.StringComparer.Ordinal);
        public Dictionary<SurfaceSpot, int> Held { get; } = new Dictionary<SurfaceSpot, int>();
        public SortedDictionary<string, int> ByPrefab { get; } = new SortedDictionary<string, int>(System.StringComparer.Ordinal);

        /// <summary>
        /// The count goes up on every call, but a repeated prefab name is listed only once.
        /// </summary>
        public void Diverge(string prefab)
        {
            Diverged++;
            DivergedNames.Add(prefab);
        }

        /// <summary>
        /// Lines in the order an operator reads them: what happened, what was
        /// left out, and what was found and left alone.
        /// </summary>
        public IReadOnlyList<string> Lines()
        {
            // Any scope other than Resources or Nature is reported as both.
            var scope = Scope == SurfaceScope.Resources ? "resources" :
                Scope == SurfaceScope.Nature ? "nature" : "resources and nature";

            var verb = DryRun ? "would come back" : "came back";
            var lines = new List<string>();
            lines.Add("Delve surface reset (" + scope + ")" + (DryRun ? ", dry run: nothing was changed" : "") +
                ": " + N(Restored) + " " + verb + " in " + N(Zones) + " zones" +
                (Stubs > 0 ? ", " + N(Stubs) + " stumps cleared" : "") + ".");

            var held = new List<string>();
            // A held-back reason that has no entry or a zero count is left out of the line.
            if (Held.TryGetValue(SurfaceSpot.Base, out var b) && b > 0) held.Add(N(b) + " inside the base clearance");
            if (Held.TryGetValue(SurfaceSpot.Location, out var l) && l > 0) held.Add(N(l) + " inside locations");
            if (Held.TryGetValue(SurfaceSpot.Player, out var p) && p > 0) held.Add(N(p) + " next to a player");
            if (held.Count > 0)
                lines.Add("Held back: " + string.Join(", ", held) + ".");

            if (ZonesSkipped > 0)
                lines.Add(N(ZonesSkipped) + " zones in range are not generated or not loaded on the server and were left out.");

            if (Diverged > 0)
                lines.Add(N(Diverged) + " object layouts no longer match their zone and were left as they are (" +
                    string.Join(", ", DivergedNames) + ").");

            return lines;
        }

        /// <summary>
        /// Invariant culture keeps the digits the same whatever locale the server runs under.
        /// </summary>
        static string N(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether a resource or nature actor should restore one spot. Everything
    /// another system owns - and the ground a player has put something on - is
    /// turned away here, and the reason is what the scan tallies.
    /// </summary>
    public static class SurfaceRules
    {
        /// <summary>
        /// Compared with flat distance only, so height makes no difference to a match.
        /// </summary>
        public const float MatchRadius = 0.75f;

        /// <summary>Spots closer than this to a player are held back.</summary>
        public const float PlayerRadius = 3f;

        /// <summary>For a restored spot a natural actor already stands on.</summary>
        public const float StubRadius = 1.5f;

        /// <summary>How much of what a zone should hold has to be standing
        /// before that zone counts as what the program generated.</summary>
        public const double LayoutShare = 0.75;

        /// <summary>A built piece further than this in height from a spot does
        /// not hold it back.</summary>
        public const float InteriorGap = 1000f;

        /// <summary>
        /// The None guard comes first, so an excluded actor never counts under All.
        /// </summary>
        public static bool InScope(SurfaceScope scope, SurfaceClass kind) => scope switch
        {
            _ when kind == SurfaceClass.None => false,
            SurfaceScope.Resources => kind == SurfaceClass.Mineable || kind == SurfaceClass.Pickable,
            SurfaceScope.Nature => kind == SurfaceClass.Tree || kind == SurfaceClass.Bush,
            _ => true,
        };

        /// <summary>
        /// Checks run in priority order: excluded beats everything, and a tree that is also
        /// mineable is classed as a tree. An actor that is none of these gets None.
        /// </summary>
        public static SurfaceClass Classify(bool tree, bool mineable, bool pickable, bool destructible, bool excluded)
        {
            if (excluded)
                return SurfaceClass.None;
            if (tree)
                return SurfaceClass.Tree;
            if (mineable)
                return SurfaceClass.Mineable;
            if (pickable)
                return SurfaceClass.Pickable;
            return destructible ? SurfaceClass.Bush : SurfaceClass.None;
        }

        /// <summary>The order matters: a spot that is already taken is left
        /// alone, and otherwise a base wins over a location, and a location
        /// over a nearby player.</summary>
        public static SurfaceSpot Decide(SurfaceFacts facts)
        {
            if (facts == null)
                throw new System.ArgumentNullException(nameof(facts));

            if (facts.Present)
                return SurfaceSpot.Present;

            // A built piece inside the clearance and a listed base area both give Base. The
            // clearance check only applies when the clearance is above zero.
            if (BuiltWithin(facts.Spot, facts.BaseClearance, facts.Built) ||
                facts.Bases.Any(a => a.Contains(facts.Spot)))
                return SurfaceSpot.Base;

            if (facts.Locations.Any(a => a.Contains(facts.Spot)))
                return SurfaceSpot.Location;

            // Flat distance, so a player standing above or below the spot still holds it back.
            if (facts.Players.Any(p => Vec3.Flat(p, facts.Spot) < PlayerRadius))
                return SurfaceSpot.Player;

            return SurfaceSpot.Restore;
        }

        /// <summary>True when a built piece lies within the clearance on the
        /// ground and within the interior gap in height.</summary>
        public static bool BuiltWithin(Vec3 spot, float clearance, IEnumerable<Vec3> built)
        {
            // A clearance of zero or less, or a null list, never holds anything back.
            if (clearance <= 0f || built == null)
                return false;

            foreach (var piece in built)
            {
                // Both limits are strict: a piece exactly at the clearance, or exactly InteriorGap
                // away in height, does not count.
                if (Vec3.Flat(piece, spot) < clearance && System.Math.Abs(piece.Y - spot.Y) < InteriorGap)
                    return true;
            }
            return false;
        }

        /// <summary>True when a generated object sits within the match radius
        /// of an actor standing in the zone.</summary>
        public static bool Matches(Vec3 generated, Vec3 standing) =>
            Vec3.Flat(generated, standing) < MatchRadius;

        /// <summary>A zone counts as regenerated only when at least three
        /// quarters of what it should hold is standing - and a zone with nothing to
        /// lose counts, because there is nothing to diverge from.</summary>
        public static bool LayoutMatches(int standing, int matched) =>
            standing <= 0 || matched >= System.Math.Ceiling(standing * LayoutShare);

        /// <summary>Zones to visit around a point: the whole square, minus the
        /// zones that are not near enough.</summary>
        public static IReadOnlyList<(int X, int Z)> ZonesWithin(Vec3 center, float radius)
        {
            // The loop covers a square of zones around the home zone and then filters it. For
            // example, a radius of 100 gives reach 3, so 7 by 7 = 49 zones are tested with
            // ZoneNear.
            (int X, int Z) home = RegrowRules.Zone(center);
            // The extra 1 is there because the centre can sit anywhere inside its zone, so the
            // reach has to go one zone further.
            var reach = (int)System.Math.Ceiling(radius / RegrowRules.ZoneSize) + 1;
            var zones = new List<(int X, int Z)>();

            for (var dx = -reach; dx <= reach; dx++)
            {
                for (var dz = -reach; dz <= reach; dz++)
                {
                    var zone = (home.X + dx, home.Z + dz);
                    if (RegrowRules.ZoneNear(zone, center, radius))
                        zones.Add(zone);
                }
            }

            // Home first, then outward.
            return zones.OrderBy(z => System.Math.Abs(z.X - home.X) + System.Math.Abs(z.Z - home.Z))
                .ThenBy(z => z.X)
                .ThenBy(z => z.Z)
                .ToList();
        }
    }
}
