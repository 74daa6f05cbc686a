/*
 * Tracks one reset of every kind: Request arms the accepted kinds, each check starts with
 * BeginCheck while NoteFailure marks armed kinds that failed, and NoteSwept retires a kind only on
 * a clean sweep, returning true once the last one goes.
 */
using System.Collections.Generic;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Commands
{
    /// <summary>Tracks whether a current-session reset of every kind has completed successfully.</summary>
    public sealed class ClaimClearWatch
    {
        private readonly HashSet<DelveKind> pending = new HashSet<DelveKind>();
        private readonly HashSet<DelveKind> failed = new HashSet<DelveKind>();

        public bool Request(bool everyKind, bool dryRun, bool skipDelay, IReadOnlyCollection<DelveKind>? accepted)
        {
            if (accepted == null || !BestiaryClaimReset.Arms(everyKind, dryRun, skipDelay, accepted.Count)) return false;
            // Re-arming drops any earlier round's pending kinds and failures.
            pending.Clear(); failed.Clear();
            foreach (var kind in accepted) pending.Add(kind);
            return pending.Count > 0;
        }

        public void BeginCheck() => failed.Clear();
        public void NoteFailure(DelveKind kind) { if (pending.Contains(kind)) failed.Add(kind); }
        public void Cancel() { pending.Clear(); failed.Clear(); }

        /// <summary>True when every armed kind completed its sweep successfully.</summary>
        public bool NoteSwept(DelveKind kind, int deferred)
        {
            // Deferred work or a failure in this check keeps the kind pending for a later sweep.
            if (!pending.Contains(kind) || deferred > 0 || failed.Contains(kind)) return false;
            pending.Remove(kind);
            return pending.Count == 0;
        }
    }
}
