using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Localization
{
    public readonly struct TextKey
    {
        public TextKey(string key, int arguments, params string[] named)
        {
            Key = key;
            Arguments = arguments;
            // Named selectors are sorted ordinally, so the order they are passed in never matters
            // when two keys are compared. With no names given, params yields an empty array.
            Named = named.OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public string Key { get; }
        public int Arguments { get; }
        public IReadOnlyList<string> Named { get; }
    }

    public static class DelveTextKeys
    {
        public const string DaysOne = "days_one";
        public const string DaysMany = "days_many";
        public const string HoursOne = "hours_one";
        public const string HoursMany = "hours_many";
        public const string ChestRefill = "chest_refill";
        public const string ChestRefillLeftovers = "chest_refill_leftovers";
        public const string ChestDue = "chest_due";
        // Everyone's history and a player's own; 'last', 'lastago', 'first'
        // and 'firstago' are the named selectors.
        public const string HistoryMany = "history_many";
        public const string HistoryOnce = "history_once";
        // The words a player's own history line is built from.
        public const string HistoryYou = "history_you";
        public const string HistoryToday = "history_today";
        public const string HistoryYesterday = "history_yesterday";
        public const string HistoryDaysAgo = "history_days_ago";
        public const string ImportDone = "import_done";
        public const string ServerOnlyIdle = "server_only_idle";
        // History templates carry literal braces: the catalog form doubles them and
        // the reader undoes that by formatting with an empty argument set. Any other
        // key is text meant to be read as it is.
        public static string ToCatalog(string key, string text) =>
            IsHistoryTemplate(key) ? text.Replace("{", "{{").Replace("}", "}}") : text;

        /// <summary>
        /// Formatting with no arguments turns each doubled brace back into one. A single brace left
        /// in catalog text would make string.Format throw a FormatException.
        /// </summary>
        public static string FromCatalog(string key, string text) =>
            IsHistoryTemplate(key)
                ? string.Format(CultureInfo.InvariantCulture, text)
                : text;

        /// <summary>
        /// Only these two keys round-trip through brace doubling. Every other key passes through
        /// unchanged in both directions.
        /// </summary>
        private static bool IsHistoryTemplate(string key) =>
            key == HistoryMany || key == HistoryOnce;

        /// <summary>
        /// The key is "guard_" followed by the lower-cased enum member name, so renaming a member
        /// renames its key.
        /// </summary>
        public static string Guard(GuardResult guard) =>
            "guard_" + guard.ToString().ToLowerInvariant();

        /// <summary>
        /// The list is built once, on first read of All. Because it is lazy, SiteKinds and
        /// BiomeKinds are already assigned by the time this runs, even though they are declared
        /// below.
        /// </summary>
        private static readonly Lazy<TextKey[]> all = new Lazy<TextKey[]>(() =>
        {
            var keys = new List<TextKey>
            {
                new TextKey("step_aside_rooms", 1),
                new TextKey("step_aside_fullreset", 1),
                new TextKey("step_aside_chests", 1),
                new TextKey("step_aside_resources", 1),
                new TextKey("step_aside_respawn", 1),
                new TextKey(DaysOne, 0),
                new TextKey(DaysMany, 1),
                new TextKey(HoursOne, 0),
                new TextKey(HoursMany, 1),
                new TextKey(ChestRefill, 1),
                new TextKey(ChestRefillLeftovers, 1),
                new TextKey(ChestDue, 0),
                new TextKey(HistoryMany, 0, "last", "lastago", "first", "firstago"),
                new TextKey(HistoryOnce, 0, "last", "lastago"),
                // A player's own history.
                new TextKey(HistoryYou, 0),
                new TextKey(HistoryToday, 0),
                new TextKey(HistoryYesterday, 0),
                new TextKey(HistoryDaysAgo, 1),
                new TextKey("import_done", 2),
                new TextKey(ServerOnlyIdle, 0)
            };

            // Each site kind contributes three keys: its stem followed by _inside, _entrance and
            // _due. NoticeText.Site must produce the same suffixes.
            foreach (var kind in SiteKinds)
            {
                var stem = kind.Item2;
                keys.Add(new TextKey(stem + "_inside", 1));
                keys.Add(new TextKey(stem + "_entrance", 1));
                keys.Add(new TextKey(stem + "_due", 0));
            }
            foreach (var kind in BiomeKinds)
            {
                var stem = kind.Item2;
                // A biome key is the stem itself, so the stems already carry the "biome_" prefix.
                keys.Add(new TextKey(stem, 1));
            }
            foreach (GuardResult guard in Enum.GetValues(typeof(GuardResult)))
            {
                // Clear never produces a notice, so it has no key.
                if (guard == GuardResult.Clear) continue;
                keys.Add(new TextKey(Guard(guard), 0));
            }
            return keys.ToArray();
        });

        public static IReadOnlyList<TextKey> All => all.Value;

        public static readonly IReadOnlyList<(DelveKind, string)> SiteKinds = Array.AsReadOnly(new[]
        {
            (DelveKind.MudPiles, "mudpiles"),
            (DelveKind.FrostCaveCrystals, "crystals"),
            (DelveKind.BlackCores, "blackcores"),
            (DelveKind.Morkhalla, "morkhalla"),
            (DelveKind.Hole, "hole"),
            (DelveKind.Queen, "queen"),
            (DelveKind.FullReset, "fullreset"),
            (DelveKind.Kall, "kall")
        });

        public static readonly IReadOnlyList<(DelveKind, string)> BiomeKinds = Array.AsReadOnly(new[]
        {
            (DelveKind.AncientArmor, "biome_mistlands"),
            (DelveKind.Obsidian, "biome_mountain"),
            (DelveKind.Flametal, "biome_ashlands"),
            (DelveKind.Ice, "biome_deepnorth")
        });
    }

    public static class NoticeText
    {
        public static (string, int) Duration(ClockKind clock, int units)
        {
            // A count of one selects the singular key, which declares no arguments, but 1 is still
            // returned alongside it. Any other count, including zero, uses the plural key with the
            // count.
            if (clock == ClockKind.RealHours)
                return units == 1 ? (DelveTextKeys.HoursOne, 1) : (DelveTextKeys.HoursMany, units);
            return units == 1 ? (DelveTextKeys.DaysOne, 1) : (DelveTextKeys.DaysMany, units);
        }

        public static string Site(DelveKind kind, SiteNotice notice)
        {
            // Select yields the stem string, so FirstOrDefault is null when the kind has no site
            // entry, and that null triggers the exception.
            var stem = DelveTextKeys.SiteKinds.Where(s => s.Item1 == kind).Select(s => s.Item2).FirstOrDefault()
                       ?? throw new ArgumentException($"{kind} has no site notices.", nameof(kind));
            // The suffix is the lower-cased SiteNotice name. For example, Morkhalla with Due gives
            // "morkhalla_due", which must be one of the three suffixes listed in All.
            return stem + "_" + notice.ToString().ToLowerInvariant();
        }

        public static string Biome(DelveKind kind) =>
            DelveTextKeys.BiomeKinds.Where(b => b.Item1 == kind).Select(b => b.Item2).FirstOrDefault()
            ?? throw new ArgumentException($"{kind} has no biome notice.", nameof(kind));
    }

    /// <summary>
    /// Which of a player's regions were under the player's feet last time the rule
    /// looked, and when each last earned a notice. Per player, so nobody else's
    /// crossing moves it.
    /// </summary>
    public sealed class NoticeCooldown
    {
        private readonly Dictionary<(long, string), (bool inside, double when)> state =
            new Dictionary<(long, string), (bool, double)>();

        public bool Enter(long player, string biome, bool inside, double nowMinutes, double cooldownMinutes)
        {
            // A null biome is stored under the same key as an empty name.
            var key = (player, biome ?? "");
            state.TryGetValue(key, out var before);
            var seen = state.ContainsKey(key);
            // A notice fires only on a transition from outside (or never seen) to inside, and only
            // once the cooldown has passed since the last notice. A player who stays inside gets
            // no repeat.
            var fresh = inside && (!seen || !before.inside)
                        && (!seen || double.IsNegativeInfinity(before.when) || nowMinutes - before.when >= cooldownMinutes);
            // The stored time is when a notice was last given here, so a crossing
            // back inside within the cooldown stays quiet.
            state[key] = (inside, fresh ? nowMinutes : (seen ? before.when : double.NegativeInfinity));
            return fresh;
        }
        /// <summary>Forget a player's record of where he stood, with the key he is
        /// remembered under. Called when a player leaves, so players come and go for
        /// the whole of a host's sitting without the record growing with them,
        /// and a new player's first step inside a biome is a first stepping, not a
        /// re-entry on a name that a departed player happened to share.</summary>
        public void Forget(long player)
        {
            // The matching keys are copied first, because removing from a dictionary while
            // enumerating its Keys would throw.
            foreach (var key in state.Keys.Where(k => k.Item1 == player).ToList()) state.Remove(key);
        }
    }
}
