namespace ZalraRia.Delve.Conversion;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Data;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Regrow;

/// <summary>
/// The read-only importers: Delve reads each foreign settings file
/// into a plan. Four sources come as BepInEx configuration files; the fifth,
/// Elite Creatures Reborn, comes as a YAML file.
/// </summary>
public static class SourceImport
{
    /// <summary>The file name each source comes with.</summary>
    public static string FileName(ImportSource source) => source switch
    {
        ImportSource.MaxDungeonRooms => "digitalroot.mods.maxdungeonrooms.cfg",
        ImportSource.MoreDungeonResets => "com.loathe.MoreDungeonResets.cfg",
        ImportSource.RestockRegen => "liekos47.restockregen.cfg",
        ImportSource.ValheimAdminTool => "com.icecub.valheimadmintool.cfg",
        ImportSource.EliteCreaturesReborn => "creature_rules.yml",
        _ => throw new ArgumentException("Unknown source.", nameof(source)),
    };

    /// <summary>Reads one source text into a plan: pure, the tested entry point.</summary>
    public static ImportPlan Plan(ImportSource source, string text)
    {
        // The plan starts with the source set and fills its settings, notes, mode, site and text
        // maps; every branch returns it, never null.
        var plan = new ImportPlan(source);
        switch (source)
        {
            case ImportSource.MaxDungeonRooms:
                // Each .cfg source is parsed by the same reader; only the YAML source gets the raw
                // text, which it parses through RespawningBlock.
                MaxDungeonRooms(plan, CfgFile.Parse(text));
                break;
            case ImportSource.MoreDungeonResets:
                MoreDungeonResets(plan, CfgFile.Parse(text));
                break;
            case ImportSource.RestockRegen:
                RestockRegen(plan, CfgFile.Parse(text));
                break;
            case ImportSource.ValheimAdminTool:
                AdminTool(plan, CfgFile.Parse(text));
                break;
            case ImportSource.EliteCreaturesReborn:
                CreatureRules(plan, text);
                break;
            default:
                // Mirrors FileName: an enum value added there without a branch here throws instead
                // of returning an empty plan.
                throw new ArgumentException("Unknown source.", nameof(source));
        }
        return plan;
    }

    /// <summary>
    /// Elite Creatures Reborn's respawning block: its camp and
    /// dungeon switches and intervals, keys compared case-insensitively.
    /// Empty when the file has no block; never null.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RespawningBlock(string? creatureRules)
    {
        // Keys are case-insensitive, so "Camps" and "camps" land on one entry; a later duplicate
        // overwrites the earlier one.
        var block = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (creatureRules is null)
            return block;
        // The list passed here is a fresh one that is dropped afterwards, so anything the reader
        // collects in it is never reported.
        var tree = MiniYaml.Read(creatureRules, new List<string>());
        // A file with no respawning key, or null text above, gives an empty dictionary, which
        // CreatureRules reads as "no block".
        if (tree.TryGetValue("respawning", out var entries))
            foreach (var entry in entries)
                if (entry.Scalar is not null)
                    block[entry.Name] = entry.Scalar;
        // Only scalar children are kept; nested maps or lists under respawning are skipped without
        // a note.
        return block;
    }

    // --- Max Dungeon Rooms ---

