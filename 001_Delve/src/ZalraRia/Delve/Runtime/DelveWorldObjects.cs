using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Localization;
using ZalraRia.Delve.Regrow;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using Vec3 = ZalraRia.Delve.Engine.Vec3;
using Vector3 = UnityEngine.Vector3;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// Delve's world half for whole objects: which objects are whole, the spots they were at, and the
/// two acts — refilling spots whose object is gone or damaged, and settling drifting chunk rocks.
/// </summary>
public sealed class DelveWorldObjects : IDelveService
{
    public IReadOnlyList<DelveKind> Kinds { get; } = [DelveKind.AncientArmor, DelveKind.Obsidian, DelveKind.Flametal, DelveKind.Ice];

    // The live instance, set in Start and cleared in Stop — the one place the ZDO.Deserialize
    // observer can reach. A static rather than a constructor parameter because the module is built
    // once for the plugin's lifetime; Start/Stop refresh the reference without re-binding the patch.
    private static DelveWorldObjects? current;

    private DelveEngine? engine;
    private bool ready;

    // Any whole or damaged prefab hash -> its whole prefab hash, and the whole prefab hash -> its kind.
    private readonly Dictionary<int, int> intactOf = new();
    private readonly Dictionary<int, KindInfo> kindOf = new();

    // The remembered spots. Whole-model kinds: one per (prefab, quantized position). Drifting
    // kinds: one per unit piece wherever it is.
    private readonly Dictionary<(int x, int y, int z), RecordSpot> spots = new();

    // Per-player banding memory for the biome notices. Lives in memory, restarts empty; a player
    // who left and came back is walked in again, which is the right behaviour anyway.
    private readonly NoticeCooldown cooldown = new();
    private readonly HashSet<long> told = new();

    // Drifting kinds whose remembered layout lost original unit pieces. Those pieces may be alive
    // but outside the visit radius; restoring or erasing them would not be a settle, it would be a
    // reset.
    private readonly HashSet<int> blockedDrift = new();

    private static readonly int health = StringExtensionMethods.GetStableHashCode("health");
    private static readonly int[] chunkHealth = Enumerable.Range(0, 64)
        .Select(i => StringExtensionMethods.GetStableHashCode("Health" + i)).ToArray();

    private DelveEngine E => engine ?? throw new InvalidOperationException("Delve world objects are not started.");

    private static Vec3 V(Vector3 v) => DelveWorld.ToVec(v);

    private static (int, int) Zone(Vector3 p) => RegrowRules.Zone(V(p));

