/*
 * Tries the plugin's jobs end to end in the host example: admin and peer commands, admin
 * operations, regrowth on each service's clock, full dungeon resets, dry runs, state kept across
 * restarts, the sites and rooms files, importing another mod's settings, localized notices, and
 * stepping aside for another mod. Each test writes its data files and starts the host, moves the
 * player with go, takes things with loot or destroy, then moves time forward with Wait or Sleep
 * before checking world objects and printed lines.
 */
using System.Reflection;
using DelveHost;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Delve.Localization;

namespace ZalraRia.Delve.Runtime.Tests;

/// <summary>Each job of the mod, tried in the host example as an admin on a server would use it.</summary>
[Collection(nameof(HostTests))]
public sealed class JobTests : HostTest
{
    /// <summary>
    /// The folder under the host root that holds the mod's yml, json and import files.
    /// </summary>
    private const string Data = "BepInEx/config/Cyribex/delve/";

    [Fact]
    public void Kick_words_answer_an_admin_on_the_console_and_in_chat_and_refuse_anyone_else()
    {
        Host started = Start();

        started.Command("kick delve-regen-chests");
        // The first word comes from the server console and the next three from peers: the admin
        // asks for status and sends an unknown word, which gets the command list, and the other
        // peer tries a regeneration.
        started.Command("alice kick delve-status");
        started.Command("alice kick delve-whatever");
        started.Command("bob kick delve-regen");

        // With the cheat unset, a kick still evaluates chests but keeps the normal delays.
        Assert.Contains("Delve: Chests evaluated now with the usual delays; turn on Cheats / Regenerate Without Waiting to skip them.", printed);
        Assert.Contains(printed, line => line.StartsWith("  (to Alice, RemotePrint) Delve status, day "));
        Assert.Contains(printed, line => line.StartsWith("  (to Alice, ShowMessage BottomLeft) Delve status, day "));
        Assert.Contains(printed, line => line.StartsWith("  (to Alice, RemotePrint) Delve commands (in chat: /kick <command>"));
        Assert.Contains("  (to Bob, RemotePrint) Delve: only an admin can regenerate sites.", printed);
        // The refused word is not logged as an admin command, and the peer stays connected.
        Assert.DoesNotContain(printed, line => line.Contains("admin command from Bob"));
        Assert.Contains(started.Bob, started.Net.GetPeers());
    }

    [Fact]
    public void Admin_capability_reports_toggles_dry_run_in_the_cfg_requests_and_lists_sites()
    {
        Host started = Start(files: new() { [Data + "Delve.Dungeons.yml"] = "dungeons:\n  DG_Cave: Full\n" });
        long alice = started.Admin.m_uid;

        started.AdminOperation("status");
        started.AdminOperation("dry_run", "Chests", "on");
        // The first call saves the toggle; this one carries an old version and is reported stale,
        // so the cfg keeps the value true.
        started.AdminOperation("dry_run", "Chests", "off", "version=old");
        started.AdminOperation("dry_run", "Nothing", "on");
        // The request is reported as CheatOff here, where Regenerate Without Waiting is not set.
        started.AdminOperation("request", "Chests", "Obsidian");
        started.AdminOperation("sites", "400", "30");
        started.AdminOperation("nature", "5", "161");
        started.AdminOperation("nearest", "400", "0", "caller=" + alice, "platform=" + Host.AdminHost);
        // One second lets the queued work run before the actions are listed.
        started.Wait(1);
        started.AdminOperation("actions");

        Assert.Contains("(status: 16 lines)", printed);
        Assert.Contains(printed, line => line.StartsWith("  kind Chests 0 "));
        Assert.Equal(new[] { "  saved", "  stale" }, printed.Where(line => line is "  saved" or "  stale"));
        Assert.Contains("Chest Dry Run = true", Read("BepInEx/config/" + Plugin.Guid + ".cfg"));
        Assert.Contains("(dry_run: not handled)", printed);
        Assert.Contains("  requested CheatOff Chests Obsidian", printed);
        Assert.Contains(printed, line => line.StartsWith("  site FullReset ") && line.Contains(" DG_Cave ") && line.Contains(" 30 "));
        Assert.Contains(printed, line => line.StartsWith("  site Obsidian Obsidian:50_400_2610 MineRock_Obsidian ") && line.EndsWith(" 100 0"));
        Assert.Contains(printed, line => line.StartsWith("  queued DG_Cave "));
        // The full reset asked for at the cave is refused, with FirstSight as the reason.
        Assert.Contains(printed, line => line.Contains("FullReset: site request") && line.Contains("not reset: FirstSight"));
    }

