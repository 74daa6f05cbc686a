/*
 * Works out which delve modules should stand aside because another installed source already covers
 * them. Each SourceInfo pairs an identifier and a display name with the modules it touches. Decide
 * matches installed identifiers ordinally against Sources, asks Acts whether a source's coverage
 * depends on a switch, and keeps one notice per module, taken from the first matching source in
 * list order. ModuleOf maps a delve kind to its module, and KeyOf maps a module to its setting
 * key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Delve.Integration
{
    public static class ModuleStepAside
    {
        public static readonly SourceInfo
            MaxDungeonRooms = new SourceInfo("digitalroot.mods.maxdungeonrooms", "Max_Dungeon_Rooms",
                DelveModule.Rooms),
            MoreDungeonResets = new SourceInfo("com.loathe.MoreDungeonResets", "MoreDungeonResets",
                DelveModule.FullReset),
            RestockRegen = new SourceInfo("liekos47.restockregen", "RestockRegen",
                DelveModule.Chests, DelveModule.Resources),
            ValheimAdminTool = new SourceInfo("com.icecub.valheimadmintool", "Valheim_Admin_Tool",
                DelveModule.FullReset),
            EliteCreaturesReborn = new SourceInfo("gglasgow.elitecreaturesreborn", "Elite Creatures Reborn",
                DelveModule.Chests, DelveModule.Respawn);

        /// <summary>
        /// Order matters, because when two present sources cover the same module, the one listed
        /// first supplies the notice.
        /// </summary>
        public static IReadOnlyList<SourceInfo> Sources { get; } = Array.AsReadOnly(new[]
        { MaxDungeonRooms, MoreDungeonResets, RestockRegen, ValheimAdminTool, EliteCreaturesReborn });

        /// <summary>
        /// Example: DelveModule.FullReset gives "step_aside_fullreset".
        /// </summary>
        public static string KeyOf(DelveModule module) => "step_aside_" + module.ToString().ToLowerInvariant();

        public static DelveModule ModuleOf(Engine.DelveKind kind)
        {
            switch (kind)
            {
                case Engine.DelveKind.FullReset: return DelveModule.FullReset;
                case Engine.DelveKind.Chests: return DelveModule.Chests;
                case Engine.DelveKind.CampSpawners:
                case Engine.DelveKind.DungeonSpawners:
                // Any kind not named here, including the dungeon resource kinds, maps to
                // Resources.
                case Engine.DelveKind.FrostCaveCrystals: return DelveModule.Respawn;
                default: return DelveModule.Resources;
            }
        }

        public static ModuleStepAsideDecision Decide(IEnumerable<string> installed, SourceSwitches switches)
        {
            if (installed == null) throw new ArgumentNullException(nameof(installed));
            if (switches == null) throw new ArgumentNullException(nameof(switches));

            var present = new HashSet<string>(installed, StringComparer.Ordinal);
            var notices = new List<StepAsideNotice>();

            foreach (var source in Sources)
            {
                if (!present.Contains(source.Guid)) continue;
                foreach (var module in source.Modules)
                {
                    if (!Acts(source, module, switches)) continue;
                    // A module that already has a notice is skipped, so the decision never holds
                    // two notices for one module.
                    if (notices.Any(n => n.Module == module)) continue;
                    notices.Add(new StepAsideNotice(module, source));
                }
            }

            return new ModuleStepAsideDecision(notices);
        }

        private static bool Acts(SourceInfo source, DelveModule module, SourceSwitches switches)
        {
            // Two sources are recognised by reference against their own fields and act only while
            // the matching switch is on. Every other present source acts for all of its modules.
            if (ReferenceEquals(source, ValheimAdminTool))
                return switches.AdminToolDungeonResets;
            if (ReferenceEquals(source, EliteCreaturesReborn))
                return module == DelveModule.Respawn ? switches.CreatureRespawn : switches.DungeonLoot;
            return true;
        }
    }
}
