/*
 * Runs the plugin in the host example and checks what holds regeneration back near players and
 * their buildings, and how the engine copes with config and data files it cannot read. Each test
 * starts a world with Start, drives it with console words and simulated time, then checks the
 * world through Of and Stands and the printed log through Status. The folder and the printed list
 * come from the base class, and tests in this collection never run side by side.
 */
using DelveHost;
using UnityEngine;
using ZalraRia.Delve.Chests;

namespace ZalraRia.Delve.Runtime.Tests;

/// <summary>What holds the services back, and files a server owner got wrong.</summary>
[Collection(nameof(HostTests))]
public sealed class GuardTests : HostTest
{
    /// <summary>
    /// Places a prefab with a creator id and the enabled flag set, so the tests can set up a
    /// player-made piece for the guards to find; the ZDO is returned so callers can read its
    /// position.
    /// </summary>
    private static ZDO Built(Host host, string prefab, Vector3 at)
    {
        ZDO zdo = host.Place(prefab, at);
        zdo.Set(ZDOVars.s_creator, 1L);
        zdo.Set(ZDOVars.s_enabled, true);
        return zdo;
    }

    [Fact]
    public void A_player_near_a_base_or_a_building_holds_a_spot_back_even_when_regenerating_now()
    {
        // The three rocks are collected in this order, and later lines rely on it: index 2 is the
        // rock the player is put beside.
        var taken = new List<ZDO>();
        Host started = Start("[Cheats]\nRegenerate Without Waiting = true\n", build: world =>
        {
            // Each rock is set up to be held back for a different reason: this one by a guard
            // stone 9.5 units away, the next by a stump 3 units away, the third by a player
            // standing near it.
            taken.Add(world.Place("MineRock_Obsidian", new Vector3(600f, 40f, 0f)));
            Built(world, "guard_stone", new Vector3(609.5f, 40f, 0f));
            taken.Add(world.Place("MineRock_Obsidian", new Vector3(-600f, 40f, 0f)));
            Built(world, "Beech_Stub", new Vector3(-597f, 40f, 0f));
            // A rock already in the world is the third one.
            taken.Add(Of("MineRock_Obsidian").First());
        });
        // The other peer is put 5 units east of the third rock.
        started.Bob.m_refPos = taken[2].GetPosition() + new Vector3(5f, 0f, 0f);
        started.Command("go 12 20");
        // The chest check at the end keeps only chests east of x 20 or north of z 0, which
        // includes this looted one at (12, 20).
        started.Command("loot");
        // The rocks are destroyed after the build step, and their ZDOs are still read for
        // positions below.
        taken.ForEach(ZDOMan.instance.DestroyZDO);

        started.Command("kick delve-regen-obsidian");
        started.Command("kick delve-regen-chests");
        started.Wait(1);

        // No rock came back, and the obsidian status line counts exactly one spot for each of the
        // three reasons.
        Assert.All(taken, rock => Assert.False(Stands("MineRock_Obsidian", rock.GetPosition())));
        string obsidian = Status("Obsidian");
        Assert.All(new[] { "player near 1", "player building near 1", "in a player base 1" }, reason => Assert.Contains(reason, obsidian));
        Assert.All(Of("TreasureChest_meadows").Where(c => c.GetPosition().x > 20f || c.GetPosition().z > 0f),
            chest => Assert.Equal(0, ChestInventory.ItemCount(chest.GetByteArray(ZDOVars.s_items))));
    }

    [Fact]
    public void Build_clearance_keeps_a_dungeon_piece_from_coming_back_under_a_building()
    {
        var crystals = new List<ZDO>();
        Host started = Start("[Cheats]\nRegenerate Without Waiting = true\n", build: world =>
        {
            // Ordering by uid fixes which crystal is first and which is last, so the same two are
            // destroyed and checked on every run.
            crystals.AddRange(Of("Pickable_MountainCaveCrystal").OrderBy(c => c.m_uid.ID));
            Built(world, "Beech_Stub", crystals[0].GetPosition() + new Vector3(2f, 0f, 0f));
        });
        // The player visits the cave interior at height 5000 and stays 31 seconds before the
        // crystals are taken.
        started.Command("go 400 0 5000");
        started.Wait(31);
        ZDOMan.instance.DestroyZDO(crystals[0]);
        ZDOMan.instance.DestroyZDO(crystals[^1]);
        // The player moves back to the origin, away from the cave, before the crystals are kicked.
        started.Command("go 0 0");
        started.Command("kick delve-regen-crystals");
        started.Wait(1);

        // The cave holds nine crystals, as the regrowth test counts; two were destroyed and only
        // the one without a building beside it came back: 9 - 2 + 1 = 8.
        Assert.Equal(8, Of("Pickable_MountainCaveCrystal").Count());
        Assert.False(Stands("Pickable_MountainCaveCrystal", crystals[0].GetPosition()));
        Assert.Contains("player building near 1", Status("FrostCaveCrystals"));
    }

