/*
 * Decides which delve sites act during one check. Vec3, Box and Area supply the geometry for
 * Guards.Evaluate, which reduces a GuardInput to one GuardResult by testing players first, then a
 * player hold, nearby building and bases. Each Candidate carries that result along with its last
 * stamp. Scheduler.Plan reads each kind's clock and delay from SchedulerOptions, counts sites
 * still inside their delay as waiting and guarded sites as blocked, and orders the rest by how
 * overdue they are. Only MaxActions of those become actions, and the remainder are counted as
 * deferred.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Delve.Engine
{
    public readonly struct Vec3 : IEquatable<Vec3>
    {
        public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        /// <summary>
        /// Flat ignores Y and measures ground distance over X and Z. For example, (0,5,0) to
        /// (3,-2,4) gives 5. SqrDistance uses all three axes and skips the square root.
        /// </summary>
        public static float Flat(Vec3 a, Vec3 b) { var dx = a.X - b.X; var dz = a.Z - b.Z; return (float)Math.Sqrt(dx * dx + dz * dz); }
        public static float SqrDistance(Vec3 a, Vec3 b) { var dx = a.X - b.X; var dy = a.Y - b.Y; var dz = a.Z - b.Z; return dx * dx + dy * dy + dz * dz; }

        public bool Equals(Vec3 other) => X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
        public override bool Equals(object obj) => obj is Vec3 v && Equals(v);
        /// <summary>
        /// The unchecked block lets the multiplications wrap instead of throwing when overflow
        /// checking is on.
        /// </summary>
        public override int GetHashCode() { unchecked { return (X.GetHashCode() * 397 ^ Y.GetHashCode()) * 397 ^ Z.GetHashCode(); } }
        public override string ToString() => "(" + X.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ", "
                                           + Y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ", "
                                           + Z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// An axis-aligned box, used for a site's interior bounds.
    /// </summary>
    public readonly struct Box
    {
        public Box(Vec3 min, Vec3 max)
        {
            // Equal min and max on an axis are accepted, so a flat or single-point box is valid,
            // and Contains counts points on the faces as inside.
            if (min.X > max.X || min.Y > max.Y || min.Z > max.Z) throw new ArgumentException("Expected min below max on every axis.");
            Min = min;
            Max = max;
        }

        public Vec3 Min { get; }
        public Vec3 Max { get; }
        public bool Contains(Vec3 p) => p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;
    }

    /// <summary>A circle on the ground, as a center and a radius.</summary>
    public readonly struct Area
    {
        public Area(Vec3 center, float radius)
        {
            // The negated comparison also rejects NaN, because NaN >= 0 is false.
            if (!(radius >= 0) || float.IsInfinity(radius)) throw new ArgumentException("Expected a finite radius of 0 or more.", nameof(radius));
            Center = center;
            Radius = radius;
        }

        public Vec3 Center { get; }
        public float Radius { get; }
        /// <summary>
        /// Only ground distance counts, so height is ignored, and a point exactly on the rim is
        /// inside.
        /// </summary>
        public bool Contains(Vec3 p) => Vec3.Flat(Center, p) <= Radius;
    }

    public sealed class GuardInput
    {
        public IReadOnlyList<Vec3> Players { get; set; } = Array.Empty<Vec3>();
        public IReadOnlyList<Vec3> Built { get; set; } = Array.Empty<Vec3>();
        /// <summary>
        /// Bases are checked unless a caller turns this off.
        /// </summary>
        public bool BaseGuard { get; set; } = true;
        public IReadOnlyList<Area> Bases { get; set; } = Array.Empty<Area>();

        public GuardInput(Vec3 center, float playerRadius)
        {
            if (!(playerRadius >= 0) || float.IsInfinity(playerRadius)) throw new ArgumentException("Expected a finite radius of 0 or more.", nameof(playerRadius));
            Center = center;
            PlayerRadius = playerRadius;
        }

        public Vec3 Center { get; }
        public float PlayerRadius { get; }

        /// <summary>The interior bounds of the site, compared with <see cref="Box.Contains"/>.</summary>
        public Box? Interior { get; set; }

        /// <summary>Whether the site is held by a player.</summary>
        public bool HeldByPlayer { get; set; }

        /// <summary>How close a player-built object has to be to block a site.</summary>
        public float Clearance { get; set; }
    }

    /// <summary>
    /// Where a site currently stands.
    /// </summary>
    public static class Guards
    {
        public static GuardResult Evaluate(GuardInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            foreach (var player in input.Players)
            {
                // A player strictly closer than PlayerRadius on the ground, or anywhere inside the
                // interior box, blocks the site. A player exactly at the radius passes the first
                // test.
                if (Vec3.Flat(player, input.Center) < input.PlayerRadius) return GuardResult.PlayerNear;
                if (input.Interior.HasValue && input.Interior.Value.Contains(player)) return GuardResult.PlayerNear;
            }
            // Checks run in a fixed order and the first match wins, so a site with both a nearby
            // player and a player hold reports PlayerNear.
            if (input.HeldByPlayer) return GuardResult.Held;
            if (WorldRules.BuiltNear(input.Center, input.Clearance, input.Built)) return GuardResult.Built;
            if (input.BaseGuard)
            {
                foreach (var ward in input.Bases)
                    if (ward.Contains(input.Center)) return GuardResult.PlayerBase;
            }
            return GuardResult.Clear;
        }
    }

    public sealed class Candidate
    {
        public Candidate(string siteId, DelveKind kind, Stamp since, GuardResult guard, bool regenerateNow = false)
        {
            if (string.IsNullOrWhiteSpace(siteId)) throw new ArgumentException("Expected a site id.", nameof(siteId));
            SiteId = siteId;
            Kind = kind;
            Since = since;
            Guard = guard;
            RegenerateNow = regenerateNow;
        }

        public string SiteId { get; }
        public DelveKind Kind { get; }
        public Stamp Since { get; }
        public GuardResult Guard { get; }

        /// <summary>
        /// Act even if this site is still inside its delay.
        /// </summary>
        public bool RegenerateNow { get; }
    }

    public sealed class SchedulerOptions
    {
        public SchedulerOptions(int maxActions, bool dryRunAll, Func<DelveKind, (ClockKind clock, double delay)> clockOf, Func<DelveKind, bool> dryRunOf)
        {
            // At least one action per check is required, so a plan with due, clear sites always
            // acts on one.
            if (maxActions < 1) throw new ArgumentOutOfRangeException(nameof(maxActions), "Expected at least one action per check.");
            MaxActions = maxActions;
            DryRunAll = dryRunAll;
            ClockOf = clockOf ?? throw new ArgumentNullException(nameof(clockOf));
            DryRunOf = dryRunOf ?? throw new ArgumentNullException(nameof(dryRunOf));
        }

        public int MaxActions { get; }
        public bool DryRunAll { get; }
        public Func<DelveKind, (ClockKind clock, double delay)> ClockOf { get; }
        public Func<DelveKind, bool> DryRunOf { get; }
    }

    public sealed class PlannedAction
    {
        internal PlannedAction(Candidate site, bool dryRun, double overdue)
        {
            Site = site;
            DryRun = dryRun;
            Overdue = overdue;
        }

        public Candidate Site { get; }
        public string SiteId => Site.SiteId;
        public DelveKind Kind => Site.Kind;
        public bool DryRun { get; }
        public double Overdue { get; }
    }

    public sealed class SchedulePlan
    {
        internal SchedulePlan(IReadOnlyList<PlannedAction> actions, int waiting,
            int deferred, IReadOnlyDictionary<GuardResult, int> blocked)
        {
            Actions = actions;
            Waiting = waiting;
            Deferred = deferred;
            Blocked = blocked;
        }

        public IReadOnlyList<PlannedAction> Actions { get; }
        public int Waiting { get; }
        public int Deferred { get; }
        public IReadOnlyDictionary<GuardResult, int> Blocked { get; }
    }

    public static class Scheduler
    {
        public static SchedulePlan Plan(IEnumerable<Candidate> sites, Stamp now, SchedulerOptions options)
        {
            if (sites == null) throw new ArgumentNullException(nameof(sites));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Every guard result other than Clear starts at zero, so the map lists each reason
            // even when it never occurs, and the increment below finds its key for any defined
            // result.
            var blocked = ((GuardResult[])Enum.GetValues(typeof(GuardResult)))
                .Where(g => g != GuardResult.Clear)
                .ToDictionary(g => g, g => 0);
            var actions = new List<PlannedAction>();
            var waiting = 0;

            foreach (var site in sites)
            {
                // Example: a day clock with delay 5, since day 10 and now day 17 gives overdue 2;
                // with now at day 14 the site is counted as waiting instead.
                var (clock, delay) = options.ClockOf(site.Kind);
                // A stored stamp missing its day or UTC half has it filled from now, so that half
                // measures zero elapsed time, and under that clock the site is not due, since the
                // clamped delay is at least 0.25.
                var since = site.Since.CompletedWith(now);
                double overdue;
                // RegenerateNow skips the delay check and takes double.MaxValue, so such sites
                // sort ahead of all others, but they are still subject to the guard.
                if (site.RegenerateNow) overdue = double.MaxValue;
                else if (!ClockRules.Due(clock, delay, since, now)) { waiting++; continue; }
                else overdue = ClockRules.Elapsed(clock, since, now) - ClockRules.Clamp(clock, delay);

                // The guard is checked only after the delay, so a site still inside its delay
                // counts as waiting even if it is also blocked; each blocked site adds one to its
                // result's tally.
                if (site.Guard != GuardResult.Clear) { blocked[site.Guard]++; continue; }
                // An action is a dry run when either the global switch or its kind's own setting
                // asks for one.
                actions.Add(new PlannedAction(site, options.DryRunAll || options.DryRunOf(site.Kind), overdue));
            }

            // Ties in overdue are broken by ordinal site id, so the order does not depend on the
            // order of the input.
            var ordered = actions
                .OrderByDescending(a => a.Overdue)
                .ThenBy(a => a.SiteId, StringComparer.Ordinal)
                .ToList();
            var executing = ordered.Take(options.MaxActions).ToList();
            // Deferred counts the due, clear sites that fell beyond MaxActions.
            return new SchedulePlan(executing, waiting, ordered.Count - executing.Count, blocked);
        }
    }
}
