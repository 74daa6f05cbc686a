/*
 * Checks that other mods' settings become an import plan of setting values, dungeon modes, site
 * radii, texts and notes for whatever cannot carry over. It also checks which Delve modules step
 * aside when those mods are present. Each source is fed raw text in its own format, either cfg
 * sections or a YAML block. Values are looked up by the section and setting id they land on.
 */
using ZalraRia.Delve.Conversion;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;

namespace ZalraRia.Delve.Tests;

public class ImportTests
{
    // The fourth source, the admin tool, is named after the game; it is reached by its place.
    const ImportSource AdminTool = (ImportSource)3;

    /// <summary>
    /// Gives null when the id is absent. SingleOrDefault throws if a plan holds the id twice, so
    /// duplicates fail the test.
    /// </summary>
    static object? Value(ImportPlan plan, string id) => plan.Values.SingleOrDefault(v => v.SettingId == id)?.Value;

    [Fact]
    public void RoomCountsComeOverClampedFromTheRoomsMod()
    {
        // Min Rooms 5 arrives as 10 while 60 is kept. The plan also turns room counts on. No Cave
        // override is set because the source has none, and the NexusID key only earns a note.
        var plan = SourceImport.Plan(ImportSource.MaxDungeonRooms,
            "[1. General]\nMin Rooms = 5\nMax Rooms = 60\nNexusID = 1\n[2. Forest Crypt Overrides]\nEnable Forest Crypt Override = true\n" +
            "Forest Crypt Min Rooms = 30\nForest Crypt Max Rooms = 45\n");
        Assert.Equal(true, Value(plan, "Rooms.Room Counts Enabled"));
        Assert.Equal(10, Value(plan, "Rooms.Min Rooms"));
        Assert.Equal(60, Value(plan, "Rooms.Max Rooms"));
        Assert.Equal(true, Value(plan, "Rooms.Forest Crypt Override"));
        Assert.Equal(45, Value(plan, "Rooms.Forest Crypt Max Rooms"));
        Assert.Null(Value(plan, "Rooms.Cave Override"));
        Assert.Contains(plan.Notes, n => n.Contains("NexusID"));
    }

    [Fact]
    public void ResetSwitchesSetDungeonsToFullWhereTheyCan()
    {
        // Sunken Crypts and DG_MorkHalla, in any case, become Full. False switches, the value
        // maybe, camp and unknown switches add no mode. The 7-day interval becomes a 7-unit delay
        // on the in-game day clock.
        var plan = SourceImport.Plan(ImportSource.MoreDungeonResets,
            "[1 - Global]\nReset Interval (Days) = 7\n[2 - Dungeons]\nReset Sunken Crypts = true\nReset Frost Caves = false\nReset DG_Cave = true\n" +
            "Reset Troll Caves = true\n[3 - Camps]\nReset DG_GoblinCamp = true\nReset Mystery = true\n[4 - Other]\nReset DG_MorkHalla = TRUE\nReset DG_Hole = maybe\n");
        Assert.Equal(new[] { "DG_MorkHalla", "DG_SunkenCrypt" }, plan.DungeonModes.Keys.OrderBy(k => k));
        Assert.All(plan.DungeonModes.Values, m => Assert.Equal(DungeonMode.Full, m));
        Assert.Equal(ClockKind.InGameDays, Value(plan, "Dungeons.Full Reset Clock"));
        Assert.Equal(7f, Value(plan, "Dungeons.Full Reset Delay"));
        // The notes cover a clash where a named switch also appears, Troll Caves, a surface camp,
        // and the unknown Mystery switch.
        foreach (var note in new[] { "the named switch wins", "Troll Caves", "surface camp", "'Reset Mystery'" })
            Assert.Contains(plan.Notes, n => n.Contains(note));
        Assert.Contains("DG_SunkenCrypt: Full", plan.Report());

        // With auto reset off, no dungeon gets a mode even when its switch is on.
        var off = SourceImport.Plan(ImportSource.MoreDungeonResets, "[1 - Global]\nEnable Auto Reset = false\n[2 - Dungeons]\nReset Sunken Crypts = true\n");
        Assert.Empty(off.DungeonModes);
        Assert.Contains(off.Notes, n => n.Contains("Enable Auto Reset is off"));
    }

    [Fact]
    public void TheRestockModsSettingsSitesAndTextsComeOver()
    {
        // Blank items in Exclude are dropped, {days} becomes {0}, and an empty due text adds no
        // text. The mountains cooldown fills the biome notice cooldown.
        var plan = SourceImport.Plan(ImportSource.RestockRegen,
            "[General]\nEnabled = true\nVisitCheckSeconds = 45\nVerbose = true\n[Chests]\nDays = 12\nResetOpened = false\nExclude = a, ,b\n" +
            "NotifyText = Refilled in {days} days\nNotifyDueText =\n[Resources]\nMudPiles = false\nMudPileDays = 9\nEntranceRadius = 35\nCryptRadius = 180\n" +
            "CaveEntranceRadius = 50\nMudPileRegenNow = true\nIce = true\nIceVisitRadius = 12.5\n[Notices]\nAncientArmorNotifyCooldown = 30\nMountainsNotifyCooldown = 10\n");
        Assert.Equal(true, Value(plan, "General.Enabled"));
        Assert.Equal(45, Value(plan, "General.Check Interval Seconds"));
        Assert.Equal(12f, Value(plan, "Chests.Chest Delay"));
        Assert.Equal(false, Value(plan, "Chests.Reset Opened"));
        Assert.Equal("a,b", Value(plan, "Chests.Exclude"));
        Assert.Equal(false, Value(plan, "Dungeon Resources.Mud Piles"));
        Assert.Equal(9f, Value(plan, "Dungeon Resources.Mud Piles Delay"));
        Assert.Equal(12.5f, Value(plan, "World Objects.Ice Visit Radius"));
        Assert.Equal(10f, Value(plan, "Notices.Biome Notice Cooldown Minutes"));
        // Only the crypt radii, entrance 35 and inside 180, form a site entry for the sunken
        // crypt.
        Assert.Equal(new KeyValuePair<string, (float, float)>("DG_SunkenCrypt", (35f, 180f)), Assert.Single(plan.Sites));
        Assert.Equal("Refilled in {0} days", Assert.Single(plan.Texts).Value);
        foreach (var note in new[] { "cooldowns differ", "Verbose", "RegenNow", "world data" })
            Assert.Contains(plan.Notes, n => n.Contains(note));
    }

