/*
 * Works out how many rooms each dungeon generator gets. RoomsFile.Parse reads per-generator counts
 * from a small YAML file, keeping the raw numbers and turning malformed, Hildir or config-owned
 * entries into error lines. RoomSettings carries the config's global counts and three per-type
 * overrides. Effective combines both for one generator name, and every count it returns passes
 * through Clamp. Unknown lists file entries that a given set of generator names lacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Delve.Data;

namespace ZalraRia.Delve.Rooms
{
    /// <summary>A room count. Minimum and maximum are stored in whatever order
    /// the writer gave them.</summary>
    public readonly struct RoomCounts : IEquatable<RoomCounts>
    {
        /// <summary>
        /// No range or order is enforced here; RoomRules.Clamp is what brings a pair into range.
        /// </summary>
        public RoomCounts(int min, int max) { Min = min; Max = max; }

        public int Min { get; }
        public int Max { get; }

        public bool Equals(RoomCounts other) => Min == other.Min && Max == other.Max;
        public override bool Equals(object obj) => obj is RoomCounts other && Equals(other);
        /// <summary>
        /// Equal pairs hash alike, matching Equals; (10, 20) gives 10 * 1009 + 20 = 10110.
        /// </summary>
        public override int GetHashCode() => Min * 1009 + Max;
        public override string ToString() => Min + "/" + Max;
    }

    /// <summary>One generator's own settings.</summary>
    public readonly struct RoomOverride
    {
        /// <summary>
        /// When Enabled is false, Pick ignores Min and Max and uses the global counts instead.
        /// </summary>
        public RoomOverride(bool enabled, int min, int max)
        {
            Enabled = enabled;
            Min = min;
            Max = max;
        }

        public bool Enabled { get; }
        public int Min { get; }
        public int Max { get; }
    }

    /// <summary>What the running server is configured to do.</summary>
    public sealed class RoomSettings
    {
        /// <summary>
        /// Enabled false makes Effective return null for every generator, overrides included.
        /// </summary>
        public RoomSettings(bool enabled, int min, int max, RoomOverride forestCrypt, RoomOverride sunkenCrypt, RoomOverride cave)
        {
            Enabled = enabled;
            Min = min;
            Max = max;
            ForestCrypt = forestCrypt;
            SunkenCrypt = sunkenCrypt;
            Cave = cave;
        }

        public bool Enabled { get; }
        public int Min { get; }
        public int Max { get; }
        public RoomOverride ForestCrypt { get; }
        public RoomOverride SunkenCrypt { get; }
        public RoomOverride Cave { get; }
    }

    /// <summary>
    /// Delve.Rooms.yml:
    /// <code>
    /// overrides:
    ///   DG_GoblinCamp: {min: 30, max: 34}
    /// </code>
    /// Entries for the generators the config sets, and for DG_Hildir_*, are
    /// reported and not used. Named overrides are arbitrary generator names,
    /// so the set cannot be checked for spelling.
    /// </summary>
    public sealed class RoomsFile
    {
        RoomsFile(IReadOnlyDictionary<string, RoomCounts> overrides, IReadOnlyList<string> errors)
        {
            Overrides = overrides;
            Errors = errors;
        }

        public IReadOnlyDictionary<string, RoomCounts> Overrides { get; }

        /// <summary>Reasons entries were not used.</summary>
        public IReadOnlyList<string> Errors { get; }

        public static RoomsFile Parse(string text)
        {
            var errors = new List<string>();
            // Names match case-sensitively, so a differently cased name is a separate entry.
            var overrides = new Dictionary<string, RoomCounts>(StringComparer.Ordinal);
            // The reader gets the same errors list that entry problems go into; without an
            // overrides section the result has no overrides.
            var sections = MiniYaml.Read(text, errors);

            if (sections.TryGetValue("overrides", out var entries))
            {
                foreach (var entry in entries)
                {
                    // The shape check runs first, so a malformed Hildir or config entry is
                    // reported as malformed. Min and max must be invariant-culture integers, so a
                    // value such as 1.5 fails.
                    if (entry.Map == null ||
                        !entry.Map.TryGetValue("min", out var minText) ||
                        !entry.Map.TryGetValue("max", out var maxText) ||
                        !int.TryParse(minText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var min) ||
                        !int.TryParse(maxText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var max))
                    {
                        errors.Add("line " + entry.Line + ": '" + entry.Name + "' needs {min: <whole number>, max: <whole number>}");
                        continue;
                    }

                    if (RoomRules.Protected(entry.Name))
                    {
                        errors.Add("line " + entry.Line + ": '" + entry.Name + "' is never changed (Hildir's dungeons keep their size)");
                        continue;
                    }

                    if (RoomRules.ConfigGenerators.Contains(entry.Name))
                    {
                        errors.Add("line " + entry.Line + ": '" + entry.Name + "' is set in the Rooms section of " +
                            "the config; this entry is ignored");
                        continue;
                    }

                    // Values are kept as written, unclamped and possibly with min above max; a
                    // repeated name silently overwrites the earlier entry.
                    overrides[entry.Name] = new RoomCounts(min, max);
                }
            }

            return new RoomsFile(overrides, errors);
        }

        public static RoomsFile Empty { get; } =
            new RoomsFile(new Dictionary<string, RoomCounts>(), Array.Empty<string>());
    }

    /// <summary>
    /// The room counts the server applies to each dungeon generator.
    /// </summary>
    public static class RoomRules
    {
        /// <summary>
        /// Clamp keeps min within 10..120 and max within 10..1000.
        /// </summary>
        public const int MinFloor = 10;
        public const int MinCap = 120;
        public const int MaxCap = 1000;

        /// <summary>
        /// Hildir's mini-dungeons keep their vanilla size.
        /// </summary>
        public static bool Protected(string generator) =>
            generator != null && generator.StartsWith("DG_Hildir_", StringComparison.Ordinal);

        public const string ForestCrypt = "DG_ForestCrypt";
        public const string SunkenCrypt = "DG_SunkenCrypt";
        public const string Cave = "DG_Cave";

        /// <summary>Settable values, whatever the order.</summary>
        public static RoomCounts Clamp(int min, int max)
        {
            // Each bound is clamped on its own, then max is raised to at least min; min is never
            // lowered. Clamp(200, 50): lo 120, hi 50, result 120/120. Clamp(5, 2000) gives
            // 10/1000.
            var lo = Math.Min(MinCap, Math.Max(MinFloor, min));
            var hi = Math.Min(MaxCap, Math.Max(MinFloor, max));
            return new RoomCounts(lo, Math.Max(lo, hi));
        }

        /// <summary>What the server is configured to honour, or null for a
        /// generator this mod does not scale and a vanilla value must stand.</summary>
        public static RoomCounts? Effective(string generator, RoomSettings settings, RoomsFile file)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));
            if (file == null)
                throw new ArgumentNullException(nameof(file));

            // Hildir generators and empty names get null even when the file or config lists values
            // for them.
            if (!settings.Enabled || string.IsNullOrEmpty(generator) || Protected(generator))
                return null;

            RoomCounts? picked;
            switch (generator)
            {
                // The three config generators never consult the file; Parse already drops file
                // entries for them.
                case ForestCrypt:
                    picked = Pick(settings.ForestCrypt, settings);
                    break;
                case SunkenCrypt:
                    picked = Pick(settings.SunkenCrypt, settings);
                    break;
                case Cave:
                    picked = Pick(settings.Cave, settings);
                    break;
                default:
                    // A file entry wins before the vanilla check, so a name outside
                    // VanillaGenerators still gets its clamped counts.
                    if (file.Overrides.TryGetValue(generator, out var listed))
                        return Clamp(listed.Min, listed.Max);
                    if (!VanillaGenerators.Contains(generator))
                        return null;
                    // A vanilla generator without its own entry shares the global pair; a global
                    // 5/2000 becomes 10/1000.
                    picked = Clamp(settings.Min, settings.Max);
                    break;
            }

            return picked;
        }

        /// <summary>
        /// Both branches clamp; a disabled override's own numbers are never read.
        /// </summary>
        static RoomCounts Pick(RoomOverride o, RoomSettings s) =>
            o.Enabled ? Clamp(o.Min, o.Max) : Clamp(s.Min, s.Max);

        /// <summary>Generators the config itself sets, one per dungeon type it
        /// names.</summary>
        public static IReadOnlyList<string> ConfigGenerators { get; } = Array.AsReadOnly(new[] { ForestCrypt, SunkenCrypt, Cave });

        /// <summary>
        /// These receive the global counts when the file has no entry for them; any other name
        /// without a file entry gets null from Effective.
        /// </summary>
        public static IReadOnlyList<string> VanillaGenerators { get; } = Array.AsReadOnly(new[]
        {
            "DG_AshlandRuins",
            "DG_Cave",
            "DG_DvergrBoss",
            "DG_DvergrTown",
            "DG_ForestCrypt",
            "DG_FortressRuins",
            "DG_GoblinCamp",
            "DG_HalfBurried_ForestCrypt",
            "DG_Hole",
            "DG_MeadowsFarm",
            "DG_MeadowsVillage",
            "DG_MorkHalla",
            "DG_NorthVillage",
            "DG_SunkenCrypt",
        });

        /// <summary>Named overrides the running map does not read. They still
        /// get applied; surfacing the names is what makes a typo findable.</summary>
        public static IReadOnlyList<string> Unknown(RoomsFile file, IEnumerable<string> knownGenerators)
        {
            // A null name list counts as empty, so every override key is returned.
            var known = new HashSet<string>(knownGenerators ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Ordinal sorting gives the same list order on every run, whatever the dictionary's
            // order.
            return file.Overrides.Keys.Where(g => !known.Contains(g)).OrderBy(g => g, StringComparer.Ordinal).ToArray();
        }
    }
}
