/*
 * Times one delve check and returns it as a single log line. Begin takes a start timestamp and the
 * GC collection counts, or returns null when timing is disabled. Start returns 0 for a null
 * instance, so a call site can always hold a start value. Stage and Report add rows in call order.
 * Finish writes the totals, the GC deltas, the stages and the reports as key=value text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Runtime
{
    internal sealed class DelveCheckTiming
    {
        private readonly long started = Stopwatch.GetTimestamp();
        /// <summary>
        /// These counts are taken at construction. Finish subtracts them to show how many
        /// collections of each generation ran during the check.
        /// </summary>
        private readonly int gc0 = GC.CollectionCount(0), gc1 = GC.CollectionCount(1), gc2 = GC.CollectionCount(2);
        private readonly List<(string Name, DelveKind? Kind, long Ticks, int Scanned, int Candidates, int Chars)> stages = new List<(string, DelveKind?, long, int, int, int)>();
        private readonly List<(DelveKind Kind, int Tracked, int Waiting, int Deferred, int Acted)> reports = new List<(DelveKind, int, int, int, int)>();
        internal static DelveCheckTiming Begin(bool enabled) { return enabled ? new DelveCheckTiming() : null; }
        /// <summary>
        /// A zero start only stands in when timing is off; Stage must still be called on a non-null
        /// instance.
        /// </summary>
        internal static long Start(DelveCheckTiming timing) { return timing == null ? 0L : Stopwatch.GetTimestamp(); }
        internal void Stage(string name, long start, DelveKind? kind = null, int scanned = 0, int candidates = 0, int chars = 0)
        {
            // These are Stopwatch ticks, not TimeSpan ticks, so Finish also prints
            // Stopwatch.Frequency to make them convertible.
            long ticks = Stopwatch.GetTimestamp() - start;
            stages.Add((name, kind, ticks, scanned, candidates, chars));
        }
        internal void Report(DelveKind kind, KindReport report) { reports.Add((kind, report.Tracked, report.Waiting, report.Deferred, report.Acted)); }
        internal string Finish(int frame, int thread, bool dawn, double day, int worldZdos, IEnumerable<DelveKind> sweeping, int budgetLeft, bool completed, bool sidecarDirty, int serviceFailures)
        {
            // Worked example: 25000 ticks at a frequency of 10000000 prints ms=2.500.
            long total = Stopwatch.GetTimestamp() - started;
            int c0 = GC.CollectionCount(0) - gc0, c1 = GC.CollectionCount(1) - gc1, c2 = GC.CollectionCount(2) - gc2;
            var text = new StringBuilder("stall-timing event=delve-check");
            // InvariantCulture keeps '.' as the decimal separator, so the line reads the same
            // under any locale.
            text.Append(" frame=").Append(frame).Append(" thread=").Append(thread).Append(" dawn=").Append(dawn)
                .Append(" day=").Append(day.ToString("F6", CultureInfo.InvariantCulture)).Append(" world_zdos=").Append(worldZdos)
                .Append(" ticks=").Append(total).Append(" frequency=").Append(Stopwatch.Frequency)
                .Append(" ms=").Append((total * 1000.0 / Stopwatch.Frequency).ToString("F3", CultureInfo.InvariantCulture))
                .Append(" gc=").Append(c0).Append('/').Append(c1).Append('/').Append(c2)
                .Append(" completed=").Append(completed).Append(" service_failures=").Append(serviceFailures).Append(" budget_left=").Append(budgetLeft)
                .Append(" sidecar_dirty=").Append(sidecarDirty).Append(" sweeping=[");
            bool first = true;
            // The flag puts commas only between kinds, so an empty sweep prints "sweeping=[]".
            foreach (DelveKind kind in sweeping) { if (!first) text.Append(','); text.Append(kind); first = false; }
            text.Append("] stages=[");
            for (int i = 0; i < stages.Count; i++)
            {
                // Entries are separated by ';' and their fields by ',', which keeps each entry
                // splittable.
                if (i > 0) text.Append(';');
                (string name, DelveKind? kind, long ticks, int scanned, int candidates, int chars) = stages[i];
                text.Append(name);
                if (kind.HasValue) text.Append('.').Append(kind.Value);
                text.Append(":ticks=").Append(ticks).Append(",scanned=").Append(scanned)
                    .Append(",candidates=").Append(candidates).Append(",chars=").Append(chars);
            }
            text.Append("] reports=[");
            for (int i = 0; i < reports.Count; i++)
            {
                if (i > 0) text.Append(';');
                (DelveKind kind, int tracked, int waiting, int deferred, int acted) = reports[i];
                text.Append(kind).Append(":tracked=").Append(tracked).Append(",waiting=").Append(waiting)
                    .Append(",deferred=").Append(deferred).Append(",acted=").Append(acted);
            }
            // This bracket closes the reports list, the last field of the line.
            return text.Append(']').ToString();
        }
    }
}
