/*
 * Runs one admin-requested surface restore at a time, held in a static field. Begin checks the
 * request, queues the generated zones within the configured radius and stores the run. Each Tick
 * call handles one queued zone. Once the queue is empty, Tick clears the run and sends the report
 * lines to the log, to the print callback or the caller's peer, and to DelveNotices. Zone replays
 * a zone's vegetation as ghosts, compares that layout with the standing objects no player created,
 * and lets SurfaceRules decide each missing spot. Class caches each prefab's classification for
 * the run, and Reset drops the run without reporting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Regrow;
using ZalraRia.Delve.Surface;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// The surface reset an admin asks for: the generated zones around them get back the trees,
    /// bushes, rocks and pickables players took. Each zone's vegetation is replayed as ghosts to
    /// learn what the world generated there; what is gone comes back unless something stands on
    /// its spot, or it lies within the clearance of player building, in a base, in a location or
    /// next to a player. A zone whose standing layout no longer matches what it generated is left
    /// as it is. One zone is done a frame, and the report goes to the caller after the last.
    /// </summary>
    public static class DelveSurface
    {
        /// <summary>
        /// The state of the one reset in progress, from Begin until its report is sent.
        /// </summary>
        private sealed class Run
        {
            public SurfaceReport Report;
            public Queue<(int X, int Z)> Zones;
            public long CallerUid;
            public string Caller;
            public Action<string> Print;
            public float Clearance;
            /// <summary>
            /// Filled lazily by Class and keyed by prefab object, so each prefab is classified once
            /// per run.
            /// </summary>
            public readonly Dictionary<GameObject, SurfaceClass> Classes = new Dictionary<GameObject, SurfaceClass>();
        }

        /// <summary>
        /// While this is non-null, Begin refuses a second request; Tick sets it back to null before
        /// reporting.
        /// </summary>
        private static Run run;

        /// <summary>
        /// Each path returns exactly one line, either the refusal or the start notice; the report
        /// itself comes later through Tick.
        /// </summary>
        public static IReadOnlyList<string> Begin(Vector3 origin, SurfaceScope scope, long callerUid, string caller, Action<string> print)
        {
            DelveConfig settings = Plugin.Settings;
            DelveEngine engine = Plugin.Engine;
            // Every later step touches the engine, the zone system and the scene, so all must
            // exist before anything is queued.
            if (settings == null || engine == null || !engine.Running || ZoneSystem.instance == null || ZNetScene.instance == null)
                return new[] { "Delve: the surface reset needs the engine running on this server." };
            if (!settings.Get(DelveSettings.Surface.AllowSurfaceReset))
                return new[] { "Delve: surface resets are switched off here (Surface / Allow Surface Reset)." };
            // The report goes back to the caller, so it has to be the server itself or a connected peer.
            if (callerUid != ZNet.GetUID() && ZNet.instance.GetPeer(callerUid) == null)
                return new[] { "Delve: the surface reset answers only to a connected admin or the server console." };
            if (run != null)
                return new[] { "Delve: a surface reset for " + run.Caller + " is still running; ask again once it has reported." };

            var report = new SurfaceReport(scope, settings.Get(DelveSettings.General.DryRunAll));
            var zones = new Queue<(int X, int Z)>();
            float radius = settings.Get(DelveSettings.Surface.Radius);
            // Zones that are not generated, or have no zone data, are counted as skipped here and
            // never queued.
            foreach (var zone in SurfaceRules.ZonesWithin(DelveWorld.ToVec(origin), radius))
            {
                if (Loaded(zone, out _)) zones.Enqueue(zone);
                else report.ZonesSkipped++;
            }
            // The clearance is read once here, so a settings change during the run does not alter
            // it.
            run = new Run
            {
                Report = report, Zones = zones, CallerUid = callerUid, Caller = caller, Print = print,
                Clearance = settings.Get(DelveSettings.Surface.BaseClearance),
            };
            // With invariant formatting and no decimals, a radius of 150.4 shows as "150".
            string line = FormattableString.Invariant($"Delve surface reset ({scope.ToString().ToLowerInvariant()}) for {caller}: {zones.Count} generated zones within {radius:0} m of ({origin.x:0}, {origin.z:0}), one a frame; the report follows.");
            Plugin.Log?.Verbose(line);
            return new[] { line };
        }

        public static void Tick()
        {
            // The local copy keeps the run in hand after the field is cleared below.
            Run current = run;
            if (current == null) return;
            // The world went away under the run: nothing more is done, and nothing is reported.
            if (Plugin.Engine == null || !Plugin.Engine.Running || ZNetScene.instance == null)
            {
                Reset();
                return;
            }
            if (current.Zones.Count > 0)
            {
                var zone = current.Zones.Dequeue();
                // A zone that throws is logged and dropped; the run goes on with the next zone.
                try { Zone(current, zone); }
                catch (Exception exception) { Plugin.Log?.Warning($"Delve surface reset, zone {zone.X},{zone.Z}: {exception.GetType().Name}: {exception.Message}"); }
                // When the last zone has just been handled, control falls through and the report
                // is sent in the same call; a run that queued no zones reports on its first Tick.
                if (current.Zones.Count > 0) return;
            }
            // Clearing the run before sending means it ends even if sending a line throws.
            run = null;
            // A caller who has disconnected gets no remote print, but the lines still go to the
            // log and to DelveNotices.
            ZNetPeer peer = ZNet.instance?.GetPeer(current.CallerUid);
            foreach (string line in current.Report.Lines())
            {
                Plugin.Log?.Verbose(line);
                // A print callback takes priority over sending the line to the peer.
                if (current.Print != null) current.Print(line);
                else if (peer != null) ZNet.instance.RemotePrint(peer.m_rpc, line);
                DelveNotices.Tell(current.CallerUid, line);
            }
        }

        public static void Reset() => run = null;

        /// <summary>
        /// Both conditions must hold: the zone is marked generated and its data is present in the
        /// zone table.
        /// </summary>
        private static bool Loaded((int X, int Z) zone, out ZoneSystem.ZoneData data)
        {
            var id = new Vector2s(zone.X, zone.Z);
            data = null;
            return ZoneSystem.instance.IsZoneGenerated(id) && ZoneSystem.instance.m_zones.TryGetValue(id, out data);
        }

        private static void Zone(Run current, (int X, int Z) zone)
        {
            SurfaceReport report = current.Report;
            // A zone unloaded since the run began is left out like any other.
            if (!Loaded(zone, out ZoneSystem.ZoneData data)) { report.ZonesSkipped++; return; }
            var id = new Vector2s(zone.X, zone.Z);
            // Every location instance in the world is used, not only those in this zone, each as
            // an area with its exterior radius; the same list serves as clear areas for the replay
            // and as facts for each spot.
            Vector3 center = ZoneSystem.GetZonePos(id);
            List<Area> locations = ZoneSystem.instance.m_locationInstances.Values.Where(l => l.m_location != null)
                .Select(l => new Area(DelveWorld.ToVec(l.m_position), l.m_location.m_exteriorRadius)).ToList();

            // What the world generated here: the zone's vegetation replayed as ghosts, read, and removed again.
            var generated = new List<(GameObject Prefab, Vector3 Position, Quaternion Rotation)>();
            var spawned = new List<GameObject>();
            // The ghost init wraps PlaceVegetation, and the finally block ends it and removes
            // every ghost even if placement throws.
            ZNetView.StartGhostInit();
            try
            {
                ZoneSystem.instance.PlaceVegetation(id, center, null, data.m_root != null ? data.m_root.GetComponent<Heightmap>() : null,
                    locations.Select(a => new ZoneSystem.ClearArea(DelveWorld.ToVector(a.Center), a.Radius)).ToList(), ZoneSystem.SpawnMode.Ghost, spawned);
            }
            finally
            {
                ZNetView.FinishGhostInit();
                foreach (GameObject ghost in spawned)
                {
                    // A ghost whose name has no prefab is left out of the layout, but it is still
                    // removed and destroyed.
                    GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(ghost));
                    if (prefab != null) generated.Add((prefab, ghost.transform.position, ghost.transform.rotation));
                    ZNetView view = ghost.GetComponent<ZNetView>();
                    // The ghost's ZDO is removed along with the GameObject.
                    if (view != null) DelveWorld.Remove(view.GetZDO());
                    UnityEngine.Object.Destroy(ghost);
                }
            }
            report.Zones++;

            // A felled tree leaves its stump, which is cleared when the tree returns; a mined rock
            // leaves remains, and a rock with its remains standing is still there.
            var stumps = new HashSet<int>(generated.Select(g => g.Prefab.GetComponent<TreeBase>()).Where(t => t != null && t.m_stubPrefab != null)
                .Select(t => t.m_stubPrefab.name.GetStableHashCode()));
            // A prefab is also counted as standing by its destroyed remains: a rock whose remains
            // prefab has hash H stands for the set {rock, H}.
            Func<GameObject, HashSet<int>> standsFor = prefab =>
            {
                var hashes = new HashSet<int> { prefab.name.GetStableHashCode() };
                Destructible destructible = prefab.GetComponent<Destructible>();
                if (destructible != null && destructible.m_spawnWhenDestroyed != null) hashes.Add(destructible.m_spawnWhenDestroyed.name.GetStableHashCode());
                return hashes;
            };
            // Objects whose creator is 0 within 64 m of the zone centre; this reaches into
            // neighbouring zones, so spots near an edge can see objects across it.
            List<ZDO> natural = DelveWorld.ObjectsNear(center, 64f)
                .Where(z => z.GetLong(ZDOVars.s_creator, 0L) == 0L && !stumps.Contains(z.GetPrefab())).ToList();
            // Layout matching uses only the objects inside this zone.
            List<ZDO> inZone = natural.Where(z => ZoneSystem.GetZone(z.GetPosition()) == id).ToList();
            // Player positions are read once per zone and shared by every spot.
            List<Vec3> players = DelveWorld.Players().Select(p => DelveWorld.ToVec(p.Position)).ToList();

            foreach (var layout in generated.GroupBy(g => g.Prefab))
            {
                GameObject prefab = layout.Key;
                // Prefabs whose class falls outside the requested scope are skipped whole.
                if (!SurfaceRules.InScope(report.Scope, Class(current, prefab))) continue;
                HashSet<int> same = standsFor(prefab);
                List<ZDO> standing = inZone.Where(z => same.Contains(z.GetPrefab())).ToList();
                // Counts the standing objects that sit on some generated spot; LayoutMatches
                // weighs that count against all standing objects, and a failed match marks the
                // prefab as diverged and skips its spots.
                int matched = standing.Count(z => layout.Any(g => SurfaceRules.Matches(DelveWorld.ToVec(g.Position), DelveWorld.ToVec(z.GetPosition()))));
                if (!SurfaceRules.LayoutMatches(standing.Count, matched)) { report.Diverge(prefab.name); continue; }
                foreach (var spot in layout)
                {
                    Vec3 at = DelveWorld.ToVec(spot.Position);
                    // A spot already occupied by its own kind is neither restored nor counted.
                    if (standing.Any(z => SurfaceRules.Matches(at, DelveWorld.ToVec(z.GetPosition())))) continue;
                    // Any classified natural object within StubRadius horizontally, of any prefab,
                    // counts as something standing on the spot.
                    bool present = natural.Any(z => Vec3.Flat(at, DelveWorld.ToVec(z.GetPosition())) < SurfaceRules.StubRadius && Class(current, z) != SurfaceClass.None);
                    var facts = new SurfaceFacts(at, present, current.Clearance)
                    {
                        Built = DelveWorld.PlayerBuiltNear(spot.Position, current.Clearance),
                        Bases = DelveBases.Near(spot.Position),
                        Locations = locations,
                        Players = players,
                    };
                    SurfaceSpot decided = SurfaceRules.Decide(facts);
                    if (decided != SurfaceSpot.Restore)
                    {
                        // Present outcomes are not tallied; other held reasons count up from 1,
                        // for example a missing key becomes 1 and then 2.
                        if (decided != SurfaceSpot.Present) report.Held[decided] = report.Held.TryGetValue(decided, out int held) ? held + 1 : 1;
                        continue;
                    }
                    report.Restored++;
                    report.ByPrefab[prefab.name] = report.ByPrefab.TryGetValue(prefab.name, out int count) ? count + 1 : 1;
                    TreeBase tree = prefab.GetComponent<TreeBase>();
                    // Only a tree prefab with a stub searches for stumps; any other prefab
                    // iterates an empty list.
                    foreach (ZDO stump in tree != null && tree.m_stubPrefab != null ? DelveWorld.ObjectsNear(spot.Position, SurfaceRules.StubRadius) : new List<ZDO>())
                    {
                        // The nearby search can return other prefabs and points farther than
                        // StubRadius on flat ground, so both are filtered again here.
                        if (stump.GetPrefab() != tree.m_stubPrefab.name.GetStableHashCode() || Vec3.Flat(at, DelveWorld.ToVec(stump.GetPosition())) >= SurfaceRules.StubRadius) continue;
                        report.Stubs++;
                        // A dry run counts stumps and restorations but leaves the world unchanged.
                        if (!report.DryRun) DelveWorld.Remove(stump);
                    }
                    // The object is recreated at the generated position, with the rotation passed
                    // as Euler angles.
                    if (!report.DryRun) DelveWorld.Create(prefab.name.GetStableHashCode(), spot.Position, spot.Rotation.eulerAngles);
                }
            }
            Plugin.Log?.Verbose(string.Format(CultureInfo.InvariantCulture, "Delve surface reset, zone {0},{1}: {2} generated, {3} back so far.", zone.X, zone.Z, generated.Count, report.Restored));
        }

        /// <summary>What kind of natural actor a prefab is; one Delve tracks itself is none.</summary>
        private static SurfaceClass Class(Run current, GameObject prefab)
        {
            if (prefab == null) return SurfaceClass.None;
            if (current.Classes.TryGetValue(prefab, out SurfaceClass known)) return known;
            Destructible destructible = prefab.GetComponent<Destructible>();
            // Five flags are passed: tree, destructible with remains, pickable, destructible, and
            // known to KindCatalog.
            return current.Classes[prefab] = SurfaceRules.Classify(prefab.GetComponent<TreeBase>() != null,
                destructible != null && destructible.m_spawnWhenDestroyed != null, prefab.GetComponent<Pickable>() != null,
                destructible != null, KindCatalog.KindOf(prefab.name) != null);
        }

        /// <summary>
        /// A ZDO whose prefab hash has no prefab in the scene resolves to null and so to None.
        /// </summary>
        private static SurfaceClass Class(Run current, ZDO zdo) => Class(current, ZNetScene.instance.GetPrefab(zdo.GetPrefab()));
    }
}
