/*
 * Sets each known generator's default dungeon mode, decides which delve kinds may act under a
 * mode, and builds the status text. DungeonSiteReport checks one site's identity, generator and
 * entrance, then asks ClockRules.Inspect once, at construction, for the time remaining and whether
 * the site is due. KindReport holds one kind's counts. EngineStatus keeps those reports by kind
 * through Set, and Record pushes action lines into a bounded list with the newest first. Lines
 * then renders a header, one line per stored kind in enum order, and the recent actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ZalraRia.Delve.Engine
{
    /// <summary>
    /// Lookups in Defaults are ordinal and case-sensitive, so a generator name that differs only in
    /// case falls through to DungeonMode.Off in Default.
    /// </summary>
    public static class DungeonModes
    {
        /// <summary>
        /// The default mode for each known generator.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, DungeonMode> Defaults
            = new Dictionary<string, DungeonMode>(StringComparer.Ordinal)
        {
            ["DG_SunkenCrypt"]  = DungeonMode.Resources,
            ["DG_Cave"]         = DungeonMode.Resources,
            ["DG_DvergrTown"]   = DungeonMode.Resources,
            ["DG_MorkHalla"]    = DungeonMode.Resources,
            ["DG_Hole"]         = DungeonMode.Resources,
            ["DG_DvergrBoss"]   = DungeonMode.Resources
        };

        /// <summary>The default mode for a generator; off when it is not known.</summary>
        public static DungeonMode Default(string generator)
            => generator != null && Defaults.TryGetValue(generator, out var mode) ? mode : DungeonMode.Off;

        /// <summary>
        /// Whether a kind's work belongs in a mode at all.
        /// </summary>
        public static bool Allows(DungeonMode mode, DelveKind kind)
        {
            // Kinds not listed reach the default branch and are allowed in every mode, Off
            // included. FullReset is allowed only in Full, the resource kinds only in Resources,
            // and Chests in any mode except Full.
            switch (kind)
            {
                case DelveKind.FullReset: return mode == DungeonMode.Full;
                case DelveKind.MudPiles:
                case DelveKind.FrostCaveCrystals:
                case DelveKind.BlackCores:
                case DelveKind.Morkhalla:
                case DelveKind.Hole:
                case DelveKind.Queen: return mode == DungeonMode.Resources;
                case DelveKind.Chests: return mode != DungeonMode.Full;
                default: return true;
            }
        }
    }

    /// <summary>
    /// What remains to report for one site, from stored state only. <see cref="Remaining"/> is
    /// null when the record has nothing to measure from.
    /// </summary>
    public sealed class DungeonSiteReport
    {
        public string Id { get; }
        public DelveKind Kind { get; }
        public string Generator { get; }
        public Vec3 Entrance { get; }
        public ClockKind Clock { get; }
        public double? Remaining { get; }
        public bool Requested { get; }
        public bool EvaluationPending { get; }
        public bool Due { get; }
        public bool DryRun { get; }

        public DungeonSiteReport(
            string id, DelveKind kind, string generator, Vec3 entrance, ClockKind clock,
            double delay, Stamp? lastVisit, Stamp now, bool requested, bool dryRun, bool evaluationPending = false)
        {
            // All validation runs before any property is set, so a blank id or generator, or a NaN
            // or infinite entrance coordinate, throws and no report is built.
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Expected a site identity.", nameof(id));
            if (string.IsNullOrWhiteSpace(generator)) throw new ArgumentException("Expected a generator name.", nameof(generator));
            if (!Finite(entrance.X) || !Finite(entrance.Y) || !Finite(entrance.Z))
                throw new ArgumentException("Expected a finite entrance position.", nameof(entrance));

            Id = id;
            Kind = kind;
            Generator = generator;
            Entrance = entrance;
            Clock = clock;
            Requested = requested;
            DryRun = dryRun;
            EvaluationPending = evaluationPending;
            // A null lastVisit, or one missing the half that the clock reads, gives a null
            // Remaining, and Due is then true only when the site was requested. Example: a day
            // clock with delay 5, a visit on day 10 and now day 12 gives Remaining 3 and Due
            // false.
            var status = ClockRules.Inspect(clock, delay, lastVisit, now, requested);
            Remaining = status.remaining;
            Due = status.due;
        }

        /// <summary>
        /// NaN and both infinities count as not finite; every other float passes.
        /// </summary>
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    }

    public sealed class KindReport
    {
        public int Tracked { get; }
        public int Waiting { get; }
        public int Deferred { get; }
        public int Acted { get; }
        public IReadOnlyDictionary<GuardResult, int> Blocked { get; }
        public bool Active { get; }
        public bool DryRun { get; }
        public string Note { get; }

        public KindReport(int tracked, int waiting, int deferred, int acted,
            IReadOnlyDictionary<GuardResult, int> blocked, bool active, bool dryRun, string note = null)
        { Tracked = tracked; Waiting = waiting; Deferred = deferred; Acted = acted;
          // A null blocked map becomes an empty one, so Lines can enumerate Blocked without a null
          // check.
          Blocked = blocked ?? new Dictionary<GuardResult, int>(); Active = active; DryRun = dryRun; Note = note; }
    }

    public sealed class EngineStatus
    {
        private readonly Dictionary<DelveKind, KindReport> kinds = new Dictionary<DelveKind, KindReport>();
        /// <summary>
        /// Newest entries sit at the front, and after Resize or Record returns the list holds no
        /// more than capacity entries.
        /// </summary>
        private readonly LinkedList<string> actions = new LinkedList<string>();
        private int capacity;

        public EngineStatus(int lines) { Resize(lines); }
        public IEnumerable<string> LastActions => actions;

        public void Resize(int lines)
        {
            // Values below 1 become 1, so a zero or negative line count still keeps the newest
            // action. Shrinking drops the oldest entries from the end.
            capacity = Math.Max(1, lines);
            while (actions.Count > capacity) actions.RemoveLast();
        }

        public void Record(DelveKind kind, string what, bool dryRun, Stamp when)
        {
            // Example: day 12.5, kind Chests, dry run and what "restocked" give "day 12.5 Chests:
            // dry run: would have restocked".
            actions.AddFirst(Day(when) + " " + kind + ": " + (dryRun ? "dry run: would have " : "") + what);
            while (actions.Count > capacity) actions.RemoveLast();
        }

        /// <summary>
        /// Replaces any earlier report for the kind; a null report throws instead of being stored.
        /// </summary>
        public void Set(DelveKind kind, KindReport report) { kinds[kind] = report ?? throw new ArgumentNullException(nameof(report)); }
        public KindReport Get(DelveKind kind) => kinds.TryGetValue(kind, out var r) ? r : null;

        public IEnumerable<string> Lines(Stamp now, bool dryRunAll, Func<GuardResult, string> reason = null)
        {
            yield return "Delve status, " + Day(now) + (dryRunAll ? " (DRY RUN for every kind)" : "");
            // Walking the enum rather than the dictionary keeps the lines in declaration order,
            // and kinds with no stored report are skipped.
            foreach (DelveKind k in Enum.GetValues(typeof(DelveKind)))
            {
                if (!kinds.TryGetValue(k, out var r)) continue;
                if (!r.Active) { yield return k + ": off" + (r.Note != null ? " (" + r.Note + ")" : ""); continue; }
                // Only guard results with a positive count are listed, each named by the optional
                // reason function or else by its enum name.
                var why = string.Join(", ", r.Blocked.Where(b => b.Value > 0)
                    .Select(b => (reason != null ? reason(b.Key) : b.Key.ToString()) + " " + b.Value));
                yield return k + ": " + r.Tracked + " tracked, " + r.Waiting + " waiting, " + r.Deferred + " deferred, "
                             + r.Acted + " acted" + (why.Length > 0 ? ", blocked: " + why : "")
                             + (r.DryRun ? " (dry run)" : "") + (r.Note != null ? " (" + r.Note + ")" : "");
            }
            // Recorded actions follow the per-kind lines, indented and newest first.
            foreach (var line in actions) yield return "  " + line;
        }

        /// <summary>
        /// The day is shown with at most two decimals in invariant culture, so 3.456 becomes "day
        /// 3.46"; a stamp without a day shows "day ?".
        /// </summary>
        private static string Day(Stamp s) => s.HasDay ? "day " + s.Day.ToString("0.##", CultureInfo.InvariantCulture) : "day ?";
    }
}