    /// <summary>
    /// Max Dungeon Rooms 3.0.2: the global and dungeon range
    /// switches. NexusID is not imported.
    /// </summary>
    private static void MaxDungeonRooms(ImportPlan plan, CfgFile cfg)
    {
        // The source being installed is taken as the switch being on, so this is always set
        // regardless of the file's contents.
        plan.Add("Rooms.Room Counts Enabled", true, "(installed)");
        // cfg.Int may yield no value for an absent key; the plan receives it as is, with the
        // source key name recorded for the note.
        plan.Add("Rooms.Min Rooms", cfg.Int("1. General", "Min Rooms"), "Min Rooms");
        plan.Add("Rooms.Max Rooms", cfg.Int("1. General", "Max Rooms"), "Max Rooms");
        // Section names carry the source's numeric prefixes; a file with renamed sections yields
        // no value for these overrides.
        foreach (var (section, dungeon) in new[]
        {
            ("2. Forest Crypt Overrides", "Forest Crypt"),
            ("3. Sunken Crypt Overrides", "Sunken Crypt"),
            ("4. Cave Overrides", "Cave"),
        })
        {
            // Each override switch is read per dungeon, so one dungeon can be overridden while the
            // others follow the global range.
            plan.Add("Rooms." + dungeon + " Override",
                cfg.Bool(section, "Enable " + dungeon + " Override"), "Enable " + dungeon + " Override");
            plan.Add("Rooms." + dungeon + " Min Rooms", cfg.Int(section, dungeon + " Min Rooms"), dungeon + " Min Rooms");
            plan.Add("Rooms." + dungeon + " Max Rooms", cfg.Int(section, dungeon + " Max Rooms"), dungeon + " Max Rooms");
        }
        // Always added, even if the file has no NexusID entry.
        plan.NoteList.Add("NexusID is not imported (Delve has no update check).");
    }

    // --- MoreDungeonResets ---

    /// <summary>
    /// MoreDungeonResets 1.1.8: the global clocks and the named and
    /// per-room switches. A named switch beats the DG_ switch for the same
    /// dungeon, surface camps have no interior to reset, and the clocks start
    /// at the first evaluation after the import.
    /// </summary>
    private static void MoreDungeonResets(ImportPlan plan, CfgFile cfg)
    {
        // Enable Auto Reset defaults on, as in the source, so an absent key
        // counts as on
        var autoReset = cfg.Bool("1 - Global", "Enable Auto Reset") ?? true;
        // The clock kind is fixed to in-game days because this source counts its interval in days.
        plan.Add("Dungeons.Full Reset Clock", ClockKind.InGameDays, "Reset Interval (Days)");
        plan.Add("Dungeons.Full Reset Delay", cfg.Int("1 - Global", "Reset Interval (Days)"), "Reset Interval (Days)");
        // Only an explicit true earns the note; absent or false stays silent.
        if (cfg.Bool("1 - Global", "Enable Debug Logging") == true)
            plan.NoteList.Add("Enable Debug Logging is not imported: Cyribex logging (C06) replaces it.");
        if (!autoReset)
        {
            // With auto reset off no room switch is read at all, so even switches set on produce
            // no Full mode.
            plan.NoteList.Add("Enable Auto Reset is off: no dungeon type is set to Full.");
            return;
        }
        // Collects the generators whose named switch is explicitly false; the Troll Cave names map
        // to null and are excluded by the where clause.
        var namedOff = new HashSet<string>(
            from entry in cfg.Entries
            where string.Equals(entry.Text, "false", StringComparison.OrdinalIgnoreCase)
            let generator = NamedResets.FirstOrDefault(n => n.Key == entry.Key).Generator
            where generator is not null
            select generator, StringComparer.Ordinal);
        foreach (var (section, key, value) in cfg.Entries)
        {
            // Only the sections prefixed 2, 3 or 4 hold per-room switches; the global section is
            // skipped even if it holds true/false values.
            var roomSection = section.StartsWith("2 -", StringComparison.Ordinal)
                || section.StartsWith("3 -", StringComparison.Ordinal)
                || section.StartsWith("4 -", StringComparison.Ordinal);
            // Non-boolean values in room sections are skipped silently, without a note.
            if (!roomSection || !bool.TryParse(value, out var on))
                continue;
            // A false switch sets nothing, so the dungeon keeps Delve's default mode rather than
            // being turned off.
            if (!on)
                continue; // MoreDungeonResets' own defaults are on: only opt-outs matter
            string? generator;
            // A named switch wins over the DG_ prefix rule; FirstOrDefault on the tuple array
            // gives a null Key when nothing matches.
            var named = NamedResets.FirstOrDefault(n => n.Key == key);
            if (named.Key is not null)
                generator = named.Generator;
            else if (key.StartsWith("Reset DG_", StringComparison.Ordinal))
                generator = key["Reset ".Length..];
            else
            {
                // Unrecognized true switches are noted one per key, so the admin sees every entry
                // that was dropped.
                plan.NoteList.Add("'" + key + "' is not a known MoreDungeonResets switch; skipped.");
                continue;
            }
            // Only the Troll Cave names reach here, since they are the only known entries with a
            // null generator.
            if (generator is null)
            {
                // Troll Caves are map locations, not generated dungeons: a
                // known switch Delve has nothing to set for
                plan.NoteList.Add("'" + key + "': Troll Caves are not generated dungeons; Delve has no full reset for them.");
                continue;
            }
            // A DG_ switch on while the named switch for the same generator is off gives way to
            // the named one, for example Reset DG_Cave=true with Reset Frost Caves=false.
            if (namedOff.Contains(generator))
            {
                plan.NoteList.Add("'" + key + "' is on but the named switch for " + generator + " is off; the named switch wins.");
                continue;
            }
            // Surface camps are filtered after the conflict check, so they never get Full mode
            // whichever switch names them.
            if (SurfaceGenerators.Contains(generator))
            {
                plan.NoteList.Add("'" + key + "': " + generator + " is a surface camp without an interior; it keeps its default mode.");
                continue;
            }
            // Repeated switches for one generator just set Full again; the dictionary holds one
            // entry per generator.
            plan.ModeMap[generator] = DungeonMode.Full;
        }
        // Added on every path where auto reset is on, even if no generator ended up set to Full.
        plan.NoteList.Add("Full resets start their clocks at the first evaluation after the import (MoreDungeonResets' own clocks are not readable).");
    }

