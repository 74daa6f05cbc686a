/*
 * Keeps, per chest, who first and who last searched it and on which day, and turns that into a
 * message said before a restock. Opened builds the next Record from the previous one. Message,
 * called directly or through Notice, fills the Once or Many template from HistoryWords, and Ago
 * turns day gaps into words.
 */
using System;
using System.Globalization;

namespace ZalraRia.Delve.Chests
{
    public sealed class HistoryWords
    {
        public HistoryWords(string many, string once, string you, string today, string yesterday, string daysAgo)
        {
            Many = many ?? throw new ArgumentNullException("many");
            Once = once ?? throw new ArgumentNullException("once");
            You = you ?? throw new ArgumentNullException("you");
            Today = today ?? throw new ArgumentNullException("today");
            Yesterday = yesterday ?? throw new ArgumentNullException("yesterday");
            DaysAgo = daysAgo ?? throw new ArgumentNullException("daysAgo");
        }

        public string Many { get; }
        public string Once { get; }
        public string You { get; }
        public string Today { get; }
        public string Yesterday { get; }
        public string DaysAgo { get; }
    }

    public static class ChestHistory
    {
        public sealed class Record
        {
            public Record(string firstBy, int firstDay, string lastBy, int lastDay)
            {
                FirstBy = firstBy ?? ""; FirstDay = firstDay;
                LastBy = lastBy ?? ""; LastDay = lastDay;
            }

            public string FirstBy { get; }
            public int FirstDay { get; }
            public string LastBy { get; }
            public int LastDay { get; }
            /// <summary>
            /// Only the last name decides emptiness, so Record.None and any record built with a
            /// null or empty lastBy count as having no history.
            /// </summary>
            public bool Empty => LastBy.Length == 0;
            public static Record None { get; } = new Record("", -1, "", -1);
        }

        /// <summary>
        /// Shifts days by one so that a stored 0 can mean no day: day 0 stores 1, day 5 stores 6,
        /// and every negative day, such as None's -1, stores 0. Decode reverses this and gives -1
        /// for 0 or below.
        /// </summary>
        public static int Encode(int day) => day < 0 ? 0 : day + 1;
        public static int Decode(int stored) => stored > 0 ? stored - 1 : -1;

        // What should be remembered once the player is known to have searched the chest.
        // The first slot is written once and never changed.
        public static Record Opened(Record before, string player, int today)
        {
            if (before == null) throw new ArgumentNullException("before");
            // An empty FirstBy means nobody has opened the chest yet. For example, before
            // (p,3,q,5) opened by r on day 9 gives (p,3,r,9), while Record.None gives (r,9,r,9).
            var kept = before.FirstBy.Length > 0;
            return new Record(kept ? before.FirstBy : player, kept ? before.FirstDay : today, player, today);
        }

        // The message to say before the chest is restocked, or null when its history is unknown.
        public static string Message(Record before, string player, int today, HistoryWords words)
        {
            if (before == null) throw new ArgumentNullException("before");
            if (words == null) throw new ArgumentNullException("words");
            if (before.Empty) return null;
            // Names are compared ordinally with the current player's, so the reader's own name is
            // replaced by the You word.
            var last = before.LastBy == player ? words.You : before.LastBy;
            var first = before.FirstBy == player ? words.You : before.FirstBy;
            // Once is chosen only when the same player on the same day is both first and last, as
            // right after a first Opened; every other case uses Many.
            return (before.FirstBy == before.LastBy && before.FirstDay == before.LastDay ? words.Once : words.Many)
                .Replace("{last}", last).Replace("{lastago}", Ago(today - before.LastDay, words))
                .Replace("{first}", first).Replace("{firstago}", Ago(today - before.FirstDay, words));
        }

        // The message to say before the chest is restocked, or null when nothing should be said.
        public static string Notice(Record before, string player, int today, HistoryWords words, bool notify)
        {
            if (!notify) return null;
            return Message(before, player, today, words);
        }

        private static string Ago(int days, HistoryWords words)
        {
            // Zero or negative gaps, such as a recorded day later than today, read as today. For
            // example, today 10 and last day 7 gives DaysAgo formatted with 3 as its {0} argument.
            if (days <= 0) return words.Today;
            if (days == 1) return words.Yesterday;
            return string.Format(CultureInfo.InvariantCulture, words.DaysAgo, days);
        }
    }
}