    [Fact]
    public void TheAdminToolsTimedResetsComeOverOnRealHours()
    {
        // Hour intervals put both the full reset and the resources on the real-hour clock.
        var plan = SourceImport.Plan(AdminTool,
            "[Automatic resets]\nReset dungeons automatically = true\nDungeon reset interval hours = 12\n" +
            "Reset resources automatically = true\nResource reset interval hours = 6\n");
        Assert.Equal(ClockKind.RealHours, Value(plan, "Dungeons.Full Reset Clock"));
        Assert.Equal(12f, Value(plan, "Dungeons.Full Reset Delay"));
        Assert.Equal(ClockKind.RealHours, Value(plan, "Dungeon Resources.Hole Clock"));
        Assert.Equal(6f, Value(plan, "World Objects.Ice Delay"));
        // Two full-reset values plus a clock and a delay for each of nine resource settings give
        // 20.
        Assert.Equal(2 + 2 * 9, plan.Values.Count);

        // Empty text gives no values and two notes.
        var off = SourceImport.Plan(AdminTool, "");
        Assert.Empty(off.Values);
        Assert.Equal(2, off.Notes.Count);
    }

    [Fact]
    public void TheCreatureModsRespawningBlockComesOver()
    {
        // Only the respawning block is read. Camps matches despite its capital. Dungeon loot maps
        // onto chests with Reset Opened off.
        var plan = SourceImport.Plan(ImportSource.EliteCreaturesReborn,
            "creatures:\n  boar: {elite: true}\nrespawning:\n  Camps: true\n  camp days: 3\n  dungeons: false\n  dungeon loot: true\n  dungeon loot days: 4\n");
        Assert.Equal(true, Value(plan, "Creature Respawn.Camps"));
        Assert.Equal(3f, Value(plan, "Creature Respawn.Camps Delay"));
        Assert.Equal(false, Value(plan, "Creature Respawn.Dungeon Spawners"));
        // With dungeons off, no delay is carried for them.
        Assert.Null(Value(plan, "Creature Respawn.Dungeon Spawners Delay"));
        Assert.Equal(true, Value(plan, "Chests.Chests"));
        Assert.Equal(4f, Value(plan, "Chests.Chest Delay"));
        Assert.Equal(false, Value(plan, "Chests.Reset Opened"));

        var none = SourceImport.Plan(ImportSource.EliteCreaturesReborn, "creatures:\n  boar: {elite: true}\n");
        Assert.Empty(none.Values);
        Assert.Contains("No respawning block", Assert.Single(none.Notes));
    }

    [Fact]
    public void DelveStepsAsideForTheModsThatOwnAModule()
    {
        // The admin tool's auto dungeon reset is off and the creature mod's dungeon respawning is
        // on. Sources[3] is the admin tool, reached by its place.
        var switches = SourceSwitches.Read("[Automatic resets]\nReset dungeons automatically = false\n", "respawning:\n  dungeons: True\n");
        var decision = ModuleStepAside.Decide(new[] { ModuleStepAside.MaxDungeonRooms.Guid, ModuleStepAside.RestockRegen.Guid,
            ModuleStepAside.EliteCreaturesReborn.Guid, ModuleStepAside.Sources[3].Guid }, switches);
        // Modules step aside in this order. No full-reset module is among them.
        Assert.Equal(new[] { DelveModule.Rooms, DelveModule.Chests, DelveModule.Resources, DelveModule.Respawn }, decision.Modules);
        Assert.Equal("RestockRegen", decision.Notices.Single(n => n.Module == DelveModule.Chests).SourceName);
        Assert.Equal("step_aside_respawn", decision.Notices.Single(n => n.Module == DelveModule.Respawn).Key);
        // No installed mods and unknown switches mean nothing steps aside.
        Assert.False(ModuleStepAside.Decide(Array.Empty<string>(), SourceSwitches.Unknown).Any);
    }

    [Theory]
    [InlineData(DelveKind.FullReset, DelveModule.FullReset)]
    [InlineData(DelveKind.Chests, DelveModule.Chests)]
    [InlineData(DelveKind.CampSpawners, DelveModule.Respawn)]
    [InlineData(DelveKind.DungeonSpawners, DelveModule.Respawn)]
    [InlineData(DelveKind.FrostCaveCrystals, DelveModule.Respawn)]
    [InlineData(DelveKind.Queen, DelveModule.Resources)]
    public void EachKindBelongsToAModule(DelveKind kind, DelveModule module) => Assert.Equal(module, ModuleStepAside.ModuleOf(kind));
}
