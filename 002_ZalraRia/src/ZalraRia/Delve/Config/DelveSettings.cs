/*
 * Declares every Delve configuration entry as a static DelveSetting grouped by section, each with
 * a default, a range or normalizer and a scope, and bundles the per-kind entries into
 * KindSettings. The kinds table is indexed by each kind's numeric value for Kind and sliced by
 * position for Resources and WorldObjects. All lists the entries in a fixed order, Visible drops
 * hidden ones, and Find looks an entry up by id, ignoring case and surrounding spaces. The table,
 * the list and the id map are each built once, lazily, on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Rooms;

namespace ZalraRia.Delve.Config
{
    /// <summary>Every Delve setting, range-clamped. Every value is capped.</summary>
    public static class DelveSettings
    {
        /// <summary>
        /// Server-wide switches and pacing; Enabled also serves as the FullReset kind's toggle in
        /// the kinds table below.
        /// </summary>
        public static class General
        {
            private const string Section = "General";
            public static readonly DelveSetting<bool> Enabled = DelveSetting.Toggle(Section, "Enabled", true,
                SettingScope.ServerAuthoritative,
                "Off stops every Delve regeneration and room count change. Nothing already restored is undone.");
            public static readonly DelveSetting<bool> DryRunAll = DelveSetting.Toggle(Section, "Dry Run All", false,
                SettingScope.ServerAuthoritative,
                "On: every kind only reports what it would do and changes nothing (visits and remembered spots are still recorded).");
            /// <summary>
            /// Default 30 seconds, allowed range 5 to 300.
            /// </summary>
            public static readonly DelveSetting<int> CheckIntervalSeconds = DelveSetting.Integer(Section, "Check Interval Seconds", 30, 5, 300,
                SettingScope.ServerAuthoritative,
                "How often Delve checks visits and real-time clocks. In-game day clocks are also checked at each dawn.");
            /// <summary>
            /// Default 4 sites per check, range 1 to 64; with the default 30 second interval that
            /// is at most 8 sites a minute.
            /// </summary>
            public static readonly DelveSetting<int> MaxActionsPerTick = DelveSetting.Integer(Section, "Max Actions Per Tick", 4, 1, 64,
                SettingScope.ServerAuthoritative,
                "At most this many sites are restored or reset per check, so the server never stalls; the rest wait for the next check.");
            public static readonly DelveSetting<bool> PlayerBaseGuard = DelveSetting.Toggle(Section, "Player Base Guard", true,
                SettingScope.ServerAuthoritative,
                "Never touch a site inside a player base or a ward area.");
            public static readonly DelveSetting<bool> KickCommandFallback = DelveSetting.Toggle(Section, "Kick Command Fallback", true,
                SettingScope.ServerAuthoritative,
                "Admins without Crucible can send Delve commands through the game's kick console command.");
            /// <summary>
            /// Default 20 lines, range 5 to 200.
            /// </summary>
            public static readonly DelveSetting<int> StatusReportLines = DelveSetting.Integer(Section, "Status Report Lines", 20, 5, 200,
                SettingScope.ServerAuthoritative,
                "Lines of recent actions the status report keeps.");
        }

        /// <summary>
        /// Room-count limits: a general Min/Max pair plus three per-dungeon trios whose Override
        /// toggle, off by default, selects their own pair instead.
        /// </summary>
        public static class Rooms
        {
            private const string Section = "Rooms";
            /// <summary>
            /// Switches room counts as a whole, apart from the per-dungeon Override toggles.
            /// </summary>
            public static readonly DelveSetting<bool> Enabled = DelveSetting.Toggle(Section, "Room Counts Enabled", true,
                SettingScope.ServerAuthoritative,
                "Off leaves every dungeon generator as the game made it. Only new dungeons and Delve full resets use room counts.");

            /// <summary>
            /// Builds an off-by-default toggle keyed by the given name plus " Override", e.g.
            /// "Forest Crypt Override".
            /// </summary>
            private static DelveSetting<bool> Override(string section, string name, string gameName) => DelveSetting.Toggle(
                section, name + " Override", false, SettingScope.ServerAuthoritative,
                "On: " + gameName + " dungeons use their own Min and Max below instead of the general pair.");
            /// <summary>
            /// Min entries are bounded by RoomRules.MinFloor and RoomRules.MinCap, whatever their
            /// default.
            /// </summary>
            private static DelveSetting<int> MinOf(string section, string key, int value, string what) => DelveSetting.Integer(
                section, key, value, RoomRules.MinFloor, RoomRules.MinCap, SettingScope.ServerAuthoritative,
                "The generator stops placing rooms once all required rooms exist and more than this many are placed, in " + what + ". Capped at 120 (larger values have corrupted worlds).");
            /// <summary>
            /// Max entries share the lower bound MinFloor but use MaxCap as ceiling; this range
            /// alone does not tie a Max to its Min.
            /// </summary>
            private static DelveSetting<int> MaxOf(string section, string key, int value, string what) => DelveSetting.Integer(
                section, key, value, RoomRules.MinFloor, RoomRules.MaxCap, SettingScope.ServerAuthoritative,
                "Attempts the generator makes to place rooms in " + what + ". Never below the Min.");

            /// <summary>
            /// General pair defaults to 20 and 40.
            /// </summary>
            public static readonly DelveSetting<int> MinRooms = MinOf(Section, "Min Rooms", 20, "every vanilla dungeon except Hildir's");
            public static readonly DelveSetting<int> MaxRooms = MaxOf(Section, "Max Rooms", 40, "every vanilla dungeon except Hildir's");

            /// <summary>
            /// With the override off, Forest Crypt uses the general pair; its own pair also
            /// defaults to 20 and 40.
            /// </summary>
            public static readonly DelveSetting<bool> ForestCryptOverride = Override(Section, "Forest Crypt", "Burial Chambers");
            public static readonly DelveSetting<int> ForestCryptMin = MinOf(Section, "Forest Crypt Min Rooms", 20, "the Burial Chambers");
            public static readonly DelveSetting<int> ForestCryptMax = MaxOf(Section, "Forest Crypt Max Rooms", 40, "the Burial Chambers");

            /// <summary>
            /// Sunken Crypt is the only pair whose Max defaults to 30 rather than 40.
            /// </summary>
            public static readonly DelveSetting<bool> SunkenCryptOverride = Override(Section, "Sunken Crypt", "Sunken Crypt");
            public static readonly DelveSetting<int> SunkenCryptMin = MinOf(Section, "Sunken Crypt Min Rooms", 20, "a Sunken Crypt");
            public static readonly DelveSetting<int> SunkenCryptMax = MaxOf(Section, "Sunken Crypt Max Rooms", 30, "a Sunken Crypt");

            /// <summary>
            /// Same 20 and 40 defaults as the general pair, used only when this override is on.
            /// </summary>
            public static readonly DelveSetting<bool> CaveOverride = Override(Section, "Cave", "Frost Caves");
            public static readonly DelveSetting<int> CaveMin = MinOf(Section, "Cave Min Rooms", 20, "the Frost Caves");
            public static readonly DelveSetting<int> CaveMax = MaxOf(Section, "Cave Max Rooms", 40, "the Frost Caves");
        }

        /// <summary>
        /// Full dungeon reset settings; Clock, Delay and DryRun become the FullReset kind's entries
        /// in the kinds table.
        /// </summary>
        public static class Dungeons
        {
            private const string Section = "Dungeons";
            public static readonly DelveSetting<ClockKind> Clock = ClockOf(Section, "Full Reset Clock");
            /// <summary>
            /// Default 30 in the clock's unit, so 30 in-game days with the default InGameDays
            /// clock.
            /// </summary>
            public static readonly DelveSetting<float> Delay = DelayOf(Section, "Full Reset Delay", 30f, "since the last visit before a dungeon set to Full in Delve.Dungeons.yml is wiped and generated again");
            public static readonly DelveSetting<bool> DryRun = DryRunOf(Section, "Full Reset Dry Run");
            /// <summary>
            /// Default on; standalone, not part of the FullReset kind bundle.
            /// </summary>
            public static readonly DelveSetting<bool> BuildClearance = DelveSetting.Toggle(Section, "Full Reset Build Clearance", true,
                SettingScope.ServerAuthoritative,
                "Any player piece inside a dungeon interior blocks its full reset; it is checked again at the next evaluation.");
            public static readonly DelveSetting<bool> WarnAtEntrance = DelveSetting.Toggle(Section, "Warn At Entrance", true,
                SettingScope.ServerAuthoritative,
                "Tell players at the entrance when the dungeon resets and that anything left inside is lost.");
        }

        /// <summary>
        /// Chest refill settings; Enabled, Clock, Delay and DryRun form the Chests kind, while
        /// ResetOpened, RestockLoaded, Exclude and History stand alone.
        /// </summary>
        public static class Chests
        {
            private const string Section = "Chests";
            /// <summary>
            /// Default for Exclude, already in the comma form NormalizeList produces (no spaces, no
            /// empty entries).
            /// </summary>
            public const string DefaultExclude = "TreasureChest_forestcrypt_hildir,TreasureChest_mountaincave_hildir,TreasureChest_plainsfortress_hildir";
            public static readonly DelveSetting<bool> Enabled = DelveSetting.Toggle(Section, "Chests", true,
                SettingScope.ServerAuthoritative,
                "Loot chests (world chests with a loot table) refill with a fresh roll after the delay. Player-built chests are never touched.");
            public static readonly DelveSetting<ClockKind> Clock = ClockOf(Section, "Chest Clock");
            public static readonly DelveSetting<float> Delay = DelayOf(Section, "Chest Delay", 30f, "from the first opening (or from being found empty) to the refill");
            public static readonly DelveSetting<bool> ResetOpened = DelveSetting.Toggle(Section, "Reset Opened", true,
                SettingScope.ServerAuthoritative,
                "On: an opened chest refills after the delay even with leftovers inside, which are replaced. Off: only empty chests are on a clock.");
            public static readonly DelveSetting<bool> RestockLoaded = DelveSetting.Toggle(Section, "Restock Loaded", true,
                SettingScope.ServerAuthoritative,
                "On: the delay keeps running while a player has the chest loaded, and the new contents are written on the first check after the chest unloads. Off: a loaded chest is left alone until it unloads, and the delay starts then. Contents are never replaced while a loaded copy is still in memory.");
            public static readonly DelveSetting<bool> DryRun = DryRunOf(Section, "Chest Dry Run");
            /// <summary>
            /// Normalized by NormalizeList, so " a, ,b ," becomes "a,b" and null becomes empty.
            /// </summary>
            public static readonly DelveSetting<string> Exclude = DelveSetting.Text(Section, "Exclude", DefaultExclude,
                SettingScope.ServerAuthoritative,
                "Chest prefabs never refilled, separated by commas (Hildir's quest chests by default). Changes apply at the next chest check or observation without restarting.",
                NormalizeList);
            public static readonly DelveSetting<bool> History = DelveSetting.Toggle(Section, "History", true,
                SettingScope.ServerAuthoritative,
                "Tell the next opener who opened the chest first and last, and when.");
        }

        /// <summary>
        /// One build clearance for the dungeon resource kinds, listed in All right after their
        /// per-kind entries; those kinds are built without a clearance of their own.
        /// </summary>
        public static class DungeonResources
        {
            /// <summary>
            /// Default 8 meters, range 0 to 64.
            /// </summary>
            public static readonly DelveSetting<float> BuildClearance = DelveSetting.Number(
                "Dungeon Resources", "Resource Build Clearance", 8f, 0f, 64f, SettingScope.ServerAuthoritative,
                "A dungeon resource does not return where a player built this close to its spot (meters, flat); 0 turns the check off.");
        }

        public static class CreatureRespawn
        {
            /// <summary>
            /// Default 100 meters, range 10 to 500; listed in All right after the two spawner
            /// kinds' entries.
            /// </summary>
            public static readonly DelveSetting<float> PlayerRadius = DelveSetting.Number(
                "Creature Respawn", "Respawn Player Radius", 100f, 10f, 500f, SettingScope.ServerAuthoritative,
                "A cleared spawner is not reset while a player is this close (meters, flat).");
        }

        /// <summary>
        /// Boss returns: each boss has a toggle, clock, delay and dry run that form its kind, and
        /// the Queen also has CloseSealedDoor, which is outside her kind.
        /// </summary>
        public static class Bosses
        {
            private const string Section = "Bosses";
            public static readonly DelveSetting<bool> QueenReturn = DelveSetting.Toggle(Section, "Queen Return", true,
                SettingScope.ServerAuthoritative,
                "The Queen returns to her citadel after her death and the delay without visitors. A living Queen's citadel is never touched.");
            public static readonly DelveSetting<ClockKind> QueenClock = ClockOf(Section, "Queen Clock");
            public static readonly DelveSetting<float> QueenDelay = DelayOf(Section, "Queen Delay", 30f, "without visitors before the Queen returns");
            public static readonly DelveSetting<bool> QueenDryRun = DryRunOf(Section, "Queen Dry Run");
            public static readonly DelveSetting<bool> CloseSealedDoor = DelveSetting.Toggle(Section, "Close Sealed Door", true,
                SettingScope.ServerAuthoritative,
                "Lock the citadel's sealed door again when the Queen returns.");

            public static readonly DelveSetting<bool> KallReturn = DelveSetting.Toggle(Section, "Kall Return", true,
                SettingScope.ServerAuthoritative,
                "Kall Fimbulbringer returns asleep to his Deep North boss room after his death and the delay without visitors. A room with Kall alive in any phase, or with a player inside, is never touched.");
            public static readonly DelveSetting<ClockKind> KallClock = ClockOf(Section, "Kall Clock");
            public static readonly DelveSetting<float> KallDelay = DelayOf(Section, "Kall Delay", 30f, "without visitors before Kall returns");
            public static readonly DelveSetting<bool> KallDryRun = DryRunOf(Section, "Kall Dry Run");
        }

        /// <summary>
        /// Admin-triggered surface reset settings; none of them belongs to a kind.
        /// </summary>
        public static class Surface
        {
            private const string Section = "Surface";
            public static readonly DelveSetting<bool> AllowSurfaceReset = DelveSetting.Toggle(Section, "Allow Surface Reset", true, SettingScope.ServerAuthoritative,
                "Admins may bring back felled trees, bushes, mined rocks and ore, and picked stones, flint and branches in generated zones around them by command (delve-surface, Thing's Reset resources and Regenerate nature). Never automatic.");
            /// <summary>
            /// Default 50 meters, range 0 to 200.
            /// </summary>
            public static readonly DelveSetting<float> BaseClearance = DelveSetting.Number(Section, "Surface Base Clearance", 50f, 0f, 200f, SettingScope.ServerAuthoritative,
                "Meters (flat) around anything a player built where a surface reset brings nothing back; ward and base areas always count. 0 turns the building check off.");
            /// <summary>
            /// Default 64 meters, range 16 to 256.
            /// </summary>
            public static readonly DelveSetting<float> Radius = DelveSetting.Number(Section, "Surface Reset Radius", 64f, 16f, 256f, SettingScope.ServerAuthoritative,
                "A surface reset covers the generated zones this many meters around the admin who asks for it (zones must be loaded on the server).");
        }

        public static class Notices
        {
            private const string Section = "Notices";
            public static readonly DelveSetting<bool> Notify = DelveSetting.Toggle(Section, "Notify", true, SettingScope.ServerAuthoritative,
                "Tell players what comes back and when (chests, dungeon entrances, biome entry). Off silences every Delve notice.");
            /// <summary>
            /// Default 10 minutes, range 1 to 120.
            /// </summary>
            public static readonly DelveSetting<float> BiomeCooldownMinutes = DelveSetting.Number(Section, "Biome Notice Cooldown Minutes", 10f, 1f, 120f, SettingScope.ServerAuthoritative,
                "A player is told about a biome's regeneration at most once in this many minutes.");
            /// <summary>
            /// Normalized by NormalizeLanguage, so an unrecognized language name falls back to
            /// English.
            /// </summary>
            public static readonly DelveSetting<string> ServerLanguage = DelveSetting.Text(Section, "Server Language", "English", SettingScope.ServerAuthoritative,
                "Language of plain-text notices for players without Crucible: English, Korean, Spanish, Chinese, Russian, French or German.", NormalizeLanguage);
        }

        /// <summary>
        /// Holds the only entry in the Cheat scope, off by default.
        /// </summary>
        public static class Cheats
        {
            public const string Category = "World";
            public static readonly DelveSetting<bool> RegenerateWithoutWaiting = DelveSetting.Toggle("Cheats", "Regenerate Without Waiting", false,
                SettingScope.Cheat,
                "On: an admin's regenerate-now command brings a site back at once, without waiting for its delay. Players near and player buildings still block it.",
                false);
        }

        public static class Import
        {
            /// <summary>
            /// Local scope and hidden, so Visible leaves it out; its value is only trimmed, with
            /// null becoming empty.
            /// </summary>
            public static readonly DelveSetting<string> ImportedSources = DelveSetting.Text("Import", "Imported Sources", "",
                SettingScope.Local,
                "Managed by Delve: source configs already imported.", v => (v ?? "").Trim(), hidden: true);
        }

        /// <summary>
        /// Builds one kind's bundle from a base name: the toggle key is the name itself and the
        /// clock, delay and dry-run keys append " Clock", " Delay" and " Dry Run", e.g. "Obsidian"
        /// gives "Obsidian Clock". Visit radius (100, range 10 to 500) and build clearance (8,
        /// range 0 to 64) exist only when world is true and are null otherwise.
        /// </summary>
        private static KindSettings Clocked(DelveKind kind, string section, string name, bool on, float delay, string what, bool world = false)
            => new KindSettings(kind,
                DelveSetting.Toggle(section, name, on, SettingScope.ServerAuthoritative, "Bring back " + what + "."),
                ClockOf(section, name + " Clock"),
                DelayOf(section, name + " Delay", delay, "before " + what + " come back"),
                DryRunOf(section, name + " Dry Run"),
                world ? DelveSetting.Number(section, name + " Visit Radius", 100f, 10f, 500f, SettingScope.ServerAuthoritative,
                    "A player this close to a spot (meters, flat) counts as a visit and restarts its clock.") : null,
                world ? DelveSetting.Number(section, name + " Build Clearance", 8f, 0f, 64f, SettingScope.ServerAuthoritative,
                    "Nothing returns where a player built this close (meters); 0 turns the check off.") : null);

        /// <summary>
        /// Every clock built here defaults to InGameDays.
        /// </summary>
        private static DelveSetting<ClockKind> ClockOf(string section, string key) =>
            DelveSetting.Choice(section, key, ClockKind.InGameDays, SettingScope.ServerAuthoritative,
                "InGameDays counts world days since the trigger; RealHours counts wall-clock hours (UTC), also while the server is off.");

        /// <summary>
        /// Every delay shares the MinDelay to MaxDelay range, whichever clock the kind uses.
        /// </summary>
        private static DelveSetting<float> DelayOf(string section, string key, float value, string what) =>
            DelveSetting.Number(section, key, value, MinDelay, MaxDelay, SettingScope.ServerAuthoritative,
                "Delay in the clock's unit " + what + ". In-game days 0.25 to 3650, real hours 0.25 to 87600.");

        /// <summary>
        /// Every dry run built here defaults to off.
        /// </summary>
        private static DelveSetting<bool> DryRunOf(string section, string key) =>
            DelveSetting.Toggle(section, key, false, SettingScope.ServerAuthoritative,
                "On: only report what would come back; change nothing.");

        /// <summary>
        /// Lower delay bound, a quarter of one clock unit.
        /// </summary>
        public const float MinDelay = 0.25f;
        /// <summary>
        /// Upper delay bound, equal to the real-hours maximum stated in the delay description.
        /// </summary>
        public const float MaxDelay = 87600f;

        /// <summary>The kind's settings.</summary>
        public static KindSettings Kind(DelveKind kind) => kinds.Value[(int)kind];

        /// <summary>The dungeon resource kinds' settings.</summary>
        public static IReadOnlyList<KindSettings> Resources => kinds.Value.Skip(2).Take(5).ToArray();

        /// <summary>The world-object kinds' settings.</summary>
        public static IReadOnlyList<KindSettings> WorldObjects => kinds.Value.Skip(7).Take(4).ToArray();

        /// <summary>
        /// Kind(kind) returns the entry at index (int)kind, so each entry must sit at its kind's
        /// numeric value, and a value past the last of the 15 entries throws. Resources reads
        /// positions 2 to 6 (MudPiles to Hole) and WorldObjects positions 7 to 10 (AncientArmor to
        /// Ice), so inserting or reordering entries shifts both slices. Both build a new array on
        /// each call.
        /// </summary>
        private static readonly Lazy<KindSettings[]> kinds = new Lazy<KindSettings[]>(() => new[]
        {
            new KindSettings(DelveKind.FullReset, General.Enabled, Dungeons.Clock, Dungeons.Delay, Dungeons.DryRun),
            new KindSettings(DelveKind.Chests, Chests.Enabled, Chests.Clock, Chests.Delay, Chests.DryRun),
            Clocked(DelveKind.MudPiles, "Dungeon Resources", "Mud Piles", true, 30f, "Sunken Crypt Muddy Scrap Piles"),
            Clocked(DelveKind.FrostCaveCrystals, "Dungeon Resources", "Frost Cave Crystals", true, 30f, "Frost Caves crystals"),
            Clocked(DelveKind.BlackCores, "Dungeon Resources", "Black Cores", true, 30f, "infested mine black cores"),
            Clocked(DelveKind.Morkhalla, "Dungeon Resources", "Morkhalla", true, 30f, "Morkhalla gems, coin piles and the black ice"),
            Clocked(DelveKind.Hole, "Dungeon Resources", "Hole", true, 30f, "the Hole's nests and trash piles"),
            Clocked(DelveKind.AncientArmor, "World Objects", "Ancient Armor", true, 30f, "Mistlands ancient armor", world: true),
            Clocked(DelveKind.Obsidian, "World Objects", "Obsidian", true, 30f, "Mountain obsidian", world: true),
            Clocked(DelveKind.Flametal, "World Objects", "Flametal", true, 30f, "Ashlands flametal spires", world: true),
            Clocked(DelveKind.Ice, "World Objects", "Ice", true, 30f, "Deep North ice ponds and shore ice", world: true),
            new KindSettings(DelveKind.Queen, Bosses.QueenReturn, Bosses.QueenClock, Bosses.QueenDelay, Bosses.QueenDryRun),
            Clocked(DelveKind.CampSpawners, "Creature Respawn", "Camps", false, 5f, "the creatures of cleared camps and villages (one-shot spawners outside dungeons)"),
            Clocked(DelveKind.DungeonSpawners, "Creature Respawn", "Dungeon Spawners", false, 7f, "the creatures of cleared dungeons (one-shot spawners inside interiors)"),
            new KindSettings(DelveKind.Kall, Bosses.KallReturn, Bosses.KallClock, Bosses.KallDelay, Bosses.KallDryRun),
        });

        /// <summary>Every setting, hidden ones included.</summary>
        public static IReadOnlyList<DelveSetting> All => all.Value;

        /// <summary>
        /// Filters on each call, returning a fresh array in the order of All.
        /// </summary>
        public static IReadOnlyList<DelveSetting> Visible => all.Value.Where(s => !s.Hidden).ToArray();

        /// <summary>
        /// Null or unknown ids give null; the id is trimmed and matched ignoring case, so
        /// surrounding spaces or different casing still find the entry.
        /// </summary>
        public static DelveSetting? Find(string id) => id == null || !byId.Value.TryGetValue(id.Trim(), out var s) ? null : s;

        /// <summary>
        /// This order is the order of All and Visible: the section fields, then the resource kinds'
        /// entries followed by their shared clearance, the world-object kinds' entries, bosses,
        /// surface, notices and cheats, the two spawner kinds and their player radius, and last the
        /// hidden import record. FullReset, Chests, Queen and Kall appear through their own fields
        /// rather than Entries(). Building this list also forces the kinds table.
        /// </summary>
        private static readonly Lazy<DelveSetting[]> all = new Lazy<DelveSetting[]>(() =>
            new DelveSetting[]
            {
                // General
                General.Enabled, General.DryRunAll, General.CheckIntervalSeconds, General.MaxActionsPerTick,
                General.PlayerBaseGuard, General.KickCommandFallback, General.StatusReportLines,
                // Rooms
                Rooms.Enabled,
                Rooms.MinRooms, Rooms.MaxRooms,
                Rooms.ForestCryptOverride, Rooms.ForestCryptMin, Rooms.ForestCryptMax,
                Rooms.SunkenCryptOverride, Rooms.SunkenCryptMin, Rooms.SunkenCryptMax,
                Rooms.CaveOverride, Rooms.CaveMin, Rooms.CaveMax,
                // Dungeons + Chests
                Dungeons.Clock, Dungeons.Delay, Dungeons.DryRun, Dungeons.BuildClearance, Dungeons.WarnAtEntrance,
                Chests.Enabled, Chests.Clock, Chests.Delay, Chests.ResetOpened, Chests.RestockLoaded, Chests.DryRun, Chests.Exclude, Chests.History,
            }
            .Concat(Resources.SelectMany(k => k.Entries()))
            .Concat(new DelveSetting[] { DungeonResources.BuildClearance })
            .Concat(WorldObjects.SelectMany(k => k.Entries()))
            .Concat(new DelveSetting[]
            {
                Bosses.QueenReturn, Bosses.QueenClock, Bosses.QueenDelay, Bosses.QueenDryRun, Bosses.CloseSealedDoor,
                Bosses.KallReturn, Bosses.KallClock, Bosses.KallDelay, Bosses.KallDryRun,
                // Surface + Notices + Cheats
                Surface.AllowSurfaceReset, Surface.BaseClearance, Surface.Radius,
                Notices.Notify, Notices.BiomeCooldownMinutes, Notices.ServerLanguage,
                Cheats.RegenerateWithoutWaiting,
            })
            .Concat(Kind(DelveKind.CampSpawners).Entries())
            .Concat(Kind(DelveKind.DungeonSpawners).Entries())
            .Concat(new DelveSetting[] { CreatureRespawn.PlayerRadius })
            .Concat(new DelveSetting[] { Import.ImportedSources })
            .ToArray());

        /// <summary>
        /// ToDictionary throws on two ids equal ignoring case, and Lazy keeps that exception, so
        /// with a duplicate id every Find throws.
        /// </summary>
        private static readonly Lazy<Dictionary<string, DelveSetting>> byId = new Lazy<Dictionary<string, DelveSetting>>(()
            => all.Value.ToDictionary(s => s.Id, StringComparer.OrdinalIgnoreCase));

        /// <summary>Comma list normalized: stored trimmed with empty entries dropped, for the Exclude setting.</summary>
        public static string NormalizeList(string? value) => string.Join(",", (value ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0));

        /// <summary>Languages the notices can be set to.</summary>
        public static IReadOnlyList<string> Languages { get; } = Array.AsReadOnly(new[] { "English", "Korean", "Spanish", "Chinese", "Russian", "French", "German" });

        /// <summary>The configured language; anything not in <see cref="Languages"/> is English.</summary>
        public static string NormalizeLanguage(string? value)
        {
            // Null becomes empty before trimming; " korean " matches "Korean" ignoring case.
            var trimmed = (value ?? "").Trim();
            // No match makes FirstOrDefault return null, so "Klingon", empty or null all end as
            // English; a match returns the list's own spelling.
            return Languages.FirstOrDefault(l => string.Equals(l, trimmed, StringComparison.OrdinalIgnoreCase)) ?? "English";
        }
    }
}
