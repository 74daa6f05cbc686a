/*
 * Reads and writes the dungeon modes file. Parse takes the "dungeons" section of MiniYaml text
 * into a generator-to-mode map and keeps a message for each entry it rejects. ModeOf answers from
 * that map or falls back to the generator's default. WithMissing adds defaults for generators the
 * map lacks, and Write renders any map back as sorted text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Data
{
    /// <summary>The Delve.Dungeons.yml: the mode each dungeon generator is under.</summary>
    public sealed class DungeonsFile
    {
        DungeonsFile(IReadOnlyDictionary<string, DungeonMode> modes, IReadOnlyList<string> errors)
        {
            Modes = modes; Errors = errors;
        }

        /// <summary>generator -> mode, as listed.</summary>
        public IReadOnlyDictionary<string, DungeonMode> Modes { get; }
        public IReadOnlyList<string> Errors { get; }

        /// <summary>The listed mode, or the generator's default when the file does not list it.</summary>
        public DungeonMode ModeOf(string generator)
        {
            // A null name is never looked up and always gets the default.
            return generator != null && Modes.TryGetValue(generator, out DungeonMode mode) ? mode : DungeonModes.Default(generator);
        }

        public static DungeonsFile Parse(string text)
        {
            List<string> errors = new List<string>();
            // Ordinal keys are case-sensitive, so "DG_Cave" and "dg_cave" are separate generators;
            // a repeated name keeps its last valid mode.
            Dictionary<string, DungeonMode> modes = new Dictionary<string, DungeonMode>(StringComparer.Ordinal);
            // A missing section gives an empty map. Map-valued entries have a null Scalar and are
            // reported as errors.
            if (MiniYaml.Read(text, errors).TryGetValue("dungeons", out IReadOnlyList<YamlEntry> dungeons))
                foreach (YamlEntry entry in dungeons)
                    // Names only: a number would parse as an enum value too.
                    if (entry.Scalar != null && Enum.GetNames(typeof(DungeonMode)).Contains(entry.Scalar, StringComparer.OrdinalIgnoreCase))
                        modes[entry.Name] = (DungeonMode)Enum.Parse(typeof(DungeonMode), entry.Scalar, true);
                    else errors.Add($"line {entry.Line}: '{entry.Name}' needs Off, Resources or Full; its default stays");
            return new DungeonsFile(modes, errors);
        }

        /// <summary>The modes with every generator they lack added at its default, or null when none is missing.</summary>
        public static IReadOnlyDictionary<string, DungeonMode>? WithMissing(IReadOnlyDictionary<string, DungeonMode> modes, IEnumerable<string> generators)
        {
            // Distinct adds a generator listed twice only once. For example, modes {DG_Cave: Full}
            // with generators [DG_Cave, DG_DvergrBoss, DG_DvergrBoss] gives missing
            // [DG_DvergrBoss].
            string[] missing = generators.Where(g => !modes.ContainsKey(g)).Distinct(StringComparer.Ordinal).ToArray();
            if (missing.Length == 0) return null;
            // A copy, so the caller's map is left unchanged.
            Dictionary<string, DungeonMode> merged = modes.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            foreach (string generator in missing) merged[generator] = DungeonModes.Default(generator);
            return merged;
        }

        public static string Write(IReadOnlyDictionary<string, DungeonMode> modes)
        {
            StringBuilder text = new StringBuilder("# Delve dungeon modes: Off, Resources (resources and bosses regrow) or Full (wiped and generated again).\ndungeons:\n");
            // Ordinal order keeps the output the same for the same map.
            foreach (KeyValuePair<string, DungeonMode> mode in modes.OrderBy(p => p.Key, StringComparer.Ordinal))
                text.Append("  ").Append(mode.Key).Append(": ").Append(mode.Value).Append('\n');
            return text.ToString();
        }

        public static DungeonsFile Empty { get; } = new DungeonsFile(new Dictionary<string, DungeonMode>(), Array.Empty<string>());
    }
}
