/*
 * Tracks player visits to full-mode dungeon generator sites and, when a sweep is scheduled, a site
 * is requested or a retry flag is set, wipes a site's interior and generates it again from the
 * same prefab at the same place and rotation. Each check runs Check, which takes the queued
 * requests, then Visit stamps sites players stand in and sends entrance notices. Sweep then
 * decides and acts per site, and Flush writes queued visit stamps onto the generator objects.
 * Visit stamps live in pendingVisits until flushed. Start must bind the engine before Request or
 * ReadSites accept that engine, and Stop flushes and unbinds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Localization;
using ZalraRia.Delve.Regrow;
using ZalraRia.Delve.Reset;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime;

public sealed class DelveFullReset : IDelveService
{
    /// <summary>
    /// Horizontal distance from a generator within which a player below DungeonSites.InteriorHeight
    /// counts as standing at that site's entrance in Visit.
    /// </summary>
    private const float DefaultEntrance = 30f;
    /// <summary>
    /// Set by Start and cleared by Stop; Request and ReadSites refuse any engine that is not this
    /// same reference.
    /// </summary>
    private DelveEngine engine;
    /// <summary>
    /// Visit stamps keyed by generator id, kept in memory until Flush writes them; LastVisit reads
    /// this first, so an unflushed stamp wins over the stored one.
    /// </summary>
    private readonly Dictionary<ZDOID, Stamp> pendingVisits = new();
    /// <summary>
    /// Per-player welcome state: Visit sends a notice only when Enter returns true, and calls Leave
    /// when a player is at no site or no longer present.
    /// </summary>
    private readonly WelcomeMemory welcomed = new();
    /// <summary>
    /// Explicit site requests waiting for the next Check; Request caps the queue at 16 and refuses
    /// a second request for the same generator.
    /// </summary>
    private readonly Dictionary<ZDOID, SiteRequest> requests = new();

    public IReadOnlyList<DelveKind> Kinds { get; } = new[] { DelveKind.FullReset };

    /// <summary>
    /// Matches id against the string form of each known generator's ZDOID. It refuses a foreign
    /// engine, a blank or over-128-character id, a full queue, or a stale index entry (ZDOMan holds
    /// another object). It also refuses a duplicate, a prefab whose name changed, or a non-Full
    /// mode. It stores prefab, position and rotation as a snapshot that RequestCurrent later
    /// compares against, and returns false when no generator matches.
    /// </summary>
    internal bool Request(DelveEngine e, string id, bool skipDelay, Func<bool> allowed)
    {
        if (!ReferenceEquals(engine, e) || string.IsNullOrWhiteSpace(id) || id.Length > 128 || requests.Count >= 16) return false;
        foreach (var known in DelveDungeonIndex.KnownGenerators)
        {
            ZDO generator = known.Zdo;
            if (generator.m_uid.ToString() != id) continue;
            if (!ReferenceEquals(ZDOMan.instance.GetZDO(generator.m_uid), generator)
                || requests.ContainsKey(generator.m_uid)
                || DelveDungeonIndex.NameOf(generator.GetPrefab()) != known.Name
                || DelveDungeonIndex.ModeOf(known.Name) != DungeonMode.Full) return false;
            requests.Add(generator.m_uid, new SiteRequest { Native = generator, Prefab = generator.GetPrefab(), Position = generator.GetPosition(), Rotation = generator.GetRotation(), SkipDelay = skipDelay, Allowed = allowed });
            return true;
        }
        return false;
    }
    /// <summary>
    /// Empties the queue before checking, so requests made during this check wait for the next one;
    /// a refused request is recorded and dropped, never requeued.
    /// </summary>
    private Dictionary<ZDOID, SiteRequest> TakeRequests(DelveEngine e)
    {
        var current = new Dictionary<ZDOID, SiteRequest>();
        var batch = requests.ToArray();
        requests.Clear();
        foreach (var pair in batch)
        {
            var request = pair.Value;
            if (!RequestCurrent(pair.Key, request))
            {
                e.Record(DelveKind.FullReset, "site request " + pair.Key + " refused: authority, permission or native generator changed", false);
                continue;
            }
            current.Add(pair.Key, request);
        }
        return current;
    }

    /// <summary>
    /// A request stays valid only while the same object is registered under its id, its prefab,
    /// position and rotation equal the snapshot, its mode is still Full and the Allowed callback
    /// returns true; a throwing callback counts as a refusal.
    /// </summary>
    private static bool RequestCurrent(ZDOID id, SiteRequest r)
    {
        var z = ZDOMan.instance.GetZDO(id);
        if (!ReferenceEquals(z, r.Native) || z.GetPrefab() != r.Prefab || z.GetPosition() != r.Position || z.GetRotation() != r.Rotation) return false;
        var name = DelveDungeonIndex.NameOf(r.Prefab);
        if (name == null || DelveDungeonIndex.ModeOf(name) != DungeonMode.Full) return false;
        try { return r.Allowed(); }
        catch { return false; }
    }

    /// <summary>
    /// Clears queued visits and requests without flushing them, so nothing from an earlier engine
    /// is carried over.
    /// </summary>
    public void Start(DelveEngine e) { engine = e; pendingVisits.Clear(); requests.Clear(); }
    /// <summary>
    /// Pending visits are written before the engine reference is dropped, held generators too,
    /// since no later flush comes.
    /// </summary>
    public void Stop(DelveEngine e) { Flush(true); pendingVisits.Clear(); requests.Clear(); engine = null; }

    static Vec3 V(Vector3 v) { return DelveWorld.ToVec(v); }
    static readonly int visitDay = (ZalraRia.Delve.Engine.DelveKeys.VisitDay(DelveKind.FullReset)).GetStableHashCode();
    static readonly int visitUtc = (ZalraRia.Delve.Engine.DelveKeys.VisitUtc(DelveKind.FullReset)).GetStableHashCode();
    /// <summary>
    /// A bool flag on a generator object that keeps its site in every check's sweep until a reset
    /// succeeds; it is set when a forced scheduled reset runs out of budget or generation fails.
    /// </summary>
    static readonly int forcedRetry = ("delve.fullreset.retry").GetStableHashCode();

    // The footprint the placed generator draws, read from its own components
    // (zone size, zone center).
    static Box InteriorOf(ZDO generator)
    {
        var prefab = ZNetScene.instance.GetPrefab(generator.GetPrefab());
        var dg = prefab != null ? prefab.GetComponent<DungeonGenerator>() : null;
        // Falls back to a 64-unit cube when the prefab or its DungeonGenerator cannot be found.
        var size = dg != null ? dg.m_zoneSize : new Vector3(64f, 64f, 64f);
        var zonePos = ZoneSystem.GetZonePos(ZoneSystem.GetZone(generator.GetPosition()));
        return FullResetRules.Interior(V(generator.GetPosition()), V(size), V(zonePos));
    }
    /// <summary>
    /// Unlike ReadSites and Request, this filter does not check that ZDOMan still holds the same
    /// object for each index entry.
    /// </summary>
    static IEnumerable<(ZDO zdo, string name)> FullSites()
    {
        return DelveDungeonIndex.Generators().Where(g => DelveDungeonIndex.ModeOf(g.Name) == DungeonMode.Full);
    }

    /// <summary>
    /// Prefab hashes compared against object prefab ids in Sweep and Citadel to spot tombstones,
    /// players, the Queen and her door.
    /// </summary>
    private static readonly int tombstone = "Player_tombstone".GetStableHashCode();
    private static readonly int player = "Player".GetStableHashCode();
    private static readonly int queen = "SeekerQueen".GetStableHashCode();
    private static readonly int queenDoor = "dungeon_queen_door".GetStableHashCode();

    /// <summary>
    /// A queued stamp takes priority; otherwise the two stored fields are decoded with zero
    /// defaults, and a null result reaches FullResetRules.Decide as a site with no visit yet.
    /// </summary>
    Stamp? LastVisit(ZDO generator)
    {
        if (pendingVisits.TryGetValue(generator.m_uid, out var pending)) return pending;
        return DelveKeys.Decode(generator.GetFloat(visitDay, 0f), generator.GetLong(visitUtc, 0L));
    }
    /// <summary>
    /// Only queues the stamp; the generator object is not written until Flush.
    /// </summary>
    void SetVisit(ZDO generator, Stamp stamp) { pendingVisits[generator.m_uid] = stamp; }

    /// <summary>
    /// Yields one report per live full-mode generator without changing any state. The
    /// regenerate-now flag is true when the engine forces it, the retry flag is set, or a queued
    /// request asks to skip the delay. Being an iterator, the engine and activity checks run on
    /// first enumeration.
    /// </summary>
    internal IEnumerable<DungeonSiteReport> ReadSites(DelveEngine e, Stamp now)
    {
        if (!ReferenceEquals(engine, e) || !e.Active(DelveKind.FullReset)) yield break;
        var clock = e.ClockOf(DelveKind.FullReset);
        double delay = clock.Delay;
        foreach (var candidate in DelveDungeonIndex.KnownGenerators)
        {
            var zdo = candidate.Zdo;
            var name = candidate.Name;
            if (!ReferenceEquals(ZDOMan.instance.GetZDO(zdo.m_uid), zdo)
                || DelveDungeonIndex.NameOf(zdo.GetPrefab()) != name
                || DelveDungeonIndex.ModeOf(name) != DungeonMode.Full) continue;
            bool exact = requests.TryGetValue(zdo.m_uid, out var request);
            yield return new DungeonSiteReport(zdo.m_uid.ToString(), DelveKind.FullReset, name, V(zdo.GetPosition()), clock.Clock, delay, LastVisit(zdo), now,
                e.RegenerateNow(DelveKind.FullReset) || zdo.GetBool(forcedRetry, false) || (exact && request.SkipDelay),
                FullResetRules.EffectiveDryRun(e.DryRun(DelveKind.FullReset)), exact);
        }
    }

    public void Check(DelveEngine e, ISet<DelveKind> sweeping)
    {
        // When the kind is inactive, queued requests are dropped but pending visits are still
        // written.
        if (!e.Active(DelveKind.FullReset)) { requests.Clear(); Flush(); return; }
        var exact = TakeRequests(e); var sites = FullSites().ToList();
        // Visits are recorded before Sweep so Decide sees the latest stamps in the same check.
        Visit(e, sites);
        bool scheduled = sweeping.Contains(DelveKind.FullReset);
        // Sweep runs when scheduled, when any request survived TakeRequests, or when any site
        // carries the retry flag.
        if (scheduled || exact.Count > 0 || sites.Any(site => site.zdo.GetBool(forcedRetry, false))) Sweep(e, sites, exact, scheduled);
        Flush();
    }

    private void Visit(DelveEngine e, List<(ZDO zdo, string name)> sites)
    {
        // Collects every player uid seen so welcome entries for players who left can be dropped at
        // the end.
        var present = new HashSet<long>(); bool warn = e.Settings.Get(DelveSettings.Dungeons.WarnAtEntrance);
        foreach (var player in e.Players)
        {
            present.Add(player.Uid); (ZDO zdo, string name)? site = null; bool inside = false;
            foreach (var candidate in sites)
            {
                // Being inside a site's box ends the scan for that player. The stamp is renewed
                // only once the previous visit is at least 0.01 in-game days or 0.1 real hours
                // old, so standing inside does not rewrite it every check. An entrance match below
                // does not end the scan, so a later site's interior still wins and a later
                // entrance match overwrites an earlier one.
                if (InteriorOf(candidate.zdo).Contains(V(player.Position))) { site = candidate; inside = true; var previous = LastVisit(candidate.zdo); if (previous != null && ClockRules.Elapsed(ClockKind.InGameDays, previous.Value.CompletedWith(e.Now), e.Now) < 0.01 && ClockRules.Elapsed(ClockKind.RealHours, previous.Value.CompletedWith(e.Now), e.Now) < 0.1) break; SetVisit(candidate.zdo, e.Now); break; }
                var position = candidate.zdo.GetPosition();
                if (player.Position.y < DungeonSites.InteriorHeight && new Vector2(player.Position.x - position.x, player.Position.z - position.z).magnitude < DefaultEntrance) site = candidate;
            }
            if (site == null) { welcomed.Leave(player.Uid); continue; }
            // Welcome level is 2 inside and 1 at an entrance. The notice is Inside when inside,
            // Entrance while units remain, and Due otherwise. A Due text carries no duration.
            if (warn && welcomed.Enter(player.Uid, site.Value.zdo.m_uid.ToString(), inside ? 2 : 1)) { var clock = e.ClockOf(DelveKind.FullReset); int left = DungeonRegrowRules.UnitsLeft(LastVisit(site.Value.zdo), e.Now, clock.Clock, clock.Delay, inside); var kind = inside ? SiteNotice.Inside : left > 0 ? SiteNotice.Entrance : SiteNotice.Due; string text = NoticeText.Site(DelveKind.FullReset, kind); DelveNotices.Tell(player, kind == SiteNotice.Due ? DelveText.ServerText(text) : DelveText.ServerFormat(text, DelveNotices.Duration(clock.Clock, left)), ServerNoticePlacement.Material); }
        }
        // Drops welcome state for players not in this check's player list.
        foreach (var gone in welcomed.Players.Where(uid => !present.Contains(uid)).ToList()) welcomed.Leave(gone);
    }

    private void Sweep(DelveEngine e, List<(ZDO zdo, string name)> sites, IReadOnlyDictionary<ZDOID, SiteRequest> exact, bool scheduled)
    {
        bool dry = FullResetRules.EffectiveDryRun(e.DryRun(DelveKind.FullReset));
        var clock = e.ClockOf(DelveKind.FullReset);
        bool force = e.RegenerateNow(DelveKind.FullReset);
        bool clearance = e.Settings.Get(DelveSettings.Dungeons.BuildClearance);
        bool guard = e.Settings.Get(DelveSettings.General.PlayerBaseGuard);
        int due = 0, waiting = 0, acted = 0, deferred = 0; var skipped = new Dictionary<GuardResult, int>(); int postponedByTombstone = 0;

        foreach (var site in sites)
        {
            // A site is handled only when the sweep is scheduled, it has a surviving request, or
            // it carries the retry flag.
            var z = site.zdo; bool retry = z.GetBool(forcedRetry, false); bool immediate = exact.TryGetValue(z.m_uid, out var request);
            if (!scheduled && !immediate && !retry) continue;
            // A request is checked again just before guards are evaluated; a refusal here is
            // recorded and not requeued.
            if (immediate && !RequestCurrent(z.m_uid, request)) { e.Record(DelveKind.FullReset, "site request " + z.m_uid + " refused before guard evaluation; no retry queued", false); continue; }
            // The delay is bypassed by engine force, the retry flag, or a request with SkipDelay.
            due++; bool skip = force || retry || (immediate && request.SkipDelay); var box = InteriorOf(z);
            // The search radius is half the larger horizontal side of the footprint; the search
            // takes whole square sectors around the generator's zone, so the box's corners are
            // covered, and the box test then keeps only objects inside it.
            var objects = DelveWorld.ObjectsNear(z.GetPosition(), Math.Max(box.Max.X - box.Min.X, box.Max.Z - box.Min.Z) / 2f).Where(o => box.Contains(V(o.GetPosition()))).ToList();
            // Counts as occupied if an online player stands in the box or any Player-prefab object
            // lies in it.
            bool players = e.Players.Any(p => box.Contains(V(p.Position))) || objects.Any(o => o.GetPrefab() == player);
            bool tombs = objects.Any(o => o.GetPrefab() == tombstone);
            // True when any object in the box other than a tombstone has a creator id set.
            bool unknown = objects.Any(o => o.GetPrefab() != tombstone && o.GetLong(ZDOVars.s_creator, 0L) != 0L);
            // The base guard applies only when its setting is on and a nearby base area contains
            // the generator's own position.
            bool baseGuard = guard && DelveBases.Near(z.GetPosition()).Any(a => a.Contains(V(z.GetPosition())));
            var result = FullResetRules.Decide(LastVisit(z), e.Now, clock.Clock, clock.Delay, skip, players, tombs, unknown, clearance, baseGuard);
            // The deferred counter counts sites that still needed a reset but did not get one,
            // such as retries that were blocked or out of budget; that number is what Swept
            // receives.
            if (retry && result != FullResetOutcome.Reset) deferred++;
            if (immediate && result != FullResetOutcome.Reset) e.Record(DelveKind.FullReset, "site request " + z.m_uid + " not reset: " + result + "; no retry queued", false);
            switch (result)
            {
                // FirstSight means the site had no stored visit yet, so the current time becomes its
                // first visit.
                case FullResetOutcome.FirstSight: SetVisit(z, e.Now); continue;
                case FullResetOutcome.Waiting: ++waiting; continue;
                case FullResetOutcome.PlayerInside: Count(skipped, GuardResult.PlayerNear); continue;
                case FullResetOutcome.PlayerBase: Count(skipped, GuardResult.PlayerBase); continue;
                case FullResetOutcome.Built: Count(skipped, GuardResult.Built); continue;
                case FullResetOutcome.Tombstone: ++postponedByTombstone; continue;
            }
            // Out of budget: the site is deferred, and the retry flag is set only for a scheduled,
            // forced, non-dry sweep; a request is recorded and not retried.
            if (e.Budget <= 0) { deferred++; if (scheduled && force && !dry) z.Set(forcedRetry, true); if (immediate) e.Record(DelveKind.FullReset, "site request " + z.m_uid + " not reset: action budget; no retry queued", false); continue; }
            --e.Budget; ++acted;
            // FullResetRules.Wipe decides per object from whether it is the generator itself, a
            // player or a tombstone.
            var removed = objects.Where(o => FullResetRules.Wipe(o.m_uid == z.m_uid, o.GetPrefab() == player, o.GetPrefab() == tombstone) == WipeAction.Remove).ToList();
            var center = z.GetPosition();
            if (dry)
            {
                // A dry run removes and generates nothing and leaves the retry flag unchanged; a
                // retried site counts as deferred, any other gets a fresh visit stamp.
                if (retry) deferred++; else SetVisit(z, e.Now);
                e.Record(DelveKind.FullReset, "wiped " + removed.Count + " objects in " + site.name + " at (" + center.x.ToString("0") + ", " + center.z.ToString("0") + ") and generated it again" + (skip ? " (regenerate now)" : ""), true);
            }
            else
            {
                var replacement = Regenerate(z, out var created);
                // The commit choice depends only on whether a replacement came back: failure
                // removes what the attempt created, success removes the old objects.
                var commit = FullResetRules.ResetCommit.For(replacement != null);
                if (commit.RemoveCreated)
                {
                    // Rollback keeps the old site untouched. A scheduled sweep counts it deferred
                    // and notes a claim failure, and a forced one also sets the retry flag.
                    RemoveIds(created);
                    e.Record(DelveKind.FullReset, "left " + site.name + " at (" + center.x.ToString("0") + ", " + center.z.ToString("0") + ") in place; generation failed (see the log)" + (skip ? " (regenerate now)" : ""), false);
                    if (scheduled) { deferred++; if (force) z.Set(forcedRetry, true); e.NoteClaimFailure(DelveKind.FullReset); }
                }
                else
                {
                    if (commit.RemoveOld)
                    {
                        // Old objects are removed except any created by the regeneration and the
                        // replacement itself, then the original generator if it is still
                        // registered under another id.
                        foreach (var old in removed.Where(old => old != null && !created.Contains(old.m_uid) && old.m_uid != replacement.m_uid)) RemoveOne(old);
                        var original = ZDOMan.instance.GetZDO(z.m_uid);
                        if (original != null && original.m_uid != replacement.m_uid) RemoveOne(original);
                    }
                    // The replacement starts with no retry flag and a fresh visit, so its delay
                    // counts from now; the old generator's queued stamp is dropped by Flush once
                    // its object is gone.
                    replacement.Set(forcedRetry, false); pendingVisits[replacement.m_uid] = e.Now;
                    string followUp = Citadel(e, site.name, replacement, box, new HashSet<ZDOID>(removed.Select(old => old.m_uid)));
                    e.Record(DelveKind.FullReset, "wiped " + removed.Count + " objects in " + site.name + " at (" + center.x.ToString("0") + ", " + center.z.ToString("0") + ") and generated it again" + followUp + (skip ? " (regenerate now)" : ""), false);
                }
            }
        }

        // Only scheduled sweeps report the deferred count to Swept; the kind report is sent for
        // every sweep.
        if (scheduled) e.Swept(DelveKind.FullReset, deferred);
        e.Report(DelveKind.FullReset, new KindReport(due, waiting, deferred, acted, skipped, true, dry, postponedByTombstone > 0 ? postponedByTombstone + " postponed by a tombstone" : null));
    }

    /// <summary>
    /// Applies only to "DG_DvergrBoss". It restores the Queen at the boss spot when FullResetRules
    /// allows, counting only a Queen inside the box that was not just wiped. It relocks the queen
    /// door nearest the generator within 108 units unless a player holds it. It returns the notes
    /// as a ", "-prefixed suffix, or an empty string.
    /// </summary>
    static string Citadel(DelveEngine e, string name, ZDO generator, Box box, HashSet<ZDOID> wiped)
    {
        if (name != "DG_DvergrBoss") return "";
        var notes = new List<string>();
        float radius = Math.Max(box.Max.X - box.Min.X, box.Max.Z - box.Min.Z) / 2f;
        var objects = DelveWorld.ObjectsNear(generator.GetPosition(), radius);
        bool queenPresent = objects.Any(z => z.GetPrefab() == queen && !wiped.Contains(z.m_uid) && box.Contains(V(z.GetPosition())));
        bool bossRoomFound = DelveDungeons.CitadelBossSpot(generator, out var position, out var facing);
        if (FullResetRules.RestoreQueen(name, queenPresent, bossRoomFound)) notes.Add(DelveWorld.Create(queen, position, facing) != null ? "the Queen returned" : "the Queen could not be placed");
        else if (!queenPresent) notes.Add("the Queen's room was not found");
        var doors = DelveWorld.ObjectsNear(generator.GetPosition(), 108f).Where(z => z.GetPrefab() == queenDoor).ToList();
        int? index = DungeonSites.NearestDoor(V(generator.GetPosition()), doors.Select(d => V(d.GetPosition())).ToList());
        if (FullResetRules.RelockDoor(name, e.Settings.Get(DelveSettings.Bosses.CloseSealedDoor), index != null))
        {
            var door = doors[index.Value];
            if (DelveWorld.HeldByPlayer(door)) notes.Add("its sealed door is held by a player and stays as it is");
            else { door.Set(ZDOVars.s_state, 0); notes.Add("its sealed door locked again"); }
        }
        return notes.Count > 0 ? ", " + string.Join(", ", notes) : "";
    }

    /// <summary>
    /// Increments the count for g, starting at 1 when absent.
    /// </summary>
    static void Count(Dictionary<GuardResult, int> map, GuardResult g) { map[g] = map.TryGetValue(g, out int n) ? n + 1 : 1; }

    /// <summary>
    /// Snapshots every registered id, instantiates the prefab, generates it in Ghost spawn mode and
    /// destroys the GameObject. Every id registered afterwards goes into created. The replacement
    /// is returned only if its id is among those new ids and still registered; otherwise null is
    /// returned while created still lists everything to roll back.
    /// </summary>
    private ZDO Regenerate(ZDO generator, out HashSet<ZDOID> created)
    {
        created = new HashSet<ZDOID>();
        var prefab = ZNetScene.instance.GetPrefab(generator.GetPrefab());
        if (prefab == null || prefab.GetComponent<DungeonGenerator>() == null || ZDOMan.instance == null) return null;
        var position = generator.GetPosition(); var rotation = generator.GetRotation();
        var before = new HashSet<ZDOID>(ZDOMan.instance.m_objectsByID.Keys); GameObject instance = null; ZDO replacement = null;
        // Paired with FinishGhostInit in finally, so ghost init always ends even when generation
        // throws.
        ZNetView.StartGhostInit();
        try { instance = UnityEngine.Object.Instantiate(prefab, position, rotation); instance.GetComponent<DungeonGenerator>().Generate(ZoneSystem.SpawnMode.Ghost); replacement = instance.GetComponent<ZNetView>()?.GetZDO(); }
        catch (Exception ex) { engine?.Log.Error("Delve full reset generation failed: " + ex.GetType().Name + ": " + ex.Message); replacement = null; }
        finally { ZNetView.FinishGhostInit(); if (instance != null) UnityEngine.Object.Destroy(instance); }
        if (ZDOMan.instance == null) return null;
        foreach (ZDOID id in ZDOMan.instance.m_objectsByID.Keys) if (!before.Contains(id)) created.Add(id);
        if (replacement == null || !created.Contains(replacement.m_uid) || ZDOMan.instance.GetZDO(replacement.m_uid) == null) return null;
        return replacement;
    }
    private void RemoveIds(IEnumerable<ZDOID> ids)
    {
        foreach (ZDOID id in ids) RemoveOne(ZDOMan.instance?.GetZDO(id));
    }
    /// <summary>
    /// Ignores null and logs instead of throwing, so one failed removal does not stop the rest of a
    /// rollback or wipe.
    /// </summary>
    private void RemoveOne(ZDO zdo)
    {
        if (zdo == null) return;
        try { DelveWorld.Remove(zdo); }
        catch (Exception ex) { engine?.Log.Error("Delve full reset remove failed: " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// <summary>
    /// Stamps for objects no longer registered are discarded. Each written stamp becomes a day
    /// field and a UTC field and leaves the queue.
    /// </summary>
    private void Flush(bool stopping = false)
    {
        foreach (var uid in pendingVisits.Keys.ToList())
        {
            var z = ZDOMan.instance?.GetZDO(uid); if (z == null) { pendingVisits.Remove(uid); continue; }
            // A generator currently owned by a player is left unwritten and its stamp stays queued
            // for a later flush, unless the service is stopping.
            if (!stopping && DelveWorld.HeldByPlayer(z)) continue;
            var stamp = pendingVisits[uid]; z.Set(visitDay, DelveKeys.EncodeDay(stamp)); z.Set(visitUtc, DelveKeys.EncodeUtc(stamp)); pendingVisits.Remove(uid);
        }
    }

    /// <summary>
    /// Snapshot of a generator at request time plus its permission callback; RequestCurrent
    /// compares the live object against it.
    /// </summary>
    private sealed class SiteRequest
    {
        internal ZDO Native;
        internal int Prefab;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal bool SkipDelay;
        internal Func<bool> Allowed;
    }
}