    [Fact]
    public void Services_bring_back_what_players_took_on_their_clocks()
    {
        Start();
        // The cfg is written after a first start and takes effect on the restart, which turns camp
        // spawner resets on.
        Write("BepInEx/config/" + Plugin.Guid + ".cfg", "[Creature Respawn]\nCamps = true\n");
        Host started = Restart();
        started.Command("go 12 20");
        started.Command("loot");
        foreach (var (at, taken) in new[] { ("400 0 5000", "Pickable_MountainCaveCrystal 2"), ("-400 0 4990", "SeekerQueen"), ("-400 0 4990", "SeekerEgg 2"),
                     ("-50 -400 5000", "FrozenKing"), ("0 256 40", "MineRock_Obsidian 2") })
        {
            started.Command("go " + at);
            // The player stays at each place for 31 seconds before taking what is there.
            started.Wait(31);
            started.Command("destroy " + taken);
        }
        started.Command("go 390 10");

        // Crystals are checked on both sides of their clock: after 29 they are still 7 (9 minus
        // the 2 taken), and 3 later they are back to 9, so they regrow somewhere between 29 and
        // 32.
        started.Sleep(29);
        Assert.Equal(7, Of("Pickable_MountainCaveCrystal").Count());
        started.Sleep(3);

        Assert.Equal(9, Of("Pickable_MountainCaveCrystal").Count());
        Assert.Equal(3, Of("SeekerEgg").Count());
        Assert.Single(Of("SeekerQueen"));
        Assert.Single(Of("FrozenKing"));
        Assert.Equal(3, Of("MineRock_Obsidian").Count());
        Assert.All(Of("TreasureChest_meadows"), chest => Assert.NotEqual(0, ZalraRia.Delve.Chests.ChestInventory.ItemCount(chest.GetByteArray(ZDOVars.s_items))));
        // The reset clears the camp spawner's connection.
        Assert.Null(Of("Spawner_GreydwarfCamp").Single().GetConnection());
        started.AdminOperation("actions");
        Assert.Contains(printed, line => line.EndsWith("CampSpawners: reset Spawner_GreydwarfCamp at (-120, 60)"));
    }

    [Fact]
    public void A_full_dungeon_is_wiped_and_generated_with_the_configured_room_count()
    {
        Host started = Start("[Rooms]\nCave Override = true\nCave Min Rooms = 12\nCave Max Rooms = 12\n",
            new() { [Data + "Delve.Dungeons.yml"] = "dungeons:\n  DG_Cave: Full\n" });
        ZDO before = Of("DG_Cave").Single();

        started.Sleep(32);
        started.AdminOperation("actions");

        Assert.Contains(printed, line => line.Contains("FullReset: wiped ") && line.EndsWith(" in DG_Cave at (400, 0) and generated it again"));
        Assert.NotEqual(before.m_uid, Of("DG_Cave").Single().m_uid);
        // Twelve rooms give 36 crystals, against the 9 counted in the other tests.
        Assert.Equal(36, Of("Pickable_MountainCaveCrystal").Count());
        DungeonGenerator prefab = ZNetScene.instance.GetPrefab("DG_Cave").GetComponent<DungeonGenerator>();
        // Generating from the prefab afterwards shows its own room counts are still 3 and 3, so
        // the override was used only for the reset generation.
        prefab.GenerateRooms(ZoneSystem.SpawnMode.Ghost);
        Assert.Equal((3, 3), (prefab.m_minRooms, prefab.m_maxRooms));
    }

    [Fact]
    public void Dry_run_logs_what_it_would_do_and_changes_nothing()
    {
        Host started = Start("[General]\nDry Run All = true\n");
        started.Command("go 0 256 40");
        started.Command("destroy MineRock_Obsidian");
        started.Command("go 390 10");

        started.Sleep(32);

        // The dry run restored nothing, so only two of the three rocks remain.
        Assert.Equal(2, Of("MineRock_Obsidian").Count());
        Assert.Contains(printed, line => line.Contains("Delve dry run: would have restored MineRock_Obsidian"));
        Assert.Contains(printed, line => line.Contains("Delve dry run: would have refilled TreasureChest_meadows at (25, -25)"));
    }

    [Fact]
    public void Spots_and_visits_outlive_a_restart_and_records_are_imported_once()
    {
        // A record in the other mod's text format; its two lines are counted as one spot and one
        // zone visit in the import message below.
        const string record = "S 820355464 30 40 250 0 0 0\nV 0 4 0\n";
        Host started = Start(files: new() { ["save/worlds_local/Example.restockregen.txt"] = record });
        started.Command("go 0 256 40");
        started.Command("destroy MineRock_Obsidian");
        Vector3 mined = new Vector3(5f, 40f, 261f);
        started.Command("go 390 10");
        started.Wait(31);

        // Assert.Single below spans both starts, so the restart must not import the record a
        // second time.
        started = Restart();
        started.Sleep(32);

        Assert.Single(printed, line => line.Contains("Delve carried over RestockRegen's records: 1 spots and 1 zone visits"));
        Assert.Contains("\"importedRestockRegen\": true", Read("save/worlds_local/Example.delve.json"));
        // Both the mined spot and the imported spot have their rocks back after the restart.
        Assert.True(Stands("MineRock_Obsidian", mined));
        Assert.True(Stands("MineRock_Obsidian", new Vector3(30f, 40f, 250f)));
        // When no dungeons file was given, one is written with defaults that set both dungeons to
        // Resources.
        Assert.Equal("# Delve dungeon modes: Off, Resources (resources and bosses regrow) or Full (wiped and generated again).\ndungeons:\n  DG_Cave: Resources\n  DG_DvergrBoss: Resources\n",
            Read(Data + "Delve.Dungeons.yml"));
    }