    /// <summary>The Delve text ids a RestockRegen import can override.</summary>
    public static IEnumerable<string> TextOverrideKeys => TextKeys.Select(t => t.Id);

    // --- RestockRegen ---

    /// <summary>
    /// RestockRegen 1.5.033: the configuration switches, the chest
    /// and visit texts with their {days} placeholders, the per-site radius
    /// pairs, and the regrow kinds. Keys are looked up in whichever section
    /// holds them. The world data is copied at the first world load.
    /// </summary>
    private static void RestockRegen(ImportPlan plan, CfgFile cfg)
    {
        // All four local readers go through T, so a key missing from every section gives null, not
        // a default.
        bool? B(string key) => bool.TryParse(T(key), out var b) ? b : null;
        // Invariant culture keeps the parse the same whatever the server's locale; "1,5" is
        // rejected, not read as 1.5.
        int? I(string key) => int.TryParse(T(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
        float? F(string key) => float.TryParse(T(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null;
        // The section is found by key name, so the same key name in two sections resolves to
        // whichever SectionOf returns.
        string? T(string key) => cfg.SectionOf(key) is { } section ? cfg.Text(section, key) : null;

        // General
        plan.Add("General.Enabled", B("Enabled"), "Enabled");
        // Delve's check interval takes RestockRegen's visit check period in seconds unchanged.
        plan.Add("General.Check Interval Seconds", I("VisitCheckSeconds"), "VisitCheckSeconds");
        // Chests
        plan.Add("Chests.Chest Delay", I("Days"), "Days");
        // Source and target keys differ in name, so each pair is listed explicitly rather than
        // derived.
        plan.Add("Chests.Chest Dry Run", B("DryRun"), "DryRun");
        plan.Add("Chests.Reset Opened", B("ResetOpened"), "ResetOpened");
        plan.Add("Chests.Restock Loaded", B("RestockLoaded"), "RestockLoaded");
        // Exclude is added only when present, unlike the others, which are added even as null.
        if (T("Exclude") is { } exclude)
            plan.Add("Chests.Exclude", exclude, "Exclude");
        // History maps onto Delve's chest history switch by the same name.
        plan.Add("Chests.History", B("History"), "History");
        // Notices
        plan.Add("Notices.Notify", B("Notify"), "Notify");
        // Dungeon resources: RestockRegen's enable switches
        foreach (var (source, name) in RegrowSwitches)
            plan.Add("Dungeon Resources." + name, B(source), source);
        // Regrow kinds: delay and dry run
        foreach (var (label, key, section, _) in RegrowKinds)
        {
            // The RestockRegen keys are built from the prefix, for example MudPile gives
            // MudPileDays and MudPileDryRun.
            plan.Add(section + "." + label + " Delay", I(key + "Days"), key + "Days");
            plan.Add(section + "." + label + " Dry Run", B(key + "DryRun"), key + "DryRun");
        }
        // Queen return
        plan.Add("Bosses.Queen Return", B("Citadel"), "Citadel");
        // Queen settings read the Citadel keys; the return switch, delay, dry run and door switch
        // map one-to-one.
        plan.Add("Bosses.Queen Delay", I("CitadelDays"), "CitadelDays");
        plan.Add("Bosses.Queen Dry Run", B("CitadelDryRun"), "CitadelDryRun");
        plan.Add("Bosses.Close Sealed Door", B("CitadelCloseDoor"), "CitadelCloseDoor");
        // World objects
        foreach (var (label, key) in new[] { ("Ancient Armor", "AncientArmor"), ("Obsidian", "Obsidian"),
            ("Flametal", "Flametal"), ("Ice", "Ice") })
        {
            // Each world object takes five keys built from one stem, for example IceDays,
            // IceDryRun, IceVisitRadius and IceBuildClearance.
            plan.Add("World Objects." + label, B(key), key);
            plan.Add("World Objects." + label + " Delay", I(key + "Days"), key + "Days");
            plan.Add("World Objects." + label + " Dry Run", B(key + "DryRun"), key + "DryRun");
            // Radius and clearance are read as floats, so fractional source values survive.
            plan.Add("World Objects." + label + " Visit Radius", F(key + "VisitRadius"), key + "VisitRadius");
            plan.Add("World Objects." + label + " Build Clearance", F(key + "BuildClearance"), key + "BuildClearance");
        }
        // Notice cooldown: one for Delve, so the shortest RestockRegen value
        var cooldowns = new[] { "AncientArmorNotifyCooldown", "MountainsNotifyCooldown",
            "AshlandsNotifyCooldown", "DeepNorthNotifyCooldown" }
            .Select(k => F(k)).Where(v => v is not null).Select(v => v!.Value).ToList();
        // With no cooldown present nothing is added; cooldowns of 30, 10 and 30 give 10 and one
        // note.
        if (cooldowns.Count > 0)
        {
            // The source key recorded is a shared stem, since the value may come from any of the
            // four biome keys.
            plan.Add("Notices.Biome Notice Cooldown Minutes", cooldowns.Min(), "NotifyCooldown");
            // Equal values leave a single distinct entry, so no note is added when all cooldowns
            // agree.
            if (cooldowns.Distinct().Count() > 1)
                plan.NoteList.Add("The four biome cooldowns differ; Delve has one and takes the shortest.");
        }
        // A site is mapped only when both its radius and box values parse; one without the other
        // is dropped without a note.
        foreach (var (radius, box, site) in SiteKeys)
        {
            // The tuple stores the entrance radius first and the building clearance second.
            var r = F(radius);
            var b = F(box);
            if (r is not null && b is not null)
                plan.SiteMap[site] = (r.Value, b.Value);
        }
        // Empty texts are skipped, so Delve keeps its own wording where the source left a text
        // blank.
        foreach (var (key, delveId) in TextKeys)
            if (T(key) is { Length: > 0 } text)
                plan.TextMap[delveId] = text.Replace("{days}", "{0}");
        // Verbose is not carried over
        if (B("Verbose") == true)
            plan.NoteList.Add("Verbose is not imported: Cyribex logging (C06) replaces it.");
        // One-shot regen-now switches are not importable
        if (cfg.Entries.Any(e => e.Key.EndsWith("RegenNow", StringComparison.Ordinal)))
            plan.NoteList.Add("RegenNow switches are one-shot commands and are not imported; use Delve's regenerate-now commands.");
        // Always noted: the settings import does not touch world data, which is copied later and
        // only where Delve has none.
        plan.NoteList.Add("RestockRegen's world data (chest clocks, history, remembered spots, visits) is copied at the first world load where Delve has none; RestockRegen's keys stay in place.");
    }

    // --- Valheim_Admin_Tool ---

    /// <summary>
    /// Valheim_Admin_Tool: the whole-dungeon and resource automatic
    /// resets. Only automatic resets are imported; the dungeon types to reset
    /// are then set to Full in Delve.
    /// </summary>
    private static void AdminTool(ImportPlan plan, CfgFile cfg)
    {
        // Only an explicit true imports; absent or unparsable reads as off and takes the else
        // branch.
        if (cfg.Bool("Automatic resets", "Reset dungeons automatically") == true)
        {
            // The clock switches to real hours, matching the source's interval unit.
            plan.Add("Dungeons.Full Reset Clock", ClockKind.RealHours, "Reset dungeons automatically");
            // The hours may be null when the key is absent; the clock kind is still set.
            plan.Add("Dungeons.Full Reset Delay", cfg.Float("Automatic resets", "Dungeon reset interval hours"),
                "Dungeon reset interval hours");
            // The source has no per-type switches, so no mode is set here and the admin must
            // choose the Full types.
            plan.NoteList.Add("Valheim_Admin_Tool reset every dungeon; set the types to reset to Full in Delve.Dungeons.yml.");
        }
        else
            plan.NoteList.Add("Automatic dungeon resets are off in Valheim_Admin_Tool: nothing imported for full resets.");
        // Resource resets are judged separately from dungeon resets, so either can be imported
        // alone.
        if (cfg.Bool("Automatic resets", "Reset resources automatically") == true)
        {
            // Read once and applied to every kind below, so all kinds share one interval.
            var hours = cfg.Float("Automatic resets", "Resource reset interval hours");
            // One interval for every kind
            foreach (var kind in DelveSettings.Resources.Concat(DelveSettings.WorldObjects))
            {
                // Each kind carries its own clock and delay setting ids, which are used as the
                // plan keys.
                plan.Add(kind.Clock.Id, ClockKind.RealHours, "Reset resources automatically");
                // With no interval in the file each kind still gets the real-hours clock with a
                // null delay.
                plan.Add(kind.Delay.Id, hours, "Resource reset interval hours");
            }
            // Noted only when resource resets are imported.
            plan.NoteList.Add("Valheim_Admin_Tool's resource reset maps to Delve's dungeon resource and world object kinds on real hours.");
        }
        else
            plan.NoteList.Add("Automatic resource resets are off in Valheim_Admin_Tool: nothing imported for resources.");
    }

    // --- Elite Creatures Reborn ---

    /// <summary>
    /// Elite Creatures Reborn 3.3.0: the respawning switches and
    /// intervals. Dungeon loot maps to Chest Delay, but Elite's leftover
    /// refill is not RestockRegen's regeneration, so its presence turns
    /// Reset Opened off.
    /// </summary>
    private static void CreatureRules(ImportPlan plan, string text)
    {
        // The block is read before the guard so the local readers below can close over it.
        var block = RespawningBlock(text);
        // Values must be exact booleans or invariant-culture numbers; anything else yields null
        // for that key.
        bool? B(string key) => block.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : null;
        float? F(string key) => block.TryGetValue(key, out var v)
            && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : null;
        // No respawning block means nothing from this source is imported; only the note is added.
        if (block.Count == 0)
        {
            plan.NoteList.Add("No respawning block found in creature_rules.yml.");
            return;
        }
        // Camp and dungeon settings are added even when their keys are missing, as null values.
        plan.Add("Creature Respawn.Camps", B("camps"), "camps");
        plan.Add("Creature Respawn.Camps Delay", F("camp days"), "camp days");
        plan.Add("Creature Respawn.Dungeon Spawners", B("dungeons"), "dungeons");
        plan.Add("Creature Respawn.Dungeon Spawners Delay", F("dungeon days"), "dungeon days");
        // Only an explicit true turns chests on; absent or false leaves every chest setting
        // untouched.
        if (B("dungeon loot") == true)
        {
            // Chests are forced on because the source's dungeon loot implies refills.
            plan.Add("Chests.Chests", true, "dungeon loot");
            // The delay comes from the loot days key, which may be absent and then arrives as
            // null.
            plan.Add("Chests.Chest Delay", F("dungeon loot days"), "dungeon loot days");
            // Forced off because the source refills only emptied chests, while Reset Opened would
            // refill opened ones too.
            plan.Add("Chests.Reset Opened", false, "dungeon loot");
            plan.NoteList.Add("Elite Creatures Reborn refilled only emptied dungeon chests: Reset Opened is turned off.");
        }
        else
            plan.NoteList.Add("Dungeon loot is off in Elite Creatures Reborn: Delve's chest settings are left as they are.");
    }

    // --- maps: generator keys and RestockRegen names ---

    // MoreDungeonResets' named switches (generator from docs)
    private static readonly (string Key, string? Generator)[] NamedResets =
    {
        ("Reset Sunken Crypts", "DG_SunkenCrypt"),
        ("Reset Troll Caves", null), ("Reset Troll Caves 02", null), // map locations, not generated dungeons
        ("Reset Burial Chambers", "DG_ForestCrypt"),
        ("Reset Frost Caves", "DG_Cave"), ("Reset Infested Mines", "DG_DvergrTown"),
        ("Reset Queen Citadel", "DG_DvergrBoss"), ("Reset Smouldering Tombs", "DG_Hildir_ForestCrypt"),
        ("Reset Howling Caverns", "DG_Hildir_Cave"), ("Reset Sealed Tower", "DG_Hildir_PlainsFortress"),
    };

    /// <summary>Surface camps: no interior, so a full reset cannot apply.</summary>
    public static readonly IReadOnlyList<string> SurfaceGenerators = Array.AsReadOnly(new[]
        { "DG_GoblinCamp", "DG_MeadowsVillage", "DG_MeadowsFarm", "DG_NorthVillage" });

    // The regrow kinds: label, RestockRegen key prefix, section and package
    private static readonly (string Kind, string Key, string Section, string Package)[] RegrowKinds =
    {
        ("Mud Piles", "MudPile", "Dungeon Resources", "mudpiles"),
        ("Frost Cave Crystals", "Crystal", "Dungeon Resources", "crystals"),
        ("Black Cores", "BlackCore", "Dungeon Resources", "blackcores"),
        ("Morkhalla", "Morkhalla", "Dungeon Resources", "morkhalla"),
        ("Hole", "Hole", "Dungeon Resources", "hole"),
    };

    // RestockRegen's enable keys for those five kinds
    private static readonly (string Source, string Kind)[] RegrowSwitches =
    {
        ("MudPiles", "Mud Piles"), ("FrostCaveCrystals", "Frost Cave Crystals"),
        ("BlackCores", "Black Cores"), ("Morkhalla", "Morkhalla"), ("TheHole", "Hole"),
    };

    // RestockRegen's site radius keys: entrance / building clearance
    private static readonly (string Radius, string Box, string Site)[] SiteKeys =
    {
        ("EntranceRadius", "CryptRadius", "DG_SunkenCrypt"),
        ("CaveEntranceRadius", "CaveRadius", "DG_Cave"),
        ("MineEntranceRadius", "MineRadius", "DG_DvergrTown"),
        ("MorkhallaEntranceRadius", "MorkhallaRadius", "DG_MorkHalla"),
        ("HoleEntranceRadius", "HoleRadius", "DG_Hole"),
        ("CitadelEntranceRadius", "CitadelRadius", "DG_DvergrBoss"),
    };

    // RestockRegen text key -> Delve text id; {days} is its only
    // placeholder, and it maps to Delve's {0}
    private static readonly (string Key, string Id)[] TextKeys =
    {
        ("NotifyText", "chest_refill"), ("NotifyLeftoversText", "chest_refill_leftovers"),
        ("NotifyDueText", "chest_due"), ("HistoryText", "history_many"), ("HistoryTextOnce", "history_once"),
        ("MudPileNotifyText", "mudpiles_inside"), ("MudPileEntranceText", "mudpiles_entrance"), ("MudPileDueText", "mudpiles_due"),
        ("CrystalNotifyText", "crystals_inside"), ("CrystalEntranceText", "crystals_entrance"), ("CrystalDueText", "crystals_due"),
        ("BlackCoreNotifyText", "blackcores_inside"), ("BlackCoreEntranceText", "blackcores_entrance"), ("BlackCoreDueText", "blackcores_due"),
        ("MorkhallaNotifyText", "morkhalla_inside"), ("MorkhallaEntranceText", "morkhalla_entrance"), ("MorkhallaDueText", "morkhalla_due"),
        ("HoleNotifyText", "hole_inside"), ("HoleEntranceText", "hole_entrance"), ("HoleDueText", "hole_due"),
        ("CitadelNotifyText", "queen_inside"), ("CitadelEntranceText", "queen_entrance"), ("CitadelDueText", "queen_due"),
        ("AncientArmorNotifyText", "biome_mistlands"), ("MountainsNotifyText", "biome_mountain"),
        ("AshlandsNotifyText", "biome_ashlands"), ("DeepNorthNotifyText", "biome_deepnorth"),
    };
}

/// <summary>
/// One world-data mapping: foreign world-data key to Delve key,
/// with the value transformation.
/// </summary>
public sealed class WorldKeyMap
{
    /// <summary>Maps one foreign key onto a Delve key.</summary>
    internal WorldKeyMap(string restockRegenKey, string delveKey, WorldValue value)
    {
        // Stored as given; the constructor checks no argument.
        RestockRegenKey = restockRegenKey;
        DelveKey = delveKey;
        Value = value;
    }

    /// <summary>The foreign world-data key.</summary>
    public string RestockRegenKey { get; }

    /// <summary>The Delve key it maps to.</summary>
    public string DelveKey { get; }

    /// <summary>How the import transforms the value.</summary>
    public WorldValue Value { get; }
}

/// <summary>The RestockRegen keys worth copying, and where they land.</summary>
public static class WorldDataMap
{
    /// <summary>The day a chest's clock started.</summary>
    public const string ChestStampDay = "delve.chest.since_day";
    /// <summary>The UTC stamp, read during conversion only.</summary>
    public const string ChestStampUtc = "delve.chest.since_utc";
    /// <summary>The named player of the first unlock.</summary>
    public const string ChestFirstBy = "delve.chest.first_by";
    /// <summary>The day of the first unlock: one past the day the source stores.</summary>
    public const string ChestFirstDay = "delve.chest.first_day";
    /// <summary>The named player of the last unlock.</summary>
    public const string ChestLastBy = "delve.chest.last_by";
    /// <summary>The day of the last unlock, one past the source's.</summary>
    public const string ChestLastDay = "delve.chest.last_day";

    /// <summary>Every copyable key: the chest keys, then each kind's spots and visit day.</summary>
    public static IReadOnlyList<WorldKeyMap> All => all.Value;

    /// <summary>The Delve spot key a kind's RestockRegen spots land in.</summary>
    public static string SpotsKey(KindInfo kind) => DelveKeys.Spots(kind.Kind);

    /// <summary>The Delve visit-day key.</summary>
    public static string VisitKey(KindInfo kind) => DelveKeys.VisitDay(kind.Kind);

    /// <summary>The lookup by foreign key (tests).</summary>
    public static WorldKeyMap? For(string restockRegenKey) =>
        all.Value.FirstOrDefault(m => m.RestockRegenKey == restockRegenKey);

    /// <summary>
    /// Built lazily once, on first use, so KindCatalog is read only when All or For is first
    /// called, and later catalog changes are not seen.
    /// </summary>
    private static readonly Lazy<WorldKeyMap[]> all = new(() =>
        new[]
        {
            new WorldKeyMap("restockregen_emptysince", ChestStampDay, WorldValue.DayPlusOne),
            new WorldKeyMap("restockregen_firstby", ChestFirstBy, WorldValue.Text),
            new WorldKeyMap("restockregen_firstday", ChestFirstDay, WorldValue.DayPlusOne),
            new WorldKeyMap("restockregen_lastby", ChestLastBy, WorldValue.Text),
            new WorldKeyMap("restockregen_lastday", ChestLastDay, WorldValue.DayPlusOne),
        }.Concat(KindCatalog.All.Where(k => k.RestockRegenSpotsKey is not null).SelectMany(k => new[]
        {
            new WorldKeyMap(k.RestockRegenSpotsKey!, SpotsKey(k), WorldValue.SpotPackage),
            new WorldKeyMap(k.RestockRegenVisitKey!, VisitKey(k), WorldValue.DayPlusOne),
        })).ToArray());
}