    /// <summary>
    /// Every remembered spot of an active kind with a finite position, together with its clock
    /// state, dry-run flag and whether the kind regenerates now.
    /// </summary>
    internal IEnumerable<(string, DelveKind, string, Vec3, (ClockKind, double?, bool, bool, bool))> ReadSites(DelveEngine e, Stamp now)
    {
        // Sites are yielded only for the engine that started this instance. A stale engine, or one
        // read before Start finished, gets nothing.
        if (!ready || !ReferenceEquals(engine, e))
            yield break;
        foreach (var (key, spot) in spots)
        {
            if (!kindOf.TryGetValue(spot.Prefab, out var info) || !e.Active(info.Kind))
                continue;
            if (!Finite(spot.Position.X) || !Finite(spot.Position.Y) || !Finite(spot.Position.Z))
                continue; // a bad sidecar line — skip, never write NaN or infinity into a save
            var (clock, delay) = e.ClockOf(info.Kind);
            var regenerateNow = e.RegenerateNow(info.Kind);
            Stamp? visit = e.Sidecar.Visits.TryGetValue(RegrowRules.Zone(spot.Position), out var v) ? v : null;
            var schedule = ClockRules.Inspect(clock, delay, visit, now, regenerateNow);
            // The id is built from the kind and the quantized key, formatted invariantly, so it
            // stays stable across cultures for as long as the spot does not move.
            var id = FormattableString.Invariant($"{info.Kind}:{key.Item1}_{key.Item2}_{key.Item3}");
            var prefabName = ZNetScene.instance.GetPrefab(spot.Prefab)?.name ?? spot.Prefab.ToString(CultureInfo.InvariantCulture);
            yield return (id, info.Kind, prefabName, spot.Position,
                (clock, schedule.Item1, schedule.Item2, e.DryRun(info.Kind), regenerateNow));
        }
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    // ------------------------------------------------------------------ lifecycle

    public void Start(DelveEngine e)
    {
        engine = e;
        current = this;
        intactOf.Clear();
        kindOf.Clear();
        spots.Clear();
        blockedDrift.Clear();
        foreach (var kind in Kinds)
        {
            var info = KindCatalog.Of(kind);
            foreach (var whole in info.Whole)
            {
                if (ZNetScene.instance.GetPrefab(whole) == null)
                {
                    e.Log.Warning($"Delve {kind}: prefab {whole} not found, skipped.");
                    continue;
                }
                var wholeHash = StringExtensionMethods.GetStableHashCode(whole);
                intactOf[wholeHash] = wholeHash;
                kindOf[wholeHash] = info;
                foreach (var suffix in info.DamagedSuffixes)
                {
                    var damaged = whole + suffix;
                    if (ZNetScene.instance.GetPrefab(damaged) != null)
                        intactOf[StringExtensionMethods.GetStableHashCode(damaged)] = wholeHash;
                }
            }
        }

        // The import runs before the sidecar spots are loaded, so the carried-over rows go through
        // the same catalogue and duplicate filtering.
        CarryOverRestockRegen(e);
        foreach (var spot in e.Sidecar.Spots)
        {
            if (!kindOf.ContainsKey(spot.Prefab))
                continue;
            // A row that matches a spot already remembered is a duplicate; only the first is kept.
            if (KeyAt(DelveWorld.ToVector(spot.Position), spot.Prefab) is not null)
                continue;
            spots[SpotIndex.Key(spot.Position)] = spot;
        }
        // A count mismatch means rows were dropped. The sidecar is rewritten once so the dropped
        // rows do not reload on the next start.
        if (spots.Count != e.Sidecar.Spots.Count)
            SyncSidecar(); // dropped conflicts or off-catalogue rows leave the mod's memory only

        // ready is set before the live scan, so Remember and the Deserialize observer only act
        // once the prefab maps and spots are complete.
        ready = true;

        int existing = spots.Count;
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            if (intactOf.ContainsKey(zdo.GetPrefab()))
                Remember(zdo);

        // Every remembered spot whose zone has no visit yet starts its clock now, zone by zone.
        foreach (var spot in spots.Values)
        {
            var key = RegrowRules.Zone(spot.Position);
            if (!e.Sidecar.Visits.ContainsKey(key))
            {
                e.Sidecar.Visits[key] = e.Now;
                e.MarkSidecarDirty();
            }
        }
        e.Log.Verbose($"Delve world objects: {spots.Count} spots remembered ({spots.Count - existing} new this start), {e.Sidecar.Visits.Count} zones.");
    }

    // Imports RestockRegen's record file from the world's save folder, unless the sidecar already
    // says imported or is read-only. The file itself is left in place.
    private static void CarryOverRestockRegen(DelveEngine e)
    {
        if (e.Sidecar.ImportedRestockRegen || e.Sidecar.ReadOnly)
            return;
        try
        {
            var world = ZNet.World;
            // Steam-sourced worlds are looked up in the local save root instead.
            var folder = world.m_fileSource == FileHelpers.FileSource.Steam ? FileHelpers.FileSource.Local : world.m_fileSource;
            var path = Path.Combine(SaveSystem.GetWorldsSaveRootPath(folder), world.m_name + ".restockregen.txt");
            if (!File.Exists(path))
                return;
            var file = RecordFile.Parse(File.ReadAllText(path));
            var count = e.Sidecar.ImportRestockRegen(file);
            e.MarkSidecarDirty();
            e.Log.Info($"Delve carried over RestockRegen's records: {count.Spots} spots and {count.Visits} zone visits ({file.Errors.Count} lines skipped); the file is left in place.");
        }
        catch (Exception ex)
        {
            e.Log.Warning($"Delve could not read RestockRegen's records: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void SyncSidecar()
    {
        // Whole sidecar rewrite: cheap (bounded spots), and it keeps the file the single source
        // of truth.
        E.Sidecar.Spots.Clear();
        E.Sidecar.Spots.AddRange(spots.Values);
        E.MarkSidecarDirty();
    }

    public void Stop(DelveEngine e)
    {
        ready = false;
        // current is cleared only if it still points here, so a newer started instance is not
        // unset.
        if (ReferenceEquals(current, this))
            current = null;
        engine = null;
        spots.Clear();
        told.Clear();
        blockedDrift.Clear();
    }

    /// <summary>
    /// The remembered key this object occupies. For a drifting kind, any spot of the same prefab
    /// within 6 m on the flat; otherwise its own quantized key, or a neighbouring one whose spot
    /// lies within 20 cm.
    /// </summary>
    private (int, int, int)? KeyAt(Vector3 p, int wholePrefab)
    {
        // Drifting pieces move, so they are matched by flat distance alone, taking the first spot
        // of the same prefab within 6 m. Height is ignored.
        if (kindOf.TryGetValue(wholePrefab, out var info) && info.Drifts)
        {
            foreach (var (key, spot) in spots)
                if (spot.Prefab == wholePrefab && Vec3.Flat(spot.Position, V(p)) < SpotIndex.DriftRadius)
                    return key;
            return null;
        }

        var key0 = SpotIndex.Key(V(p));
        if (spots.ContainsKey(key0))
            return key0;
        // This searches the 5×5×5 neighbouring cells. A position near a cell edge can quantize
        // into a neighbour, and 0.04 is 20 cm squared.
        for (var dx = -2; dx <= 2; dx++)
            for (var dy = -2; dy <= 2; dy++)
                for (var dz = -2; dz <= 2; dz++)
                {
                    var key = (key0.Item1 + dx, key0.Item2 + dy, key0.Item3 + dz);
                    if (spots.TryGetValue(key, out var spot) && Vec3.SqrDistance(spot.Position, V(p)) < 0.04f)
                        return key;
                }
        return null;
    }

    /// <summary>
    /// Whether this object still has everything it started with: not dead, no stored health, and
    /// for a drifting kind no unit piece with a stored health of its own.
    /// </summary>
    private bool IsWhole(ZDO zdo)
    {
        var drifting = kindOf.TryGetValue(zdo.GetPrefab(), out var k) && k.Drifts;
        // float.MaxValue serves as the "not stored" sentinel. Any of the 64 per-piece health keys
        // holding a real value marks the object as damaged.
        var anyPieceDamaged = drifting && chunkHealth.Any(key => zdo.GetFloat(key, float.MaxValue) != float.MaxValue);
        return RegrowRules.IsWhole(kindOf.ContainsKey(zdo.GetPrefab()), zdo.GetString(health, ""),
            zdo.GetBool(ZDOVars.s_dead), anyPieceDamaged, drifting);
    }

    // ------------------------------------------------------------------ the two observations

    private void Remember(ZDO zdo)
    {
        // The indexer throws for an unknown prefab. Every caller checks intactOf first.
        var wholePrefab = intactOf[zdo.GetPrefab()];
        var pos = zdo.GetPosition();
        if (kindOf.TryGetValue(wholePrefab, out var driftKind) && driftKind.Drifts)
        {
            // For a drifting kind, an unmatched piece triggers a full world-wide settle for its
            // prefab rather than a single new spot. This keeps pieces and spots matched as a set.
            if (KeyAt(pos, wholePrefab) is not null)
                return;
            ApplyDrift(wholePrefab);
            return;
        }
        if (KeyAt(pos, wholePrefab) is not null)
            return;
        var spot = new RecordSpot(wholePrefab, V(pos), V(zdo.GetRotation().eulerAngles));
        spots[SpotIndex.Key(spot.Position)] = spot;
        E.Sidecar.Spots.Add(spot);
        var zone = Zone(pos);
        if (!E.Sidecar.Visits.ContainsKey(zone))
            E.Sidecar.Visits[zone] = E.Now;
        E.MarkSidecarDirty();
    }

    /// <summary>
    /// Settle every drifting kind once, world-wide, starting from a clear set of blocked kinds.
    /// </summary>
    private void ReconcileDrifting()
    {
        blockedDrift.Clear();
        var done = new HashSet<int>();
        foreach (var (prefab, info) in kindOf)
            if (info.Drifts && intactOf.TryGetValue(prefab, out var whole) && whole == prefab && done.Add(prefab))
                ApplyDrift(prefab);
    }

    /// <summary>
    /// Match this unit's remembered pieces with its live pieces (<see cref="DriftRules"/>); write
    /// the sidecar once, and only if something actually moved. World-wide for this prefab.
    /// </summary>
    private void ApplyDrift(int prefab)
    {
        if (ZDOMan.instance == null)
            return;
        var old = spots.Where(s => s.Value.Prefab == prefab).Select(s => (key: s.Key, spot: s.Value)).ToList();
        var zdos = new List<(ZDO zdo, bool whole)>();
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            if (intactOf.TryGetValue(zdo.GetPrefab(), out var hash) && hash == prefab)
                zdos.Add((zdo, IsWhole(zdo)));

        var moves = DriftRules.Settle(
            old.Select((s, i) => new DriftSpot(i, s.spot.Position)).ToList(),
            zdos.Select((o, i) => new DriftObject(i, V(o.zdo.GetPosition()), o.whole)).ToList(), SpotIndex.DriftRadius);
        // When the settle reports lost original pieces, the kind stays blocked from
        // missing-restores until a later settle clears it. The pieces may simply be out of reach,
        // so restoring them would be a reset rather than a settle.
        if (moves.BlockMissingRestore)
            blockedDrift.Add(prefab);
        else
            blockedDrift.Remove(prefab);
        bool changed = false;
        foreach (var move in moves.Moves)
        {
            var o = old[move.SpotId];
            var fresh = zdos[move.ObjectId].zdo;
            var piece = new RecordSpot(prefab, V(fresh.GetPosition()), V(fresh.GetRotation().eulerAngles));
            var nextKey = SpotIndex.Key(piece.Position);
            // A moved piece may only take a new key if that key is its own old one or is still
            // free. Writing over an occupied key would silently drop that other spot, so the kind
            // is blocked instead and the old record stays as it is.
            if (!nextKey.Equals(o.key) && spots.ContainsKey(nextKey))
            {
                // Two old spots that quantize together, or another prefab's live stone already sits
                // there — committing this move would erase one spot or claim its neighbour.
                // Restoring a fallen piece to its old coordinates is still sound; storing a changed
                // position key that aliases an occupied record is not.
                blockedDrift.Add(prefab);
                continue;
            }

            // The old key must go before the new one is written. Otherwise a piece that drifted
            // into another cell would be remembered twice.
            spots.Remove(o.key);
            spots[nextKey] = piece;
            changed = true;
        }
        foreach (var index in moves.NewObjects)
        {
            var zdo = zdos[index].zdo;
            var piece = new RecordSpot(prefab, V(zdo.GetPosition()), V(zdo.GetRotation().eulerAngles));
            var slot = SpotIndex.Key(piece.Position);
            // A new live piece is recorded only if no spot of this prefab lies within 6 m and its
            // own cell is free. This keeps one record per unit piece even when pieces sit close
            // together.
            if (KeyAt(zdo.GetPosition(), prefab) is null && !spots.ContainsKey(slot))
            {
                spots[slot] = piece;
                var zone = Zone(zdo.GetPosition());
                if (!E.Sidecar.Visits.ContainsKey(zone))
                    E.Sidecar.Visits[zone] = E.Now; // an opening count for a player's first visit
                changed = true;
            }
        }
        if (changed)
            SyncSidecar();
    }

    /// <summary>
    /// One check cycle: zone visits and biome notices for the active kinds, then a sweep across the
    /// kinds that are due (<see cref="ClockRules"/>) and pass the guard (<see cref="GuardRules"/>).
    /// Restores draw from the engine's shared budget.
    /// </summary>
    public void Check(DelveEngine e, ISet<DelveKind> sweeping)
    {
        if (!ready)
            return;
        // Every gameplay kind reports banding and biome entry; the settling sweep is separately
        // gated by whether that kind's sweep actually runs.
        var active = Kinds.Where(e.Active).ToList();
        if (active.Count == 0)
            return;

        Visits(e, active);
        Biomes(e, active);

        var dueKinds = active.Where(sweeping.Contains).ToList();
        if (dueKinds.Count > 0)
            Sweep(e, dueKinds);
    }

    private void Visits(DelveEngine e, List<DelveKind> active)
    {
        // The widest visit radius among the active kinds — one scan serves them all.
        var radius = active.Max(k => e.Settings.Get(DelveSettings.Kind(k).VisitRadius));
        // Reach counts zones on each side. For example, a radius of 100 gives ceil(100/64) = 2,
        // which scans a 5×5 block that ZoneNear then trims to the radius.
        var reach = Mathf.CeilToInt(radius / RegrowRules.ZoneSize);
        foreach (var p in e.Players)
        {
            if (p.Position.y >= DungeonSites.InteriorHeight) // the error sky: no ground to stand on, so no visit
                continue;
            var centre = Zone(p.Position);
            for (var dx = -reach; dx <= reach; dx++)
            for (var dz = -reach; dz <= reach; dz++)
            {
                var key = (centre.Item1 + dx, centre.Item2 + dz);
                // Only zones that already hold a remembered spot get stamped. Zones without spots
                // never enter the visit table here.
                if (!e.Sidecar.Visits.TryGetValue(key, out var stamp) || !RegrowRules.ZoneNear(key, V(p.Position), radius))
                    continue;
                var completed = stamp.CompletedWith(e.Now);
                // The stamp is refreshed only when at least 1% of an in-game day or 0.1 of the real-time
                // unit has passed since it completed. This avoids rewriting the sidecar every
                // cycle while a player stands still.
                if (ClockRules.Elapsed(ClockKind.InGameDays, completed, e.Now) < 0.01
                    && ClockRules.Elapsed(ClockKind.RealHours, completed, e.Now) < 0.1)
                    continue; // the same retained uptime, not the player coming back
                e.Sidecar.Visits[key] = e.Now;
                e.MarkSidecarDirty();
            }
        }
    }

    private void Biomes(DelveEngine e, List<DelveKind> active)
    {
        if (WorldGenerator.instance == null)
            return;
        // Cooldown time is taken from realtimeSinceStartup, so it restarts with the process, just
        // as the in-memory cooldown does.
        var now = Time.realtimeSinceStartup / 60.0; // wall minutes — logout rebands on rejoin
        double cooldownMinutes = e.Settings.Get(DelveSettings.Notices.BiomeCooldownMinutes);
        var alive = new HashSet<long>();
        foreach (var p in e.Players)
        {
            alive.Add(p.Uid);
            // A player at the error height gets biome None, so any banding they held is closed
            // rather than re-entered.
            var biome = p.Position.y < DungeonSites.InteriorHeight ? WorldGenerator.instance.GetBiome(p.Position) : Heightmap.Biome.None;
            foreach (var kind in active)
            {
                var info = KindCatalog.Of(kind);
                if (info.Biome == null || !Enum.TryParse<Heightmap.Biome>(info.Biome, out var wanted))
                    continue;
                var fresh = cooldown.Enter(p.Uid, info.Biome, biome == wanted, now, cooldownMinutes);
                if (!fresh)
                    continue;
                var (clock, delay) = e.ClockOf(kind);
                DelveNotices.Tell(p, DelveText.ServerFormat(NoticeText.Biome(kind),
                    DelveNotices.Duration(clock, ClockRules.WholeUnitsLeft(ClockRules.Clamp(clock, delay, 30)))),
                    ServerNoticePlacement.Center);
            }
        }
        // Drop offline players so the dictionary doesn't grow without bound; they'll be banded
        // fresh on rejoin, which is the right behaviour anyway.
        foreach (var uid in told.Except(alive).ToList())
            cooldown.Forget(uid);
        told.Clear();
        // told holds the uids online at the end of this cycle, so the next cycle forgets exactly
        // those who went offline in between.
        told.UnionWith(alive);
    }

    private void Sweep(DelveEngine e, List<DelveKind> due)
    {
        // Settle the drifting kinds first, so their spots follow the pieces before anything is judged.
        ReconcileDrifting();

        // Index every live known object by the spot it occupies; a whole one is kept over a
        // damaged one at the same spot.
        var liveOccupant = new Dictionary<(int x, int y, int z), ZDO>();
        // ToList takes a snapshot first, because Remember and the restores below can add or remove
        // objects while this loop runs.
        foreach (var zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            if (!intactOf.ContainsKey(zdo.GetPrefab()))
                continue;
            Remember(zdo);
            // The occupant is filed under the remembered key it matches, so a drifting piece
            // counts for the spot it was settled to. It falls back to its own cell only when no
            // spot matches.
            var key = KeyAt(zdo.GetPosition(), intactOf[zdo.GetPrefab()]) ?? SpotIndex.Key(V(zdo.GetPosition()));
            // When two live objects resolve to one spot, the first whole one wins. Each later
            // object replaces the previous occupant only while that occupant is damaged.
            if (!liveOccupant.TryGetValue(key, out var previous) || !IsWhole(previous))
                liveOccupant[key] = zdo;
        }

        var tally = due.ToDictionary(k => k, _ => (tracked: 0, waiting: 0, deferred: 0, restored: 0, guarded: new Dictionary<GuardResult, int>()));
        // The decision is made in two passes. Only outcomes that need the real guard pay for the
        // query, and Whole and Waiting never depend on it.
        var placeholderGuard = new GuardInput(new Vec3(0, 0, 0), 0); // a placeholder; any outcome past the first two is decided again with the real guard

        foreach (var (key, spot) in spots.ToList())
        {
            if (!kindOf.TryGetValue(spot.Prefab, out var info) || !tally.ContainsKey(info.Kind))
                continue;
            var t = tally[info.Kind];
            t.tracked++;
            var found = liveOccupant.TryGetValue(key, out var zdo);
            var state = !found ? SpotState.Missing : IsWhole(zdo!) ? SpotState.Whole : SpotState.Damaged;
            var (clock, delay) = e.ClockOf(info.Kind);
            var regenerateNow = e.RegenerateNow(info.Kind);
            var at = DelveWorld.ToVector(spot.Position);
            Stamp? visit = e.Sidecar.Visits.TryGetValue(RegrowRules.Zone(spot.Position), out var v) ? v : null;
            var decided = RegrowRules.DecideAt(state, visit, e.Now, clock, delay, regenerateNow, placeholderGuard);

            // The tally entry is a value tuple, so each branch writes its copy back. The guarded
            // dictionary inside it is shared by reference.
            if (decided == SpotOutcome.Whole) { tally[info.Kind] = t; continue; }
            if (decided == SpotOutcome.Waiting) { t.waiting++; tally[info.Kind] = t; continue; }

            var guard = e.Guard(at, e.Settings.Get(DelveSettings.Kind(info.Kind).VisitRadius),
                e.Settings.Get(DelveSettings.Kind(info.Kind).BuildClearance), DelveWorld.HeldByPlayer(zdo));
            // This second pass uses the real guard. Only Near and Built carry over
            // from it, and an in-base result is recognised by the base areas containing the
            // centre.
            var after = RegrowRules.DecideAt(state, visit, e.Now, clock, delay, regenerateNow, guard);
            GuardResult? result = after switch
            {
                SpotOutcome.Near => GuardResult.PlayerNear,
                SpotOutcome.Built => GuardResult.Built,
                _ when !guard.BaseGuard || !guard.Bases.Any(a => a.Contains(guard.Center)) => null,
                _ => GuardResult.PlayerBase,
            };
            if (result is { } r) { t.guarded[r] = t.guarded.TryGetValue(r, out var n) ? n + 1 : 1; tally[info.Kind] = t; continue; }

            // This applies only to missing drifting spots. A damaged piece that is still present
            // can be replaced even while its kind is blocked.
            if (info.Drifts && state == SpotState.Missing && blockedDrift.Contains(spot.Prefab))
            {
                t.waiting++;
                tally[info.Kind] = t;
                continue;
            }
            // Once the shared budget runs out, the remaining due spots are counted as deferred and
            // are left for a later sweep.
            if (e.Budget <= 0)
            {
                t.deferred++;
                tally[info.Kind] = t;
                continue;
            }
            e.Budget--;
            t.restored++;
            tally[info.Kind] = t;
            var dry = e.DryRun(info.Kind);
            if (!dry)
            {
                // A damaged occupant is removed before the whole object is created, so the spot
                // never ends up holding two objects.
                if (found) DelveWorld.Remove(zdo!);
                DelveWorld.Create(spot.Prefab, at, DelveWorld.ToVector(spot.Rotation));
            }
            e.Record(info.Kind, $"restored {ZNetScene.instance.GetPrefab(spot.Prefab)?.name ?? "?"} at ({at.x:0}, {at.z:0})"
                + (found ? " (replacing a damaged one)" : " (was gone)")
                + (regenerateNow ? " (regenerate now)" : ""), dry);
        }

        foreach (var kind in due)
        {
            var t = tally[kind];
            // Swept receives the deferred count, which is the number of restores held back by the
            // budget in this sweep.
            e.Swept(kind, t.deferred);
            e.Report(kind, new KindReport(t.tracked, t.waiting, t.deferred, t.restored, t.guarded, true, e.DryRun(kind), null));
        }
    }

    // ------------------------------------------------------------------ the ZDO.Deserialize observer

    // Remembers each known object of an active kind as its row is read on the server.
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static class SeeObjects
    {
        /// <summary>
        /// When the module has stepped aside, Harmony skips the whole patch.
        /// </summary>
        private static bool Prepare() => !DelveModules.StepAside.SteppedAside(DelveModule.Resources);

        private static void Postfix(ZDO __instance)
        {
            var module = current;
            // Rows read on a client, before Start, or after Stop are ignored.
            if (module is null || !module.ready || ZNet.instance is null || !ZNet.instance.IsServer())
                return;
            try
            {
                if (!module.intactOf.TryGetValue(__instance.GetPrefab(), out var wholePrefab) || !module.kindOf.TryGetValue(wholePrefab, out var info))
                    return;
                if (!module.E.Active(info.Kind))
                    return;
                module.Remember(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.Warning($"Delve world object update: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
