using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Delve.Integration
{
    public sealed class SourceInfo
    {
        internal SourceInfo(string guid, string name, params DelveModule[] modules)
        {
            Guid = guid;
            Name = name;
            // Modules is a read-only wrapper over the params array and is not a copy of it.
            Modules = Array.AsReadOnly(modules);
        }

        public string Guid { get; }
        public string Name { get; }
        public IReadOnlyList<DelveModule> Modules { get; }
    }

    /// <summary>
    /// The ownership decisions from detected source settings: which resets another
    /// mod's own configuration already claims.
    /// </summary>
    public sealed class SourceSwitches
    {
        private SourceSwitches(bool vatDungeons, bool ecrRespawn, bool ecrLoot)
        {
            AdminToolDungeonResets = vatDungeons;
            CreatureRespawn = ecrRespawn;
            DungeonLoot = ecrLoot;
        }

        public bool AdminToolDungeonResets { get; }
        public bool CreatureRespawn { get; }
        public bool DungeonLoot { get; }

        /// <summary>The empty picture: nothing claimed, nothing recognised.</summary>
        public static SourceSwitches Unknown { get; } = new SourceSwitches(false, false, false);

        /// <summary>
        /// What the sources' own files say. The two ECR knobs travel together: either
        /// one being on is ECR's mod and this mod's to own.
        /// </summary>
        public static SourceSwitches Read(string adminToolConfig, string creatureRules)
        {
            var vat = false;
            if (adminToolConfig != null)
            {
                // A missing section or key, or a value that does not parse as a bool, reads as
                // false.
                vat = Conversion.CfgFile.Parse(adminToolConfig).Bool("Automatic resets", "Reset dungeons automatically")
                    .GetValueOrDefault();
            }
            var block = Conversion.SourceImport.RespawningBlock(creatureRules);
            // Flag returns false when a key is absent or not a bool, so an empty block claims
            // nothing.
            var respawn = Flag(block, "camps");
            var dungeons = Flag(block, "dungeons");
            var loot = Flag(block, "dungeon loot");
            // Either camp respawning or dungeon respawning counts as ECR owning creature respawn.
            // Loot is decided separately.
            return new SourceSwitches(vat, respawn || dungeons, loot);
        }

        private static bool Flag(IReadOnlyDictionary<string, string> block, string key)
        {
            // bool.TryParse ignores case, so "True" and "true" both count. Text such as "yes" or
            // "1" does not.
            return block.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value) && value;
        }
    }

    /// <summary>One step-aside notice: the source's guid and name next to the module
    /// it owned, which is what the announce, the login listing and the per
    /// module conversion issue each read. The text itself is Localization's
    /// step_aside_{module} key, one per module.</summary>
    public sealed class StepAsideNotice
    {
        internal StepAsideNotice(DelveModule module, SourceInfo source)
        {
            Module = module;
            // Guid and Name are copied out here, so the notice does not keep a reference to the
            // SourceInfo.
            SourceGuid = source.Guid;
            SourceName = source.Name;
        }

        public DelveModule Module { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }
        /// <summary>The stable key Localization carries the sentence under; what
        /// translators work from and the cfg keys carry.</summary>
        public string Key => ModuleStepAside.KeyOf(Module);
    }

    public sealed class ModuleStepAsideDecision
    {
        internal ModuleStepAsideDecision(IReadOnlyList<StepAsideNotice> notices) => Notices = notices;

        public IReadOnlyList<StepAsideNotice> Notices { get; }
        /// <summary>
        /// Modules are ordered by enum value, and a new array is built on each read.
        /// </summary>
        public IReadOnlyList<DelveModule> Modules => Notices.Select(n => n.Module).OrderBy(m => m).ToArray();
        public bool Any => Notices.Count > 0;
        /// <summary>
        /// A module listed more than once among the notices still answers true.
        /// </summary>
        public bool SteppedAside(DelveModule module) => Notices.Any(n => n.Module == module);
    }
}
