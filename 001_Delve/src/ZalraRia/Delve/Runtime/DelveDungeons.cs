/*
 * Tracks the dungeon sites of six resource kinds, remembers where each intact resource piece
 * stands inside them, and puts missing pieces back once a site has gone unvisited for the kind's
 * delay. Each kind has one DungeonKind, which scans the ZDOs at Start, marks visits and sends
 * notices in Visit, rebuilds in Sweep, and writes dirty state back into the generator ZDO in
 * Flush. Check runs Visit, then Sweep for the kinds being swept, then Flush. A Harmony postfix on
 * ZDO deserialization reaches the running instance through a static field, so pieces are learned
 * as they load. Per-site entrance and inside radii come from an optional Delve.Sites.yml, checked
 * on every Check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Data;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Localization;
using ZalraRia.Delve.Regrow;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// One instance serves every kind it builds. Start must come before Check, and Stop ends it; Engine
/// throws while it is stopped.
/// </summary>
public sealed class DelveDungeons : IDelveService
{
    public IReadOnlyList<DelveKind> Kinds { get; }

    /// <summary>
    /// State for one dungeon, keyed by its generator's ZDOID. Id is that ZDOID as a string, which
    /// is what the welcome memory and the reports use.
    /// </summary>
    private sealed class Site
    {
        /// <summary>
        /// Remembered pieces, keyed by SpotIndex.Key of their position. A key holds at most one
        /// spot, and the first one recorded there is kept.
        /// </summary>
        public readonly Dictionary<(int X, int Y, int Z), RecordSpot> Spots = new Dictionary<(int, int, int), RecordSpot>();
        public string Id => Generator.ToString();
        /// <summary>
        /// Door is None and Entrance is the generator position until FindDoors finds a door, which
        /// only the boss kind does.
        /// </summary>
        public ZDOID Generator, Door = ZDOID.None;
        public Vector3 Position, Entrance;
        /// <summary>
        /// Null until the site is first seen or visited. Sweep's FirstSight outcome sets it, which
        /// starts the regrow clock.
        /// </summary>
        public Stamp? LastVisit;
        /// <summary>
        /// Set whenever the memory differs from the ZDO. Flush clears each flag only after writing
        /// its part, so a skipped write is retried later.
        /// </summary>
        public bool SpotsDirty, VisitDirty;
    }

    /// <summary>
    /// Does all of the work for a single dungeon kind. It stays empty and inert until Start sets
    /// ready, and Clear drops everything learned from the world.
    /// </summary>
    private sealed class DungeonKind
    {
        private readonly DelveDungeons owner;
        private readonly KindInfo info;
        /// <summary>
        /// Stable hashes of the ZDO keys and of the generator prefab, computed once here. The two
        /// restock-regen hashes are read only when the matching key name in KindInfo is set.
        /// </summary>
        private readonly int generator, spotsKey, visitDay, visitUtc, rrSpotsKey, rrVisitKey;
        // Nonzero for the kind whose regeneration also puts its boss back.
        private readonly int boss, door;

        /// <summary>
        /// Maps the prefab hash of each whole piece, and of its _frac and _destruction variants, to
        /// the whole piece's hash. A fractured piece therefore stands for the piece that would be
        /// rebuilt in its place.
        /// </summary>
        private readonly Dictionary<int, int> intactOf = new Dictionary<int, int>();
        /// <summary>
        /// Holds only the whole prefabs. IsWhole and Sweep use it to tell a picked or intact piece
        /// apart from a broken variant.
        /// </summary>
        private readonly HashSet<int> intact = new HashSet<int>();
        private readonly Dictionary<ZDOID, Site> sitesById = new Dictionary<ZDOID, Site>();
        /// <summary>
        /// Positions of generators of other dungeon kinds. They are passed to DungeonSites.InsideOf
        /// alongside this kind's sites.
        /// </summary>
        private readonly List<Vector3> otherDungeons = new List<Vector3>();
        /// <summary>
        /// Pieces seen while no site contained them, keyed like Site.Spots. Sweep tries to place
        /// them again on every run.
        /// </summary>
        private readonly Dictionary<(int X, int Y, int Z), RecordSpot> unassigned = new Dictionary<(int, int, int), RecordSpot>();
        /// <summary>
        /// Remembers which site each player was last welcomed at, so a notice is sent on arrival
        /// and not again on every check.
        /// </summary>
        private readonly WelcomeMemory welcomed = new WelcomeMemory();
        /// <summary>
        /// Bumped whenever sites or other generators are added, or the kind is cleared. It is
        /// handed to SweepOccupancy.Contains together with the site geometry.
        /// </summary>
        private long geometryRevision;
        /// <summary>
        /// Set at the end of Start's scan. Tracks, ReadSites, Visit and Sweep do nothing until it
        /// is set.
        /// </summary>
        private bool ready;
        public DelveKind Kind => info.Kind;
        private DelveEngine E => owner.Engine;
        private bool BossKind => boss != 0;

        /// <summary>
        /// Only the Queen kind gets nonzero boss and door hashes. That is what turns on BossKind
        /// and all the door and boss handling.
        /// </summary>
        public DungeonKind(DelveDungeons owner, KindInfo info)
        {
            this.owner = owner;
            this.info = info;
            generator = StringExtensionMethods.GetStableHashCode(info.Generator);
            spotsKey = StringExtensionMethods.GetStableHashCode(DelveKeys.Spots(info.Kind));
            visitDay = StringExtensionMethods.GetStableHashCode(DelveKeys.VisitDay(info.Kind));
            visitUtc = StringExtensionMethods.GetStableHashCode(DelveKeys.VisitUtc(info.Kind));
            rrSpotsKey = StringExtensionMethods.GetStableHashCode(info.RestockRegenSpotsKey ?? "");
            rrVisitKey = StringExtensionMethods.GetStableHashCode(info.RestockRegenVisitKey ?? "");
            if (info.Kind == DelveKind.Queen)
            {
                boss = StringExtensionMethods.GetStableHashCode("SeekerQueen");
                door = StringExtensionMethods.GetStableHashCode("dungeon_queen_door");
            }
        }

        /// <summary>
        /// Used by the deserialize postfix, so pieces arriving before Start has finished are
        /// ignored, and so are prefabs this kind does not track.
        /// </summary>
        public bool Tracks(int prefab) => ready && intactOf.ContainsKey(prefab);

        /// <summary>
        /// Reports each site whose generator ZDO is still loaded and still has this kind's
        /// generator prefab. Sites whose ZDO has gone are skipped, not removed.
        /// </summary>
        public IEnumerable<DungeonSiteReport> ReadSites(Stamp now)
        {
            if (!ready) yield break;
            var (clock, delay) = E.ClockOf(Kind);
            foreach (var site in sitesById.Values)
            {
                var zdo = ZDOMan.instance.GetZDO(site.Generator);
                if (zdo == null || zdo.GetPrefab() != generator) continue;
                if (!ModeAllows(site)) continue;
                yield return new DungeonSiteReport(site.Id, Kind, info.Generator, V(site.Entrance),
                    clock, delay, site.LastVisit, now,
                    E.RegenerateNow(Kind), E.DryRun(Kind), false);
            }
        }

        /// <summary>
        /// Leaves intactOf and intact alone. Start rebuilds those itself before it rescans.
        /// </summary>
        public void Clear()
        {
            geometryRevision++;
            ready = false;
            sitesById.Clear();
            otherDungeons.Clear();
            unassigned.Clear();
        }

        private static Vec3 V(Vector3 v) => DelveWorld.ToVec(v);
        private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;
        /// <summary>
        /// True only for an unpicked piece of a whole prefab. A picked whole piece and any _frac or
        /// _destruction variant both count as missing.
        /// </summary>
        private bool IsWhole(ZDO zdo) => intact.Contains(zdo.GetPrefab()) && !zdo.GetBool(ZDOVars.s_picked, false);

        /// <summary>
        /// Rebuilds the prefab maps, then takes one pass over every ZDO to find this kind's
        /// generators, the Queen doors, other kinds' generators and standing pieces. Pieces are
        /// remembered only after all sites are known, so SiteAt can place them.
        /// </summary>
        public void Start()
        {
            Clear();
            intactOf.Clear();
            intact.Clear();
            // A listed prefab missing from the scene is skipped with a warning, and its variants
            // are then not tracked either.
            foreach (var whole in info.Whole)
            {
                if (ZNetScene.instance.GetPrefab(whole) == null)
                {
                    E.Log.Warning("Delve " + Kind + ": prefab " + whole + " not found, skipped.");
                    continue;
                }
                var intactHash = StringExtensionMethods.GetStableHashCode(whole);
                intact.Add(intactHash);
                intactOf[intactHash] = intactHash;
                // For example, a whole prefab W whose W_frac prefab exists gives
                // intactOf[hash(W_frac)] = hash(W). Suffixes with no prefab are left out.
                foreach (var suffix in new[] { "_frac", "_destruction" })
                    if (ZNetScene.instance.GetPrefab(whole + suffix) != null)
                        intactOf[StringExtensionMethods.GetStableHashCode(whole + suffix)] = intactHash;
            }
            var pieces = new List<ZDO>();
            var doors = new List<ZDO>();
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                int prefab = zdo.GetPrefab();
                // The generator test comes before DelveDungeonIndex.IsGenerator, so this kind's
                // own generators never end up in otherDungeons.
                if (prefab == generator) AddSite(zdo);
                else if (BossKind && prefab == door) doors.Add(zdo);
                else if (DelveDungeonIndex.IsGenerator(prefab)) { otherDungeons.Add(zdo.GetPosition()); geometryRevision++; }
                else if (intactOf.ContainsKey(prefab)) pieces.Add(zdo);
            }
            if (BossKind) FindDoors(doors);
            ready = true;
            // Count runs Remember on every piece and counts only those newly added to a site.
            // Pieces outside every site go into unassigned and are not counted.
            int loaded = pieces.Count(zdo => Remember(zdo));
            E.Log.Verbose("Delve " + Kind + ": " + sitesById.Count + " dungeons, " + sitesById.Values.Sum(s => s.Spots.Count) + " spots remembered (" + loaded + " new this start).");
        }

        /// <summary>
        /// Idempotent per generator ZDOID. A repeat call returns the existing site unchanged, which
        /// lets Sweep call it for every generator it scans.
        /// </summary>
        private Site AddSite(ZDO zdo)
        {
            if (sitesById.TryGetValue(zdo.m_uid, out var site)) return site;
            site = new Site { Generator = zdo.m_uid, Position = zdo.GetPosition(), Entrance = zdo.GetPosition() };
            site.LastVisit = DelveKeys.Decode(zdo.GetFloat(visitDay, 0), zdo.GetLong(visitUtc, 0));
            foreach (var spot in DungeonSpots.Decode(zdo.GetByteArray(spotsKey)))
                site.Spots[SpotIndex.Key(spot.Position)] = spot;
            // When the primary spots key is empty, spots stored under the restock-regen key are
            // loaded and marked dirty, so the next Flush writes them under the primary key.
            if (site.Spots.Count == 0 && info.RestockRegenSpotsKey != null)
            {
                foreach (var spot in DungeonSpots.Decode(zdo.GetByteArray(rrSpotsKey)))
                {
                    site.Spots[SpotIndex.Key(spot.Position)] = spot;
                    site.SpotsDirty = true;
                }
            }
            // The older visit value stores the day plus one, so 0 means no visit. A stored 5, for
            // example, becomes Stamp.DayOnly(4) and is marked for rewriting.
            if (!site.LastVisit.HasValue && info.RestockRegenVisitKey != null)
            {
                int legacy = zdo.GetInt(rrVisitKey, 0);
                if (legacy > 0) { site.LastVisit = Stamp.DayOnly(legacy - 1); site.VisitDirty = true; }
            }
            sitesById[zdo.m_uid] = site;
            geometryRevision++;
            return site;
        }

        private Site SiteAt(Vector3 p)
        {
            // Dungeon interiors lie at or above InteriorHeight, so any lower point is in no site.
            if (p.y < DungeonSites.InteriorHeight) return null;
            // InsideOf returns an index into the list it was given, so the values are turned into
            // a list once and the same list is indexed.
            var sites = sitesById.Values.ToList();
            var index = DungeonSites.InsideOf(V(p), sites.Select(s => V(s.Position)).ToList(), otherDungeons.Select(V).ToList(),
                owner.Radii(info).Item2);
            return index.HasValue ? sites[index.Value] : null;
        }

        // Above ground, within the known radius of a front door.
        private Site EntranceAt(Vector3 p)
        {
            // Entrances are checked only below InteriorHeight, using the entrance radius, which is
            // Item1.
            if (p.y >= DungeonSites.InteriorHeight) return null;
            var sites = sitesById.Values.ToList();
            int? found = DungeonSites.EntranceOf(V(p), sites.Select(s => V(s.Entrance)).ToList(), owner.Radii(info).Item1);
            return found.HasValue ? sites[found.Value] : null;
        }

        /// <summary>
        /// The prefab must be a key of intactOf, or the lookup throws. The spot stores the whole
        /// prefab, so a broken variant is rebuilt as the intact piece.
        /// </summary>
        public bool Remember(ZDO thing)
        {
            var spot = new RecordSpot(intactOf[thing.GetPrefab()], V(thing.GetPosition()), V(thing.GetRotation().eulerAngles));
            return Remember(spot);
        }

        private bool Remember(RecordSpot spot)
        {
            var site = SiteAt(DelveWorld.ToVector(spot.Position));
            var key = SpotIndex.Key(spot.Position);
            // A spot with no site replaces any earlier unassigned spot at the same key.
            if (site == null) { unassigned[key] = spot; return false; }
            // A spot already known at this key keeps its first prefab and rotation. Nothing is
            // marked dirty, and false is returned.
            if (site.Spots.ContainsKey(key)) return false;
            site.Spots[key] = spot;
            site.SpotsDirty = true;
            return true;
        }

        /// <summary>
        /// The answer depends only on this kind and its generator's mode, so it is the same for
        /// every site of the kind.
        /// </summary>
        private bool ModeAllows(Site site)
        {
            return DungeonModes.Allows(DelveDungeonIndex.ModeOf(info.Generator), Kind);
        }

        /// <summary>
        /// Records visits and sends welcome notices for each player the engine reports. Players no
        /// longer reported are forgotten at the end, so their next arrival welcomes them again.
        /// </summary>
        public void Visit()
        {
            if (!ready) return;
            var present = new HashSet<long>();
            float entranceRadius = owner.Radii(info).Item1;
            foreach (var player in E.Players)
            {
                present.Add(player.Uid);
                var inside = SiteAt(player.Position);
                // A visit is rewritten only when none is recorded yet, or at least 0.01 in-game
                // days or 0.1 real hours have passed. Standing inside a site therefore does not
                // dirty the ZDO on every check.
                if (inside != null && ModeAllows(inside)
                    && (!inside.LastVisit.HasValue
                        || ClockRules.Elapsed(ClockKind.InGameDays, inside.LastVisit.Value.CompletedWith(E.Now), E.Now) >= 0.01
                        || ClockRules.Elapsed(ClockKind.RealHours, inside.LastVisit.Value.CompletedWith(E.Now), E.Now) >= 0.1))
                {
                    inside.LastVisit = E.Now;
                    inside.VisitDirty = true;
                }
                // Inside a site takes precedence. Otherwise a player below InteriorHeight near an
                // entrance is reported at that entrance.
                var reportedAt = inside ?? EntranceAt(player.Position);
                if (reportedAt == null)
                {
                    // Standing outside a front door is not leaving the dungeon; only
                    // walking away from that door is.
                    var near = welcomed.SiteOf(player.Uid);
                    // A player is forgotten on going up to interior height outside this kind's
                    // sites, or on moving at least twice the entrance radius from the welcomed
                    // site's entrance.
                    if (near != null && (player.Position.y >= DungeonSites.InteriorHeight
                        || !sitesById.Values.Any(s => s.Id == near && Flat(player.Position, s.Entrance) < entranceRadius * 2f)))
                        welcomed.Leave(player.Uid);
                    continue;
                }
                // Enter gets level 2 inside and 1 at the entrance. A true result, such as walking
                // from an entrance into the interior, sends a new welcome.
                if (ModeAllows(reportedAt) && welcomed.Enter(player.Uid, reportedAt.Id, inside != null ? 2 : 1)) Welcome(player, reportedAt, inside != null);
            }
            // The list is copied first because Leave changes the collection being read.
            foreach (var uid in welcomed.Players.Where(uid => !present.Contains(uid)).ToList()) welcomed.Leave(uid);
        }

        /// <summary>
        /// Sends nothing while notices are off, or when a kind without a boss has no spots
        /// remembered here.
        /// </summary>
        private void Welcome(DelvePlayer player, Site site, bool inside)
        {
            if (!DelveNotices.On || (!BossKind && site.Spots.Count == 0)) return;
            var near = DelveWorld.ObjectsNear(site.Position, 256f);
            // Keys of the whole, unpicked pieces within 256 units of the generator. A remembered
            // spot whose key is not in this set counts as missing.
            var whole = new HashSet<(int X, int Y, int Z)>(near.Where(IsWhole).Select(z => SpotIndex.Key(V(z.GetPosition()))));
            int missing = site.Spots.Keys.Count(k => !whole.Contains(k));
            // A welcome says something: at least one thing here will be restocked.
            if (BossKind ? near.Any(z => z.GetPrefab() == boss && SiteAt(z.GetPosition()) == site) : missing == 0) return;
            var (clock, delay) = E.ClockOf(Kind);
            // UnitsLeft gives the whole clock units until the site restocks. It is both the shown
            // duration and the test for the Due notice.
            int left = DungeonRegrowRules.UnitsLeft(site.LastVisit, E.Now, clock, delay, inside);
            // Inside always gives the Inside notice. At an entrance, time left gives Entrance and
            // none gives Due, which is the only notice sent without a duration.
            var message = inside ? SiteNotice.Inside : left > 0 ? SiteNotice.Entrance : SiteNotice.Due;
            string text = NoticeText.Site(Kind, message);
            DelveNotices.Tell(player, message == SiteNotice.Due ? DelveText.ServerText(text) : DelveText.ServerFormat(text, DelveNotices.Duration(clock, left)), ServerNoticePlacement.Center);
        }

        /// <summary>
        /// The visit stamp is written before the spots. Each part is written only when its own flag
        /// is set.
        /// </summary>
        public void Flush(bool stopping = false)
        {
            foreach (var site in sitesById.Values)
            {
                if (!site.SpotsDirty && !site.VisitDirty) continue;
                var zdo = ZDOMan.instance?.GetZDO(site.Generator);
                // A generator held by a player is not written to; the dirty flags stay set and the
                // write is retried on a later Flush. At stop there is none, so it is written.
                if (zdo == null || !stopping && DelveWorld.HeldByPlayer(zdo)) continue;
                // The day and UTC parts are always written as a pair, so the two keys stay
                // consistent for DelveKeys.Decode in AddSite.
                if (site.VisitDirty)
                {
                    zdo.Set(visitDay, DelveKeys.EncodeDay(site.LastVisit));
                    zdo.Set(visitUtc, DelveKeys.EncodeUtc(site.LastVisit));
                    site.VisitDirty = false;
                }
                if (site.SpotsDirty)
                {
                    zdo.Set(spotsKey, DungeonSpots.Encode(site.Spots.Values.ToList()));
                    site.SpotsDirty = false;
                }
            }
        }

        // The boss the sweep puts back with a returning citadel, measured from its room.
        private bool BossSpot(Site site, out RecordSpot spot)
        {
            // Without a boss-room position the spot stays default and false is returned. Sweep
            // passes that on to DungeonRegrowRules.Decide as bossPlaceKnown.
            spot = default;
            if (!CitadelBossSpot(ZDOMan.instance.GetZDO(site.Generator), out var position, out var euler)) return false;
            spot = new RecordSpot(boss, V(position), V(euler));
            return true;
        }

        /// <summary>
        /// Learns new pieces and sites from one world scan, then lets DungeonRegrowRules.Decide
        /// choose an outcome for each site the mode allows. Sites chosen for regeneration are
        /// rebuilt while the engine's budget lasts, and counts go to E.Record, E.Swept and
        /// E.Report. A dry run changes no world object but still counts, records, and resets the
        /// visit clock.
        /// </summary>
        public void Sweep()
        {
            if (!ready) return;
            bool dry = E.DryRun(Kind);
            bool bypass = E.RegenerateNow(Kind);
            var (clock, delay) = E.ClockOf(Kind);
            // One pass over every object, bucketed, instead of a world search per spot.
            long scanStart = DelveCheckTiming.Start(E.CheckTiming);
            var standing = new Dictionary<(int, int, int), ZDO>();
            var doors = new List<ZDO>();
            var bosses = new List<ZDO>();
            foreach (var zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                int prefab = zdo.GetPrefab();
                if (prefab == generator) AddSite(zdo);
                else if (BossKind && prefab == door) doors.Add(zdo);
                else if (BossKind && prefab == boss) bosses.Add(zdo);
                else if (intactOf.ContainsKey(prefab))
                {
                    var key = SpotIndex.Key(V(zdo.GetPosition()));
                    // When several ZDOs share one key, a whole one is never replaced. A non-whole
                    // one is replaced by any later ZDO, so a picked piece and a fresh one at the
                    // same key resolve to the fresh one.
                    if (!standing.TryGetValue(key, out var already) || !IsWhole(already)) standing[key] = zdo;
                }
            }
            E.CheckTiming?.Stage("dungeon_scan", scanStart, Kind, ZDOMan.instance.m_objectsByID.Count, standing.Count);
            // Standing pieces are remembered before deciding. A piece seen for the first time
            // therefore counts as present, not missing.
            foreach (var zdo in standing.Values) Remember(zdo);
            // Each spot is taken out before Remember is called, and Remember puts it back only if
            // it still falls in no site.
            foreach (var spot in unassigned.Values.ToList()) { unassigned.Remove(SpotIndex.Key(spot.Position)); Remember(spot); }
            if (BossKind) FindDoors(doors);
            // A citadel counts as occupied when a living boss stands inside it. Regeneration then
            // returns the boss only after it is gone.
            var citadelOccupied = new HashSet<Site>(bosses.Select(b => SiteAt(b.GetPosition())).Where(s => s != null));

            int tracked = 0, bossAlive = 0, budgetStopped = 0, rebuilt = 0;
            var guards = new Dictionary<GuardResult, int>();
            SweepOccupancy<Site, DelvePlayer> occupancy = null;
            string problem = null;
            foreach (var site in sitesById.Values.ToList())
            {
                if (!ModeAllows(site)) continue;
                tracked++;
                var bossAt = default(RecordSpot);
                // Kinds without a boss count as having a known boss place, so only the Queen kind
                // can fail here.
                bool bossPlaceKnown = !BossKind || BossSpot(site, out bossAt);
                // A spot is missing when nothing stands at its key or what stands there is not
                // whole. Broken variants and picked pieces are both included.
                var missing = site.Spots.Where(kv => !standing.TryGetValue(kv.Key, out var z) || !IsWhole(z)).ToList();
                // Created lazily, once per sweep, and shared by all sites, so player positions are
                // projected only when some site is considered.
                occupancy ??= new SweepOccupancy<Site, DelvePlayer>(ProjectPlayers);
                bool occupied = Occupied(site, standing, occupancy.Contains(
                    site, E.Players, geometryRevision, owner.Radii(info).Item2));
                // The player-base guard below applies only to a Regenerate outcome. A site inside
                // a base keeps its old visit and is checked again on the next sweep.
                var outcome = DungeonRegrowRules.Decide(site.LastVisit, E.Now, clock, delay, bypass,
                    BossKind, citadelOccupied.Contains(site), bossPlaceKnown, missing.Count, occupied);
                if (outcome == DungeonOutcome.Regenerate
                    && E.Settings.Get(DelveSettings.General.PlayerBaseGuard)
                    && DelveBases.Near(site.Entrance).Any(b => b.Contains(V(site.Entrance))))
                {
                    guards[GuardResult.PlayerBase] = guards.TryGetValue(GuardResult.PlayerBase, out int current) ? current + 1 : 1;
                    continue;
                }
                switch (outcome)
                {
                    // The first sight starts the clock at now without rebuilding anything.
                    case DungeonOutcome.FirstSight:
                        site.LastVisit = E.Now;
                        site.VisitDirty = true;
                        continue;
                    case DungeonOutcome.BossAlive:
                        bossAlive++;
                        continue;
                    case DungeonOutcome.NoBossPlace:
                        problem = "a citadel's boss room was not found";
                        continue;
                    // When regeneration was forced, the visit is moved to exactly one delay before
                    // now. With a delay of 3 days on day 10, for example, it becomes day 7.
                    case DungeonOutcome.Occupied:
                        guards[GuardResult.PlayerNear] = guards.TryGetValue(GuardResult.PlayerNear, out int current) ? current + 1 : 1;
                        if (!bypass) continue;
                        site.LastVisit = clock == ClockKind.RealHours
                            ? Stamp.UtcOnly(E.Now.Utc.AddHours(-delay))
                            : Stamp.DayOnly(E.Now.Day - delay);
                        site.VisitDirty = true;
                        continue;
                    case DungeonOutcome.Regenerate:
                        break;
                    default:
                        continue;
                }
                // E.Budget counts rebuilt sites. Once it reaches 0, the remaining due sites are
                // only counted as budget-stopped and keep their old visit.
                if (E.Budget <= 0) { budgetStopped++; continue; }
                E.Budget--;
                rebuilt++;

                int replaced = 0, created = 0, blockedByBuild = 0;
                float clearance = E.Settings.Get(DelveSettings.DungeonResources.BuildClearance);
                // Each missing spot is blocked when player buildings lie within the clearance.
                // Otherwise a picked whole piece is reset in place, and a broken variant is
                // removed and created again as the whole prefab.
                foreach (var kv in missing)
                {
                    if (!DungeonRegrowRules.SpotClear(kv.Value.Position, clearance,
                        DelveWorld.PlayerBuiltNear(DelveWorld.ToVector(kv.Value.Position), clearance))) { blockedByBuild++; continue; }
                    if (standing.TryGetValue(kv.Key, out var z))
                    {
                        replaced++;
                        // A whole prefab here can only be a picked piece, so clearing the picked
                        // flags restores it without creating a new object.
                        if (intact.Contains(z.GetPrefab()))
                        {
                            if (!dry)
                            {
                                z.Set(ZDOVars.s_picked, false);
                                z.Set(ZDOVars.s_pickedTime, 0L);
                            }
                            continue;
                        }
                        if (!dry) DelveWorld.Remove(z);
                    }
                    else
                    {
                        created++;
                    }
                    if (!dry) DelveWorld.Create(kv.Value.Prefab, DelveWorld.ToVector(kv.Value.Position), DelveWorld.ToVector(kv.Value.Rotation));
                }
                // The boss kind always counts the boss as created. The boss is placed at the
                // position BossSpot measured, and the sealed door's state is set to 0 when
                // CloseSealedDoor is on.
                if (BossKind)
                {
                    created++;
                    if (!dry)
                    {
                        DelveWorld.Create(bossAt.Prefab, DelveWorld.ToVector(bossAt.Position), DelveWorld.ToVector(bossAt.Rotation));
                        var sealedDoor = ZDOMan.instance.GetZDO(site.Door);
                        if (sealedDoor != null && E.Settings.Get(DelveSettings.Bosses.CloseSealedDoor)) sealedDoor.Set(ZDOVars.s_state, 0, false);
                    }
                }
                // The visit is reset even when some spots were blocked by buildings, so those
                // spots wait for a full delay again.
                site.LastVisit = E.Now;
                site.VisitDirty = true;
                E.Record(Kind, "regenerated " + info.Generator + " at (" + site.Position.x.ToString("0") + ", " + site.Position.z.ToString("0") + ")"
                    + (bypass ? " (regenerate now)" : "") + ": " + replaced + " damaged replaced, " + created + " gone rebuilt"
                    + (blockedByBuild > 0 ? ", " + blockedByBuild + " held back by player buildings" : "") + (BossKind ? ", the Queen returned" : ""), dry);
                if (blockedByBuild > 0)
                    guards[GuardResult.Built] = guards.TryGetValue(GuardResult.Built, out int current) ? current + blockedByBuild : blockedByBuild;
            }
            // Runs after the loop over all sites, including sites that were skipped.
            E.Swept(Kind, budgetStopped);
            E.Report(Kind, new KindReport(tracked, bossAlive, budgetStopped, rebuilt, guards, true, dry, problem));
        }

        // A dungeon generator does not record its entrance; the nearest door is taken as it.
        private void FindDoors(List<ZDO> doors)
        {
            // A door is taken by index in both lists, so points must stay in the same order as
            // doors.
            var points = doors.Select(d => V(d.GetPosition())).ToList();
            foreach (var site in sitesById.Values)
            {
                int? index = DungeonSites.NearestDoor(V(site.Position), points);
                // A site with no door found keeps its earlier Door and Entrance, which start as
                // None and the generator position.
                if (index.HasValue) { site.Door = doors[index.Value].m_uid; site.Entrance = doors[index.Value].GetPosition(); }
            }
        }

        /// <summary>
        /// Handed to SweepOccupancy as the projection from players to the sites they are inside.
        /// </summary>
        private HashSet<Site> ProjectPlayers(IReadOnlyList<DelvePlayer> players)
        {
            var occupied = new HashSet<Site>();
            foreach (var player in players)
            {
                var site = SiteAt(player.Position);
                if (site != null) occupied.Add(site);
            }
            return occupied;
        }

        /// <summary>
        /// A site is occupied when a player is inside, or when DelveWorld.HeldByPlayer reports the
        /// generator, the door, or any standing remembered piece as held.
        /// </summary>
        private bool Occupied(Site site, Dictionary<(int, int, int), ZDO> standing, bool playerInside)
        {
            if (playerInside) return true;
            if (DelveWorld.HeldByPlayer(ZDOMan.instance.GetZDO(site.Generator))) return true;
            if (DelveWorld.HeldByPlayer(ZDOMan.instance.GetZDO(site.Door))) return true;
            foreach (var key in site.Spots.Keys)
                if (standing.TryGetValue(key, out var z) && DelveWorld.HeldByPlayer(z)) return true;
            return false;
        }
    }

    /// <summary>
    /// The running instance, for the static Harmony postfix. Start sets it, and Stop clears it only
    /// if it still points at this instance.
    /// </summary>
    private static DelveDungeons current;
    private readonly List<DungeonKind> kinds;
    private DelveEngine engine;
    private SitesFile sites = SitesFile.Empty;
    private DateTime sitesStamp;
    /// <summary>
    /// Throws while stopped, so any kind work that runs outside Start and Stop fails with a clear
    /// message.
    /// </summary>
    internal DelveEngine Engine => engine ?? throw new InvalidOperationException("Delve dungeons are not started.");

    internal IEnumerable<DungeonSiteReport> ReadSites(DelveEngine e, Stamp now)
    {
        // Yields nothing for an engine other than the one this service was started with.
        if (!ReferenceEquals(engine, e)) yield break;
        foreach (var kind in kinds)
            if (e.Active(kind.Kind))
                foreach (var site in kind.ReadSites(now))
                    yield return site;
    }

    /// <summary>
    /// Sites file radii are read before the kinds start, because Start places pieces with SiteAt,
    /// which uses those radii.
    /// </summary>
    public void Start(DelveEngine e)
    {
        engine = e;
        current = this;
        ReadSites();
        foreach (var kind in kinds) kind.Start();
    }

    /// <summary>
    /// Flush comes before Clear, so dirty visits and spots are written while the sites are still in
    /// memory, on held generators too, since no later flush comes.
    /// </summary>
    public void Stop(DelveEngine e)
    { foreach (var kind in kinds) kind.Flush(true); foreach (var kind in kinds) kind.Clear(); if (ReferenceEquals(current, this)) current = null; engine = null; }

    /// <summary>
    /// The kinds run one after another in constructor order. An inactive kind is only flushed, so
    /// pending writes are not lost while it is off.
    /// </summary>
    public void Check(DelveEngine e, ISet<DelveKind> sweeping)
    {
        ReadSites();
        foreach (var kind in kinds)
        {
            if (!e.Active(kind.Kind)) { kind.Flush(); continue; }
            kind.Visit();
            if (sweeping.Contains(kind.Kind))
            {
                long sweepStart = DelveCheckTiming.Start(e.CheckTiming);
                // The finally records the sweep's timing stage even when Sweep throws.
                try { kind.Sweep(); }
                finally { e.CheckTiming?.Stage("dungeon_sweep", sweepStart, kind.Kind); }
            }
            kind.Flush();
        }
    }

    /// <summary>
    /// Uses the file's radii for this generator, falling back to the kind's own EntranceRadius and
    /// InsideRadius.
    /// </summary>
    internal (float EntranceRadius, float InsideRadius) Radii(KindInfo info)
        => sites.RadiiOf(info.Generator, info.EntranceRadius, info.InsideRadius);

    // The file can become readable after the plugin starts; the write time keeps
    // this a stat rather than a read of the file.
    private void ReadSites()
    {
        try
        {
            var path = Path.Combine(DelveImport.DataDirectory, "Delve.Sites.yml");
            // A missing file gives DateTime.MinValue. That equals the default sitesStamp, so a
            // file still missing on the first read leaves sites at Empty.
            var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (stamp == sitesStamp) return;
            // The stamp is stored before parsing. A file that fails to parse is not read again
            // until its write time changes, and the earlier radii remain in use.
            sitesStamp = stamp;
            sites = stamp == DateTime.MinValue ? SitesFile.Empty : SitesFile.Parse(File.ReadAllText(path));
            foreach (var error in sites.Errors) engine?.Log.Warning("Delve Delve.Sites.yml: " + error);
        }
        catch (Exception ex) { engine?.Log.Warning("Delve Delve.Sites.yml unreadable: " + ex.GetType().Name + "; keeping the radii read before."); }
    }

    // Remembers the dungeon pieces in ZDOs arriving from disk or from the server.
    [HarmonyPatch(typeof(ZDO), "Deserialize")]
    private static class SeeThings
    {
        /// <summary>
        /// Harmony leaves this patch out entirely when Prepare returns false, which happens when
        /// the Resources module has stepped aside.
        /// </summary>
        private static bool Prepare() => !DelveModules.StepAside.SteppedAside(DelveModule.Resources);
        private static void Postfix(ZDO __instance)
        {
            var service = current;
            // Runs only on the server and only while a service is started. Clients never remember
            // pieces.
            if (service?.engine == null || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Exceptions are caught and logged, so a failure here does not break ZDO
            // deserialization.
            try
            {
                foreach (var kind in service.kinds)
                    if (kind.Tracks(__instance.GetPrefab()) && service.engine.Active(kind.Kind))
                        kind.Remember(__instance);
            }
            catch (Exception ex) { Plugin.Log?.Warning("Delve dungeon update: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }

    /// <summary>
    /// Finds the boss room in the generator's room data by its prefab hash. The boss position is
    /// the room position plus the citadel offset turned by the room's rotation, and its yaw is
    /// added to that rotation.
    /// </summary>
    internal static bool CitadelBossSpot(ZDO generator, out Vector3 position, out Vector3 euler)
    {
        position = default;
        euler = default;
        var room = RoomData.Find(RoomData.Parse(generator?.GetByteArray(ZDOVars.s_roomData)), StringExtensionMethods.GetStableHashCode("dvergr_new_bossroom_ENTRANCE02"));
        if (room == null) return false;
        var rotation = Quaternion.Euler(DelveWorld.ToVector(room.Value.Euler));
        position = DelveWorld.ToVector(room.Value.Position) + rotation * DelveWorld.ToVector(KindCatalog.Citadel.BossOffset);
        euler = (rotation * Quaternion.Euler(0f, KindCatalog.Citadel.BossYaw, 0f)).eulerAngles;
        return true;
    }

    private DungeonKind NewKind(DelveKind k) { return new DungeonKind(this, KindCatalog.Of(k)); }

    public DelveDungeons()
    {
        // The six kinds in a fixed order. Check and the postfix visit them in this order, and
        // Kinds lists them in the same order.
        kinds = new[] { DelveKind.MudPiles, DelveKind.FrostCaveCrystals, DelveKind.BlackCores, DelveKind.Morkhalla, DelveKind.Hole, DelveKind.Queen }.Select(NewKind).ToList();
        Kinds = kinds.Select(k => k.Kind).ToArray();
    }
}
