/*
 * Decides, for one chest at one moment, whether to skip it, start or clear its refill clock, keep
 * waiting, or restock it. ChestFacts carries what is known of the chest and ChestOptions the
 * settings. Decide combines them with the current Stamp into a ChestDecision, and UnitsLeft uses
 * the same facts to count down. Decide changes nothing itself: NewStamp, ClearsStamp, Forced and
 * KeepOpening tell the caller what to write.
 */
using System;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Chests
{
    public enum ChestAction
    {
        None,
        SkipPlayerBuilt,
        SkipNeverLoaded,
        SkipLoaded,
        ClearStamp,
        Stamp,
        Waiting,
        Restock
    }

    public sealed class ChestFacts
    {
        public ChestFacts(int? itemCount, Stamp? stamp, Stamp? seen, bool playerBuilt, bool heldByPlayer, bool inUse, bool liveInventory = false)
        {
            ItemCount = itemCount;
            Stamp = stamp;
            Seen = seen;
            PlayerBuilt = playerBuilt;
            HeldByPlayer = heldByPlayer;
            InUse = inUse;
            LiveInventory = liveInventory;
        }

        public int? ItemCount { get; }
        public Stamp? Stamp { get; }
        public Stamp? Seen { get; }
        public bool PlayerBuilt { get; }
        public bool HeldByPlayer { get; }
        public bool InUse { get; }
        public bool LiveInventory { get; }
    }

    public sealed class ChestOptions
    {
        public ChestOptions(ClockKind clock, double delay, bool resetOpened, bool restockLoaded)
        {
            Clock = clock;
            // The delay passes through ClockRules.Clamp with 30 as its third argument, so Delay
            // may differ from the value passed in.
            Delay = ClockRules.Clamp(clock, delay, 30d);
            ResetOpened = resetOpened;
            RestockLoaded = restockLoaded;
        }

        public ClockKind Clock { get; }
        public double Delay { get; }
        public bool ResetOpened { get; }
        public bool RestockLoaded { get; }
    }

    public sealed class ChestDecision
    {
        internal ChestDecision(ChestAction action, Stamp? newStamp = null, bool forced = false, bool keepOpening = false)
        {
            Action = action;
            NewStamp = newStamp;
            Forced = forced;
            KeepOpening = keepOpening;
        }

        public ChestAction Action { get; }
        public Stamp? NewStamp { get; }
        public bool Forced { get; }
        public bool KeepOpening { get; }
        /// <summary>
        /// True for the two actions after which the stored stamp should no longer exist.
        /// </summary>
        public bool ClearsStamp => Action == ChestAction.Restock || Action == ChestAction.ClearStamp;
    }

    public static class ChestRefill
    {
        // Only when nobody holds the chest and it has no live inventory.
        public static bool MayReplaceItems(bool heldByPlayer, bool liveInventory) => !heldByPlayer && !liveInventory;

        public static ChestDecision Decide(ChestFacts chest, Stamp now, ChestOptions options, bool regenerateNow = false)
        {
            if (chest == null) throw new ArgumentNullException("chest");
            if (options == null) throw new ArgumentNullException("options");
            if (chest.PlayerBuilt) return new ChestDecision(ChestAction.SkipPlayerBuilt);
            if (chest.ItemCount == null) return new ChestDecision(ChestAction.SkipNeverLoaded);
            var hold = !MayReplaceItems(chest.HeldByPlayer, chest.LiveInventory);
            var forced = false;
            // Without RestockLoaded, a held chest is never restocked: an existing stamp is dropped
            // with KeepOpening set, and no new clock is ever started.
            if (hold && !options.RestockLoaded)
            {
                if (chest.Stamp == null) return new ChestDecision(ChestAction.SkipLoaded);
                return new ChestDecision(ChestAction.ClearStamp, null, false, true);
            }
            // With RestockLoaded, a held chest still waits while it is in use; otherwise the
            // decision is marked Forced.
            if (hold)
            {
                if (chest.InUse) return new ChestDecision(ChestAction.SkipLoaded);
                forced = true;
            }
            var count = chest.ItemCount.Value;
            // Items left with ResetOpened off means the chest still has its loot, so its clock is
            // cleared rather than started.
            if (count > 0 && !options.ResetOpened) return new ChestDecision(chest.Stamp != null ? ChestAction.ClearStamp : ChestAction.None, null, forced);
            var stamp = chest.Stamp;
            Stamp? written = null;
            if (stamp == null)
            {
                // Items present with no stamp and no seen-empty record means nothing has been
                // taken yet, so no clock starts.
                if (count > 0 && chest.Seen == null) return new ChestDecision(ChestAction.None, null, forced);
                // Counted from when the checking began when there is nothing on record for this
                // chest yet, and from when it was last seen empty when there is.
                var started = options.RestockLoaded && chest.Seen != null && !After(chest.Seen.Value, now)
                    ? chest.Seen.Value.CompletedWith(now)
                    : now;
                // The new start is returned as NewStamp so that the caller can store it; a later
                // call then finds it in chest.Stamp.
                written = started;
                stamp = started;
            }
            // regenerateNow bypasses only this delay check; none of the skips above it.
            if (!regenerateNow && !ClockRules.Due(options.Clock, options.Delay, stamp.Value.CompletedWith(now), now))
            {
                // Reports Stamp if a clock was just started here, otherwise Waiting.
                return new ChestDecision(written != null ? ChestAction.Stamp : ChestAction.Waiting, written, forced);
            }
            // A due held chest is not restocked here. It reports SkipLoaded, or Stamp when the
            // clock was just started, always with Forced set.
            if (hold) return new ChestDecision(written != null ? ChestAction.Stamp : ChestAction.SkipLoaded, written, true);
            return new ChestDecision(ChestAction.Restock, written, forced);
        }

        // Whole units left before the chest's delay runs out, counted from its stamp or,
        // failing that, from when it was seen empty.
        public static int UnitsLeft(ChestFacts chest, Stamp now, ChestOptions options)
        {
            if (chest == null) throw new ArgumentNullException("chest");
            if (options == null) throw new ArgumentNullException("options");
            var since = chest.Stamp ?? chest.Seen;
            // With neither a stamp nor a seen time, the whole delay remains.
            if (since == null) return ClockRules.WholeUnitsLeft(options.Delay);
            return ClockRules.WholeUnitsLeft(ClockRules.Remaining(options.Clock, options.Delay, since.Value.CompletedWith(now), now));
        }

        private static bool After(Stamp a, Stamp b)
        {
            // Days are compared when both stamps have one, otherwise UTC when both have it. When
            // neither is shared, a does not count as after b, so Decide uses the seen time.
            if (!a.HasDay || !b.HasDay) return a.HasUtc && b.HasUtc && a.Utc > b.Utc;
            return a.Day > b.Day;
        }
    }
}
