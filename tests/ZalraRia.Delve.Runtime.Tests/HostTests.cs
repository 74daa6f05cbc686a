using DelveHost;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Delve.Runtime;

namespace ZalraRia.Delve.Runtime.Tests;

/// <summary>Harmony's patches are process-wide, so the tests that start the plugin never run side by side.</summary>
[CollectionDefinition(nameof(HostTests), DisableParallelization = true)]
public sealed class HostCollection { }

/// <summary>The plugin started by the host example, as the loader and the game start it.</summary>
[Collection(nameof(HostTests))]
public sealed class HostTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "delve-host-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> printed = new();
    private Host? host;

    private Host Start(string? cfg = null)
    {
        if (cfg != null)
        {
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", Plugin.Guid + ".cfg"), cfg);
        }
        host = new Host(root, printed.Add);
        host.Wait(0.2);
        return host;
    }

    public void Dispose()
    {
        host?.Dispose();
        Directory.Delete(root, true);
    }

    private static bool Stands(string prefab, Vector3 spot) => ZDOMan.instance.m_objectsByID.Values.Any(z =>
        z.GetPrefab() == prefab.GetStableHashCode() && new Vector2(z.GetPosition().x - spot.x, z.GetPosition().z - spot.z).magnitude < 0.75f);

    [Fact]
    public void Started_the_engine_runs_its_six_services_and_answers_the_status_word()
    {
        Host started = Start();

        DelveEngine engine = Plugin.Engine;
        Assert.True(Plugin.Ready && engine.Running);
        Assert.All(new IDelveService?[] { engine.Service<DelveChests>(), engine.Service<DelveDungeons>(), engine.Service<DelveKallRoom>(),
            engine.Service<DelveWorldObjects>(), engine.Service<DelveSpawners>(), engine.Service<DelveFullReset>() }, Assert.NotNull);
        started.Command("kick delve-status");
        Assert.Contains(printed, line => line.StartsWith("Delve status, day "));
        Assert.DoesNotContain(printed, line => line.StartsWith("No player named"));
    }

    [Fact]
    public void Shutdown_leaves_nothing_patched()
    {
        Start();
        Assert.True(Harmony.HasAnyPatches(Plugin.Guid));

        host!.Dispose();
        host = null;

        Assert.False(Harmony.HasAnyPatches(Plugin.Guid));
        Assert.Null(Plugin.Engine);
        Assert.False(Plugin.Ready);
    }

    [Fact]
    public void Surface_word_brings_felled_trees_back_but_not_inside_a_base()
    {
        Host started = Start();

        started.Command("kick delve-surface");
        started.Wait(1);

        Assert.All(started.Felled.Take(3), spot => Assert.True(Stands("Beech1", spot)));
        Assert.All(started.Felled.Take(3), spot => Assert.False(Stands("Beech_Stub", spot)));
        Assert.False(Stands("Beech1", started.Felled[3]));
        Assert.Contains(printed, line => line.StartsWith("Delve surface reset (resources and nature): 3 came back"));
        Assert.Contains("Held back: 1 inside the base clearance.", printed);
    }

    [Fact]
    public void Surface_word_is_refused_while_surface_resets_are_off()
    {
        Host started = Start("[Surface]\nAllow Surface Reset = false\n");

        started.Command("kick delve-surface");
        started.Wait(1);

        Assert.Contains("Delve: surface resets are switched off here (Surface / Allow Surface Reset).", printed);
        Assert.All(started.Felled, spot => Assert.False(Stands("Beech1", spot)));
    }
}
