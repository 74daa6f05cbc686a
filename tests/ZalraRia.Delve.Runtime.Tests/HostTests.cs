/*
 * Gives the tests a shared harness that starts the plugin inside the host example in a temporary
 * folder, and tests engine start, shutdown and the surface reset word. Start writes the files,
 * builds the Host with a callback that appends each printed line to printed, runs the optional
 * build step and waits 0.2 seconds. Restart disposes the host and calls Start on the same folder,
 * so the files and the saved world carry over. Of, Stands and Status read the live world and the
 * log for assertions, and Dispose removes the host and the folder.
 */
using DelveHost;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Delve.Runtime;

namespace ZalraRia.Delve.Runtime.Tests;

/// <summary>Harmony's patches are process-wide, so the tests that start the plugin never run side by side.</summary>
[CollectionDefinition(nameof(HostTests), DisableParallelization = true)]
public sealed class HostCollection { }

/// <summary>The plugin started by the host example, as the loader and the game start it, in a folder of its own.</summary>
[Collection(nameof(HostTests))]
public abstract class HostTest : IDisposable
{
    /// <summary>
    /// A new GUID for each test instance keeps each test's files apart, and Dispose deletes the
    /// whole tree.
    /// </summary>
    protected readonly string root = Path.Combine(Path.GetTempPath(), "delve-host-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Filled by the host's print callback, so console output, log lines and replies sent to peers
    /// all arrive here in order.
    /// </summary>
    protected readonly List<string> printed = new();
    protected Host? host;

    /// <summary>Files first (by path under the host's folder: the cfg, the mod's data files), then the world, the build step, and the first frames.</summary>
    protected Host Start(string? cfg = null, Dictionary<string, string>? files = null, string[]? mods = null, Action<Host>? build = null)
    {
        // The cfg is written under the plugin's guid.
        if (cfg != null) Write("BepInEx/config/" + Plugin.Guid + ".cfg", cfg);
        foreach (var (path, text) in files ?? new()) Write(path, text);
        // Files are written before the host is built, so they are already on disk when the plugin
        // starts.
        host = new Host(root, printed.Add, mods ?? Array.Empty<string>());
        build?.Invoke(host);
        host.Wait(0.2);
        return host;
    }

    protected void Write(string path, string text)
    {
        string full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    protected string Read(string path) => File.ReadAllText(Path.Combine(root, path));

    /// <summary>The server stops, saving its world, and starts again.</summary>
    protected Host Restart(string[]? mods = null)
    {
        host!.Dispose();
        host = null;
        // No cfg or files are passed, so the restart reuses what is already on disk in root.
        return Start(mods: mods);
    }

    public void Dispose()
    {
        // host is null when a test has already disposed it itself.
        host?.Dispose();
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Compares against the stable hash of the prefab name, because that hash is what a ZDO stores,
    /// across every object the ZDO manager holds.
    /// </summary>
    protected static IEnumerable<ZDO> Of(string prefab) => ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode());

    /// <summary>
    /// Only x and z are compared, so height is ignored; anything within 0.75 units counts as
    /// standing on the spot.
    /// </summary>
    protected static bool Stands(string prefab, Vector3 spot) => Of(prefab).Any(z => new Vector2(z.GetPosition().x - spot.x, z.GetPosition().z - spot.z).magnitude < 0.75f);

    /// <summary>The last status line the server console printed for a kind.</summary>
    protected string Status(string kind)
    {
        host!.Command("kick delve-status");
        // Last picks the newest matching line, so older reports are ignored; it throws if no line
        // starts with the kind.
        return printed.Last(line => line.StartsWith(kind + ":"));
    }
}

[Collection(nameof(HostTests))]
public sealed class HostTests : HostTest
{
    [Fact]
    public void Started_the_engine_runs_its_six_services_and_answers_the_status_word()
    {
        Host started = Start();

        DelveEngine engine = Plugin.Engine;
        Assert.True(Plugin.Ready && engine.Running);
        // The array is nullable, so a service that is missing shows up as a failed NotNull.
        Assert.All(new IDelveService?[] { engine.Service<DelveChests>(), engine.Service<DelveDungeons>(), engine.Service<DelveKallRoom>(),
            engine.Service<DelveWorldObjects>(), engine.Service<DelveSpawners>(), engine.Service<DelveFullReset>() }, Assert.NotNull);
        started.Command("kick delve-status");
        Assert.Contains(printed, line => line.StartsWith("Delve status, day "));
        // No 'No player named' reply shows that kick took the word as a command and not as a
        // player's name.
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
        // The static engine and the ready flag are reset on dispose, so the next Start in the same
        // process begins clean.
        Assert.Null(Plugin.Engine);
        Assert.False(Plugin.Ready);
    }

    [Fact]
    public void Surface_word_brings_felled_trees_back_but_not_inside_a_base()
    {
        Host started = Start();

        started.Command("kick delve-surface");
        started.Wait(1);

        // The first three felled spots have a tree again and no stump; the fourth lies inside a
        // base clearance and stays bare, which the summary line below reports.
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
