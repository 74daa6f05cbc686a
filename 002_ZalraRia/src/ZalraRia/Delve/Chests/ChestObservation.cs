using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Chests
{
    // How the clock of a watched chest should change.
    public enum SeenChange
    {
        None,    // keep what is there
        Start,   // first time seen empty — begin the count
        Clear    // it has the loot again
    }

    public enum ChestOpener
    {
        None,
        Remote,
        Local
    }

    public sealed class ChestObservationResult
    {
        internal ChestObservationResult(SeenChange seen, bool tellHistory, string noticeKey)
        {
            Seen = seen;
            TellHistory = tellHistory;
            NoticeKey = noticeKey;
        }

        public SeenChange Seen { get; }
        public bool TellHistory { get; }
        public string NoticeKey { get; }
    }

    public static class ChestObservation
    {
        // What watching a chest should do on its own, without reading its stamp.
        public static ChestObservationResult Observe(int? count, bool clocked, bool seen, bool open, bool newOpening, bool resetOpened)
        {
            // History is told only on an opening that is both current and new.
            var tellHistory = open && newOpening;
            // An unknown item count leaves the clock alone but can still tell history.
            if (!count.HasValue) return new ChestObservationResult(SeenChange.None, tellHistory, null);
            var empty = count.Value == 0;
            // Never means neither a clock stamp nor a seen mark exists yet.
            var never = !clocked && !seen;
            var stamp = SeenChange.None;
            if (empty && never) stamp = SeenChange.Start;
            else if (!empty && !resetOpened) stamp = SeenChange.Clear;
            else if (tellHistory && resetOpened && never) stamp = SeenChange.Start;
            // & binds tighter than |, so this reads open && (empty | resetOpened); Key with one
            // unit left always gives a refill key here, never chest_due.
            var key = open && empty | resetOpened ? Key(empty, 1) : null;
            return new ChestObservationResult(stamp, tellHistory, key);
        }

        // Tells whether someone has the chest open.
        public static ChestOpener OpenerOf(bool open, long owner, long session, bool ownerConnected, bool localHook, bool localPlayer)
        {
            // Owner 0 means nobody holds the chest.
            if (!open || owner == 0) return ChestOpener.None;
            if (owner != session)
            {
                // An opener on another session counts only while connected and when no local hook
                // is reporting.
                if (!ownerConnected || localHook) return ChestOpener.None;
                return ChestOpener.Remote;
            }
            if (!localHook || !localPlayer) return ChestOpener.None;
            return ChestOpener.Local;
        }

        // The message key for a chest: refilled while empty, refilled with leftovers, or due.
        public static string Key(bool empty, int unitsLeft)
        {
            // Any time left yields a refill key; zero or less means the chest is due.
            if (unitsLeft > 0) return empty ? "chest_refill" : "chest_refill_leftovers";
            return "chest_due";
        }
    }
}
