/*
 * Turns creature spawners that never respawn on their own into ones that come back. Start finds
 * every prefab whose spawner has a respawn time of zero or less. Check then walks the world's
 * objects of those prefabs, sorts each into camp or dungeon by position, asks SpawnerRules whether
 * it should reset, and, within the engine's budget, removes and recreates it before reporting
 * per-kind counts. Separately, Harmony postfixes on spawner Awake and Spawn call Arm, which gives
 * loaded spawners that this server owns a local respawn time when the clock's path calls for it.
 * Arm reaches the running engine through the static current, which Start sets and Stop clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Respawn;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ZalraRia.Delve.Runtime;

public sealed class DelveSpawners : IDelveService
{
    /// <summary>
    /// Stop clears this only if it still points at this instance, so stopping an older service does
    /// not unhook one started after it.
    /// </summary>
    private static DelveSpawners? current;

    public IReadOnlyList<DelveKind> Kinds { get; } = [DelveKind.CampSpawners, DelveKind.DungeonSpawners];

    /// <summary>
    /// Stable hashes of prefab names, compared with each ZDO's prefab id during Check.
    /// </summary>
    private readonly HashSet<int> oneShot = [];
    private DelveEngine? engine;

    public void Start(DelveEngine e)
    {
        engine = e;
        current = this;
        oneShot.Clear();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null)
                continue;
            CreatureSpawner spawner = prefab.GetComponent<CreatureSpawner>();
            if (spawner != null && spawner.m_respawnTimeMinuts <= 0f)
                oneShot.Add(prefab.name.GetStableHashCode());
        }
        e.Log.Verbose($"Delve spawners: {oneShot.Count} one-shot spawner prefabs.");
    }

    public void Stop(DelveEngine e)
    {
        if (ReferenceEquals(current, this)) current = null;
        engine = null;
        oneShot.Clear();
    }

    private static DelveKind KindAt(Vector3 p)
        => SpawnerRules.InDungeon(DelveWorld.ToVec(p)) ? DelveKind.DungeonSpawners : DelveKind.CampSpawners;

    public void Check(DelveEngine e, ISet<DelveKind> sweeping)
    {
        GuardResult why = default;
        // A kind is swept only when the engine has it active and this pass includes it; with none,
        // nothing is scanned or reported.
        List<DelveKind> active = Kinds.Where(k => e.Active(k) && sweeping.Contains(k)).ToList();
        if (active.Count == 0)
            return;

        Dictionary<DelveKind, int[]> intake = active.ToDictionary(k => k, _ => new int[4]); // found, not spawned, budget, reset
        Dictionary<DelveKind, Dictionary<GuardResult, int>> keptWhy = active.ToDictionary(k => k, _ => new Dictionary<GuardResult, int>());

        // Copied to a list first, because a reset removes and creates objects while the loop is
        // still running.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            if (!oneShot.Contains(zdo.GetPrefab()))
                continue;
            Vector3 pos = zdo.GetPosition();
            DelveKind kind = KindAt(pos);
            if (!intake.TryGetValue(kind, out int[]? c))
                continue;
            c[0]++;
            // A spawner loaded and owned here with a positive respawn time respawns by itself, so
            // it counts as found but is never judged or reset.
            if (ArmedLocally(zdo))
                continue;

            ZDOConnection? link = zdo.GetConnection();
            bool live = link is not null && link.m_type == ZDOExtraData.ConnectionType.Spawned;
            // The spawner still links to what it spawned, but that creature's object no longer
            // exists.
            bool entityGone = live && !link!.m_target.IsNone() && ZDOMan.instance.GetZDO(link.m_target) is null;

            (ClockKind clock, double delay) = e.ClockOf(kind);
            bool regenerateNow = e.RegenerateNow(kind);
            Stamp lastAlive = SpawnerRules.LastAlive(zdo.GetLong(ZDOVars.s_aliveTime, 0L), e.DayLengthSeconds);
            if (regenerateNow && lastAlive.HasDay)
                lastAlive = Stamp.DayOnly(e.Now.Day - ClockRules.MaxDays); // regenerate: waive the per-spawner timing

            GuardInput guard = e.Guard(pos, e.Settings.Get<float>(DelveSettings.CreatureRespawn.PlayerRadius),
                0f, DelveWorld.HeldByPlayer(zdo), null);
            // The third argument is whether the spawned creature still exists; why is filled in
            // when the answer is Blocked and tallied per reason.
            SpawnerReset decision = SpawnerRules.ServerReset(true, live, !entityGone, lastAlive, e.Now, clock, delay, guard, out why);
            if (decision == SpawnerReset.Waiting)
                c[1]++;
            if (decision == SpawnerReset.Blocked)
                keptWhy[kind][why] = keptWhy[kind].TryGetValue(why, out int n) ? n + 1 : 1;
            if (decision != SpawnerReset.Reset)
                continue;

            if (e.Budget <= 0) // counted as swept, not tried again every pass
            {
                c[2]++;
                continue;
            }

            // The budget is spent in dry runs as well, so a dry run reports the same number of
            // resets a real pass would make.
            e.Budget--;
            c[3]++;
            bool dry = e.DryRun(kind);
            string name = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name ?? "a spawner";
            if (!dry)
            {
                // Never an edit of the old object: it is removed and a new one created in its place.
                int prefab = zdo.GetPrefab();
                Vector3 facing = zdo.GetRotation().eulerAngles;
                DelveWorld.Remove(zdo);
                DelveWorld.Create(prefab, pos, facing);
            }
            e.Record(kind, $"reset {name} at ({pos.x:0}, {pos.z:0})" + (regenerateNow ? " (regenerate now)" : ""), dry);
        }

        foreach (DelveKind k in active)
        {
            int[] c = intake[k];
            // Spawners held back by the budget are passed on here rather than being retried on
            // every pass.
            e.Swept(k, c[2]);
            e.Report(k, new KindReport(c[0], c[1], c[2], c[3], keptWhy[k], true, e.DryRun(k), null));
        }
    }

    private static bool ArmedLocally(ZDO zdo)
    {
        ZNetView? view = ZNetScene.instance.FindInstance(zdo);
        CreatureSpawner? spawner = view != null ? view.GetComponent<CreatureSpawner>() : null;
        // spawner is non-null only when view is, so the null-forgiving view is reached only after
        // that check.
        return spawner != null && view!.IsOwner() && spawner.m_respawnTimeMinuts > 0f;
    }

    internal static void Arm([CanBeNull] CreatureSpawner? spawner)
    {
        DelveEngine? e = current?.engine;
        // Only a running engine, a valid spawner view owned here, and a server go on.
        if (e is not { Running: true } || spawner == null || spawner.m_nview == null || !spawner.m_nview.IsValid() || !spawner.m_nview.IsOwner())
            return;
        if (ZNet.instance == null || !ZNet.instance.IsServer())
            return;
        DelveKind kind = KindAt(spawner.transform.position);
        // Dry runs never change live spawners, so they stop here.
        if (!e.Active(kind) || e.DryRun(kind))
            return;
        (ClockKind clock, double delay) = e.ClockOf(kind);
        if (SpawnerRules.PathFor(true, clock) != RespawnApproach.ArmLocal)
            return;
        // Arm returns the new minutes, or null to leave the spawner's own respawn time as it is.
        if (SpawnerRules.Arm(spawner.m_respawnTimeMinuts, spawner.HasSpawned(),
                SpawnerRules.ArmMinutes(delay, e.DayLengthSeconds)) is { } minutes)
            spawner.m_respawnTimeMinuts = minutes;
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Awake))]
    private static class ArmOnAwake
    {
        /// <summary>
        /// Returning false makes Harmony skip this patch when the respawn module has stepped aside.
        /// </summary>
        [UsedImplicitly]
        private static bool Prepare() => !DelveModules.StepAside.SteppedAside(DelveModule.Respawn);

        [UsedImplicitly]
        private static void Postfix(CreatureSpawner __instance)
        {
            // A failure is logged and swallowed, so the game's own Awake result stands.
            try { Arm(__instance); }
            catch (Exception ex) { Plugin.Log?.Warning($"Delve spawner arm: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    private static class ArmOnSpawn
    {
        [UsedImplicitly]
        private static bool Prepare() => !DelveModules.StepAside.SteppedAside(DelveModule.Respawn);

        [UsedImplicitly]
        private static void Postfix(CreatureSpawner __instance)
        {
            try { Arm(__instance); }
            catch (Exception ex) { Plugin.Log?.Warning($"Delve spawner arm: {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