    [Fact]
    public void Sites_and_rooms_files_are_read()
    {
        // The rooms override forces 11 rooms in the boss dungeon, whose full reset then yields 33
        // seeker eggs, against 3 in the regrowth test.
        Host started = Start(files: new()
        {
            [Data + "Delve.Sites.yml"] = "sites:\n  DG_Cave: {entrance: 100, inside: 200}\n",
            [Data + "Delve.Rooms.yml"] = "overrides:\n  DG_DvergrBoss: {min: 11, max: 11}\n",
            [Data + "Delve.Dungeons.yml"] = "dungeons:\n  DG_DvergrBoss: Full\n",
        });
        started.Command("go 0 0");
        started.Wait(31);
        started.Command("destroy Pickable_MountainCaveCrystal");
        started.Command("go 320 0");
        started.Wait(31);
        started.Sleep(32);

        Assert.Contains("  (to Alice, ShowMessage Center) The crystals in this cave grow back in 30 days.", printed);
        Assert.Equal(33, Of("SeekerEgg").Count());
    }

    [Fact]
    public void Import_previews_then_applies_another_mods_settings_after_a_backup()
    {
        Host started = Start(files: new() { ["BepInEx/config/liekos47.restockregen.cfg"] = "[General]\nDays = 3\nNotify = true\n" });
        string cfg = "BepInEx/config/" + Plugin.Guid + ".cfg";
        string before = Read(cfg);

        started.Import("restockregen", false);
        // A preview (false) leaves the cfg unchanged; only the applied import writes it, after
        // making the .bak copy.
        Assert.Equal(before, Read(cfg));
        started.Import("restockregen", true);
        // With no source named, every known source is listed, and once applied this one has
        // nothing left to import.
        started.Import(null, false);

        Assert.Contains("Chests.Chest Delay = 3", Read(Data + "import-restockregen.txt"));
        Assert.Equal(before, Read(cfg + ".bak"));
        Assert.Contains("Chest Delay = 3", Read(cfg));
        Assert.Contains("Imported Sources = RestockRegen", Read(cfg));
        Assert.Contains("(Imported 2 settings from RestockRegen.)", printed);
        Assert.Contains("  restockregen: RestockRegen, nothing to import", printed);
    }

    [Fact]
    public void Notices_show_text_from_the_embedded_catalogs_and_overrides_win()
    {
        Host started = Start(files: new() { [Data + "localization/English.json"] = "{\"chest_refill\": \"Back in {0}.\"}" });
        started.Command("go 25 -25");
        started.Command("loot");
        started.Command("go 12 20");
        started.Command("loot");

        Assert.Contains("  (to Alice, ShowMessage Console) Back in 30 days.", printed);
        // The override replaces only the chest_refill text, so this other notice still shows the
        // embedded English wording.
        Assert.Contains("  (to Alice, ShowMessage Console) This chest refills in 30 days; what is left in it is replaced.", printed);
        Assembly mod = typeof(Plugin).Assembly;
        foreach (string language in CyribexLanguages.Supported)
        {
            using var stream = mod.GetManifestResourceStream($"Delve.localization.{language}.json");
            var table = TranslationJson.Parse(new StreamReader(stream!).ReadToEnd()).ToDictionary(p => p.Key, p => p.Value);
            // Each supported catalog must hold every key, and a key taking n arguments must
            // contain the placeholder {n-1}; two arguments, for example, need {1}.
            Assert.All(DelveTextKeys.All, key => Assert.True(table.TryGetValue(key.Key, out string? text)
                && (key.Arguments == 0 || text.Contains("{" + (key.Arguments - 1) + "}")), language + ": " + key.Key));
            // The reverse check rejects any catalog key that is not in the known list.
            Assert.All(table, pair => Assert.Contains(DelveTextKeys.All, key => key.Key == pair.Key));
        }
    }

    [Fact]
    public void Modules_step_aside_for_another_mod_and_say_so()
    {
        Host started = Start(mods: new[] { "liekos47.restockregen" });
        started.Command("go 25 -25");
        started.Command("loot");
        started.Command("go 390 10");
        started.Sleep(32);

        Assert.Contains("[Info   :  Crucible] Delve leaves chest refills to RestockRegen.", printed);
        Assert.Contains("[Info   :  Crucible] Delve leaves dungeon resources and world objects to RestockRegen.", printed);
        // Chests report themselves off, and no refill was printed at all.
        Assert.Equal("Chests: off (stepped aside)", Status("Chests"));
        Assert.DoesNotContain(printed, line => line.Contains("refilled"));
    }
}
