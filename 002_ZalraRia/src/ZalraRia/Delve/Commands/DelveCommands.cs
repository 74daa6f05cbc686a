/*
 * Turns a typed command word into a DelveCommand and builds the text shown back to the user. Parse
 * recognizes words starting with the delve- prefix. Mode and Reply map a RegenerateVerdict to how
 * regeneration proceeds and what is said about it. KindWords feeds both the regen- suffixes that
 * Parse accepts and the command list in Help.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Surface;

namespace ZalraRia.Delve.Commands
{
    public enum CommandVerb
    {
        Help,
        Status,
        Regenerate,
        Surface
    }

    public enum RegenerateMode
    {
        SkipDelay,
        EvaluateNow,
        Refused
    }

    public static class DelveCommands
    {
        public const string Prefix = "delve-";

        public static DelveCommand Parse(string word)
        {
            // Null becomes empty and case is folded with the invariant culture, so " Delve-Status
            // " matches status; any word without the prefix gives the caller null.
            var lowered = (word ?? "").Trim().ToLowerInvariant();
            if (!lowered.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            var rest = lowered.Substring(Prefix.Length);
            if (rest == "status")
            {
                return new DelveCommand(CommandVerb.Status, null, SurfaceScope.All);
            }
            if (rest == "surface")
            {
                return new DelveCommand(CommandVerb.Surface, null, SurfaceScope.All);
            }
            if (rest == "surface-resources")
            {
                return new DelveCommand(CommandVerb.Surface, null, SurfaceScope.Resources);
            }
            if (rest == "surface-nature")
            {
                return new DelveCommand(CommandVerb.Surface, null, SurfaceScope.Nature);
            }
            // Plain regen covers every DelveKind value, in the order Enum.GetValues returns them,
            // which is sorted by value.
            if (rest == "regen")
            {
                return new DelveCommand(
                    CommandVerb.Regenerate,
                    Enum.GetValues(typeof(DelveKind)).Cast<DelveKind>().ToArray(),
                    SurfaceScope.All);
            }
            // The suffix lookup is exact and ordinal after lowercasing. So delve-regen-spawners
            // yields both spawner kinds, and an unknown suffix falls through to Help.
            if (rest.StartsWith("regen-", StringComparison.Ordinal) &&
                KindWords.TryGetValue(rest.Substring("regen-".Length), out var kinds))
            {
                return new DelveCommand(CommandVerb.Regenerate, kinds, SurfaceScope.All);
            }
            // Any other prefixed word, including delve- on its own, returns the Help verb.
            return new DelveCommand(CommandVerb.Help, null, SurfaceScope.All);
        }

        public static RegenerateMode Mode(RegenerateVerdict verdict)
        {
            // CheatOff, CheatLocked and any value not listed all evaluate now with the usual
            // delays instead of being refused.
            switch (verdict)
            {
                case RegenerateVerdict.Allowed: return RegenerateMode.SkipDelay;
                case RegenerateVerdict.NotAdmin: return RegenerateMode.Refused;
                default: return RegenerateMode.EvaluateNow;
            }
        }

        public static string Reply(RegenerateVerdict verdict, IReadOnlyList<DelveKind> kinds)
        {
            // Only the count is compared with the number of DelveKind values. Otherwise the enum
            // names are joined, so { Chests, Ice } reads "Chests, Ice".
            var which = kinds.Count == Enum.GetValues(typeof(DelveKind)).Length
                ? "every kind"
                : string.Join(", ", kinds);
            switch (verdict)
            {
                case RegenerateVerdict.Allowed:
                    return $"Delve: {which} will regenerate at the next check without waiting for the delay; players near and player buildings still hold sites back (details in the server log).";
                case RegenerateVerdict.CheatOff:
                    return $"Delve: {which} evaluated now with the usual delays; turn on Cheats / Regenerate Without Waiting to skip them.";
                case RegenerateVerdict.CheatLocked:
                    return $"Delve: {which} evaluated now with the usual delays; the Mischief gate locks the Regenerate cheat for you.";
                default:
                    return "Delve: only an admin can regenerate sites.";
            }
        }

        /// <summary>
        /// Keys must be lowercase to be reachable, because Parse lowercases the word before looking
        /// it up.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, DelveKind[]> KindWords =
            new Dictionary<string, DelveKind[]>(StringComparer.Ordinal)
            {
                ["chests"] = new[] { DelveKind.Chests },
                ["mudpiles"] = new[] { DelveKind.MudPiles },
                ["crystals"] = new[] { DelveKind.FrostCaveCrystals },
                ["blackcores"] = new[] { DelveKind.BlackCores },
                ["morkhalla"] = new[] { DelveKind.Morkhalla },
                ["hole"] = new[] { DelveKind.Hole },
                ["queen"] = new[] { DelveKind.Queen },
                ["kall"] = new[] { DelveKind.Kall },
                ["armor"] = new[] { DelveKind.AncientArmor },
                ["obsidian"] = new[] { DelveKind.Obsidian },
                ["flametal"] = new[] { DelveKind.Flametal },
                ["ice"] = new[] { DelveKind.Ice },
                ["fullreset"] = new[] { DelveKind.FullReset },
                ["spawners"] = new[] { DelveKind.CampSpawners, DelveKind.DungeonSpawners }
            };

        /// <summary>
        /// Builds a new array on every call; the second line lists one delve-regen- entry for each
        /// KindWords key.
        /// </summary>
        public static IReadOnlyList<string> Help() => new[]
        {
            "Delve commands (in chat: /kick <command>, in the F5 console: kick <command>):",
            "  delve-status   delve-regen   " + string.Join("   ", KindWords.Keys.Select(k => "delve-regen-" + k)),
            "  delve-surface   delve-surface-resources   delve-surface-nature   (admins: bring back felled trees, bushes, rocks, ore and pickables in generated zones around you; never near player buildings)",
            "  Regenerating skips the delay only while Cheats / Regenerate Without Waiting is on; players near and player buildings always hold sites back."
        };
    }
}