    [Fact]
    public void Malformed_cfg_and_data_files_are_reported_and_the_engine_runs_on()
    {
        const string modes = "dungeons:\n  DG_Cave: Sometimes\n  - what\n";
        // 'banana' cannot be read as a delay, the sites file ends inside an open brace, the rooms
        // file gives a word where a number goes, and the localization file is a JSON array instead
        // of an object.
        Host started = Start("[Chests]\nChest Delay = banana\n", new()
        {
            ["BepInEx/config/Cyribex/delve/Delve.Dungeons.yml"] = modes,
            ["BepInEx/config/Cyribex/delve/Delve.Sites.yml"] = "sites:\n  DG_Cave: {entrance: oops\n",
            ["BepInEx/config/Cyribex/delve/Delve.Rooms.yml"] = "overrides:\n  DG_Hole: {min: many}\n",
            ["BepInEx/config/Cyribex/delve/localization/English.json"] = "[not an object]",
            ["BepInEx/config/liekos47.restockregen.cfg"] = "[General]\nNotifyText = Back in {days}.\n",
        });
        started.Sleep(1);
        // The import is applied for real, to check that it fails on the unreadable localization
        // file and leaves that file untouched.
        started.Import("restockregen", true);

        Assert.Contains(printed, line => line.StartsWith("[Warning:   BepInEx] Config value of Chests.Chest Delay could not be read"));
        Assert.Contains(printed, line => line.StartsWith("[Warning:     Delve] Delve Delve.Dungeons.yml: line 2: 'DG_Cave' needs Off, Resources or Full"));
        Assert.Contains(printed, line => line.StartsWith("[Warning:     Delve] Delve Delve.Sites.yml: line 2:"));
        Assert.Contains(printed, line => line.StartsWith("[Warning:     Delve] Delve.Rooms.yml line 2:"));
        Assert.Contains(printed, line => line.Contains("English.json unreadable"));
        // The malformed dungeon file is kept exactly as the owner wrote it.
        Assert.Equal(modes, Read("BepInEx/config/Cyribex/delve/Delve.Dungeons.yml"));
        // Chests still start despite the bad delay value.
        Assert.StartsWith("Chests: 3 tracked, ", Status("Chests"));
        Assert.Contains(printed, line => line.StartsWith("(import failed: ") && line.Contains("English.json is unreadable"));
        Assert.Equal("[not an object]", Read("BepInEx/config/Cyribex/delve/localization/English.json"));
    }

    [Fact]
    public void A_sidecar_that_cannot_be_read_at_start_is_not_written_over()
    {
        const string sidecar = "save/worlds_local/Example.delve.json";
        Host started = Start();
        // Destroying a rock and restarting makes the server save a sidecar, whose text is kept for
        // the comparison at the end.
        started.Command("go 0 256 40");
        started.Command("destroy MineRock_Obsidian");
        started = Restart();
        string saved = Read(sidecar);

        // The stream opened with FileShare.None makes the restart's read fail with an IOException;
        // it closes right after the restart, so the file is writable again for the later destroy,
        // wait and shutdown.
        using (new FileStream(Path.Combine(root, sidecar), FileMode.Open, FileAccess.Read, FileShare.None)) started = Restart();
        started.Command("destroy MineRock_Obsidian");
        started.Wait(31);
        // Disposing the host stops the server and saves its world, and that is the point where the
        // sidecar could be overwritten; host is cleared so the base Dispose does not dispose it
        // again.
        host!.Dispose();
        host = null;

        Assert.Contains(printed, line => line.Contains("Delve sidecar unavailable: IOException"));
        Assert.Equal(saved, Read(sidecar));
    }
}
