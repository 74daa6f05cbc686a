using System;
using System.Collections.Generic;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Commands
{
    /// <summary>Clears the bestiary's world claims after a regenerate that covers every kind.</summary>
    public static class BestiaryClaimReset
    {
        public static readonly Version Version = new Version(1, 0);
        /// <summary>
        /// Capability id the bestiary add-on is matched by.
        /// </summary>
        public const string CapabilityId = "cyribex.bestiary.world";

        /// <summary>
        /// Only Regenerate counts, and its kinds must cover every DelveKind, in any order and with
        /// duplicates allowed.
        /// </summary>
        public static bool Clears(DelveCommand command)
            => command.Verb == CommandVerb.Regenerate && CoversEveryKind(command.Kinds);

        /// <summary>Arms only for a current-session, non-preview reset of every kind that skips the delay.</summary>
        public static bool Arms(bool everyKind, bool dryRun, bool skipDelay, int acceptedCount)
            => everyKind && !dryRun && skipDelay && acceptedCount > 0;

        public static bool CoversEveryKind(IEnumerable<DelveKind> kinds)
        {
            var distinct = new HashSet<DelveKind>();
            foreach (var kind in kinds) distinct.Add(kind);
            // Compares against the count of enum values, so adding a DelveKind raises the number
            // of kinds needed.
            return distinct.Count == Enum.GetValues(typeof(DelveKind)).Length;
        }

        /// <summary>
        /// Runs reset only when clear is true and reset is set, and returns its count; otherwise it
        /// returns 0 without running anything.
        /// </summary>
        public static int Apply(Func<int>? reset, bool clear)
            => !clear || reset == null ? 0 : reset();
    }
}
