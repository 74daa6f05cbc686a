using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Chests;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// The loot chests service. Chests are found only where placed loot actually is, and the engine is
/// handed nothing but what each one says about itself.
/// </summary>
public sealed class DelveChests : IDelveService
{
    public IReadOnlyList<DelveKind> Kinds { get; } = [DelveKind.Chests];

    // A ZDO float holds about six significant digits, so it cannot carry both a day and the minute
    // within it; the stamp is stored as a day and a UTC time apart.
    private static readonly int sinceDay = "delve.chest.since_day".GetStableHashCode();
    /// <summary>
    /// The UTC part is stored as a long, since the float alone could not also carry the minute.
    /// </summary>
    private static readonly int sinceUtc = "delve.chest.since_utc".GetStableHashCode();
    private static readonly int firstBy = "delve.chest.first_by".GetStableHashCode();
    private static readonly int firstDay = "delve.chest.first_day".GetStableHashCode();
    private static readonly int lastBy = "delve.chest.last_by".GetStableHashCode();
    private static readonly int lastDay = "delve.chest.last_day".GetStableHashCode();

    private readonly Dictionary<int, Container> prefabs = new();
    private readonly ChestExclusions exclusions = new();
    // The stamps a dry run would have written, kept here instead of on the chest.
    private readonly Dictionary<ZDOID, Stamp?> dryStamps = new();

    // When each chest was last seen opened since the last sweep.
    private readonly Dictionary<ZDOID, Stamp> seen = new();
    /// <summary>
    /// Chests currently held open; an opening counts as new only on the first add, until the chest
    /// is seen closed.
    /// </summary>
    private readonly HashSet<ZDOID> open = new();
    /// <summary>
    /// Chests already sent a refill notice during the current opening, so repeated updates do not
    /// repeat it.
    /// </summary>
    private readonly HashSet<ZDOID> announced = new();
    /// <summary>
    /// History records waiting to be written to their chest once no player holds it.
    /// </summary>
    private readonly Dictionary<ZDOID, ChestHistory.Record> pending = new();

    private DelveEngine? engine;
    private static DelveChests? current;

    /// <summary>
    /// Indexes the loot chest prefabs and reports those that destroy themselves when emptied.
    /// </summary>
    public void Start(DelveEngine e)
    {
        engine = e;
        // The static reference lets the Harmony patches reach the running service; Stop clears it
        // only if it still points here.
        current = this;
        prefabs.Clear();
        exclusions.Update(e.Settings.Get<string>(DelveSettings.Chests.Exclude));

        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            Container? c = prefab.GetComponent<Container>();
            if (c == null || c.m_defaultItems == null || c.m_defaultItems.m_drops.Count == 0)
            {
                continue;
            }

            // Only prefabs with default drops are indexed, keyed by the stable hash of the name,
            // which is the value the ZDO prefab hash is compared against.
            prefabs[prefab.name.GetStableHashCode()] = c;
            // Excluded prefabs are still indexed, so a later change to the exclusion list applies
            // without a restart.
            if (exclusions.Allows(prefab.name) && c.m_autoDestroyEmpty)
            {
                e.Log.Info(
                    $"Delve chests: {prefab.name} deletes itself when emptied and cannot be refilled.");
            }
        }

        e.Log.Verbose($"Delve chests: {prefabs.Count} indexed loot chest prefabs, {exclusions.Count} excluded names.");
    }

    public void Stop(DelveEngine e)
    {
        // Deferred history is flushed before the maps are cleared, so records for chests no longer
        // held are written rather than lost.
        FlushPendingHistory();
        if (ReferenceEquals(current, this))
        {
            current = null;
        }

        engine = null;
        prefabs.Clear();
        exclusions.Clear();
        dryStamps.Clear();
        seen.Clear();
        open.Clear();
        announced.Clear();
        pending.Clear();
    }

    private ChestOptions Options(DelveEngine e)
    {
        (ClockKind clock, double delay) = e.ClockOf(DelveKind.Chests);
        return new ChestOptions(
            clock,
            delay,
            e.Settings.Get<bool>(DelveSettings.Chests.ResetOpened),
            e.Settings.Get<bool>(DelveSettings.Chests.RestockLoaded));
    }

    private Stamp? GetStamp(ZDO zdo, bool dryRun)
    {
        // In a dry run a stamp written earlier in the run takes precedence, even a null one, which
        // stands for a cleared stamp.
        return dryRun && dryStamps.TryGetValue(zdo.m_uid, out Stamp? value)
            ? value
            : DelveKeys.Decode(zdo.GetFloat(sinceDay), zdo.GetLong(sinceUtc));
    }

    private void SetStamp(ZDO zdo, Stamp? stamp, bool dryRun)
    {
        if (dryRun)
        {
            dryStamps[zdo.m_uid] = stamp;
            return;
        }

        zdo.Set(sinceDay, DelveKeys.EncodeDay(stamp));
        zdo.Set(sinceUtc, DelveKeys.EncodeUtc(stamp));
    }

    public void Check(DelveEngine e, ISet<DelveKind> sweeping)
    {
        // Pending history is written before sweeping; a chest still held by a player is retried
        // later.
        FlushPendingHistory();
        // Exclusions are reread on every check, so a settings change applies without a restart.
        exclusions.Update(e.Settings.Get<string>(DelveSettings.Chests.Exclude));
        if (!sweeping.Contains(DelveKind.Chests))
        {
            return;
        }

        bool dry = e.DryRun(DelveKind.Chests);
        ChestOptions options = Options(e);
        int examined = 0, waiting = 0, deferred = 0, refilled = 0, guarded = 0, outOfFull = 0;

        long snapshotStart = DelveCheckTiming.Start(e.CheckTiming);
        // The ZDO values are copied first, because Restock writes to ZDOs while the loop runs.
        List<ZDO> snapshot = [.. ZDOMan.instance.m_objectsByID.Values];
        e.CheckTiming?.Stage(
            "chest_snapshot",
            snapshotStart,
            DelveKind.Chests,
            snapshot.Count);

        foreach (ZDO zdo in snapshot)
        {
            if (!prefabs.TryGetValue(zdo.GetPrefab(), out Container? prefab) ||
                !exclusions.Allows(prefab.name))
            {
                continue;
            }

            examined++;
            if (!DelveDungeonIndex.Allows(zdo.GetPosition(), DelveKind.Chests))
            {
                // Chests in dungeons the index does not allow are counted as examined but left
                // alone.
                outOfFull++;
                continue;
            }

            ChestFacts facts = Facts(zdo, dry);
            ChestDecision decision = ChestRefill.Decide(
                    facts, e.Now, options, e.RegenerateNow(DelveKind.Chests));

            switch (decision.Action)
            {
                case ChestAction.SkipLoaded:
                    guarded++;
                    break;

                case ChestAction.ClearStamp:
                    if (!decision.KeepOpening)
                    {
                        // KeepOpening retains the remembered opening so the next decision can
                        // still count it.
                        seen.Remove(zdo.m_uid);
                    }

                    SetStamp(zdo, null, dry);
                    break;

                case ChestAction.Stamp:
                    seen.Remove(zdo.m_uid);
                    SetStamp(zdo, decision.NewStamp, dry);
                    break;

                case ChestAction.Waiting:
                    waiting++;
                    break;

                case ChestAction.Restock:
                    seen.Remove(zdo.m_uid);
                    // With no budget left the chest waits for a later sweep, but any new stamp
                    // from the decision is still written so its countdown is kept.
                    if (e.Budget <= 0)
                    {
                        deferred++;
                        if (decision.NewStamp != null)
                        {
                            SetStamp(zdo, decision.NewStamp, dry);
                        }

                        break;
                    }

                    e.Budget--;
                    if (dry)
                    {
                        // A dry run clears only the in-memory stamp and records what would have
                        // happened; the chest's items are never touched.
                        SetStamp(zdo, null, true);
                        e.Record(DelveKind.Chests,
                            $"refilled {prefab.name} at {Where(zdo)}, replacing {facts.ItemCount} stacks",
                            true);
                        refilled++;
                    }
                    else if (Restock(zdo, prefab, out string rolled))
                    {
                        SetStamp(zdo, null, false);
                        e.Record(DelveKind.Chests, $"refilled {prefab.name} at {Where(zdo)}: {rolled}", false);
                        refilled++;
                    }
                    else if (decision.NewStamp != null)
                    {
                        // A refill that could not happen, because the chest became live or rolled
                        // nothing, keeps the decided stamp and is tried again later.
                        SetStamp(zdo, decision.NewStamp, false);
                    }

                    break;
            }
        }

        e.Swept(DelveKind.Chests, deferred);
        e.Report(DelveKind.Chests, new KindReport(examined, waiting, deferred, refilled,
            new Dictionary<GuardResult, int> { [GuardResult.Held] = guarded }, active: true, dryRun: dry,
            outOfFull > 0
                ? $"{outOfFull} in Full dungeons"
                : null));
    }

    private ChestFacts Facts(ZDO zdo, bool dryRun)
    {
        // The opening seen since the last sweep, not the pending history map.
        Stamp? opening = seen.TryGetValue(zdo.m_uid, out Stamp s) ? s : null;
        return new ChestFacts(
            ChestInventory.ItemCount(zdo.GetByteArray(ZDOVars.s_items)),
            GetStamp(zdo, dryRun),
            opening,
            zdo.GetLong(ZDOVars.s_creator) != 0,
            DelveWorld.HeldByPlayer(zdo),
            zdo.GetInt(ZDOVars.s_inUse) == 1,
            LiveInventory(zdo));
    }

    /// <summary>
    /// Whether the chest is live somewhere: held by a player, instanced here, or inside a player's
    /// active area.
    /// </summary>
    private bool LiveInventory(ZDO? zdo)
    {
        // Any of three conditions makes a chest live; a player's copy of the inventory could
        // overwrite a server write.
        if (zdo is null)
        {
            return false;
        }

        if (DelveWorld.HeldByPlayer(zdo))
        {
            return true;
        }

        ZNetScene? scene = ZNetScene.instance;
        if (scene == null)
        {
            return false;
        }

        ZNetView? view = scene.FindInstance(zdo);
        if (view != null && view.GetComponent<Container>() != null)
        {
            return true;
        }

        Vector3 position = zdo.GetPosition();
        // The engine's player list is used while running, and the world's own list otherwise.
        foreach (DelvePlayer p in engine?.Players ?? DelveWorld.Players())
        {
            if (ZNetScene.InActiveArea(position, p.Position))
            {
                return true;
            }
        }

        return false;
    }

    private bool Restock(ZDO zdo, Container prefab, out string rolled)
    {
        rolled = "";
        // Liveness is checked both before and after rolling, so a chest that became live in
        // between is not overwritten.
        if (!ChestRefill.MayReplaceItems(DelveWorld.HeldByPlayer(zdo), LiveInventory(zdo)))
        {
            return false;
        }

        // The chest's default loot is rolled into a scratch inventory of the chest's size.
        Inventory temp = new(prefab.m_name, null, prefab.m_width, prefab.m_height);
        List<string> rolledItems = [];
        foreach (ItemDrop.ItemData? item in prefab.m_defaultItems.GetDropListItems())
        {
            rolledItems.Add($"{(item.m_dropPrefab != null ? item.m_dropPrefab.name : "?")}x{item.m_stack}");
            temp.AddItem(item);
        }

        // An empty roll returns false, which keeps the chest's stamp rather than clearing it with
        // nothing added.
        if (temp.NrOfItems() == 0)
        {
            return false;
        }

        if (!ChestRefill.MayReplaceItems(DelveWorld.HeldByPlayer(zdo), LiveInventory(zdo)))
        {
            return false;
        }

        ZPackage pkg = new();
        temp.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        rolled = string.Join(" ", rolledItems);
        return true;
    }

    private static string Where(ZDO zdo)
    {
        Vector3 p = zdo.GetPosition();
        // Only x and z are shown, rounded to whole units; height is left out.
        return $"({p.x:0}, {p.z:0})";
    }

    /// <summary>
    /// Writes deferred chest history to each chest's ZDO once no player holds it, and forgets
    /// chests that no longer exist.
    /// </summary>
    private void FlushPendingHistory()
    {
        // The keys are copied because entries are removed during the loop.
        foreach (ZDOID id in pending.Keys.ToList())
        {
            ZDO? zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null)
            {
                pending.Remove(id);
                continue;
            }

            // A held chest keeps its pending record for a later flush, so the history is not
            // written under a player's copy.
            if (DelveWorld.HeldByPlayer(zdo))
            {
                continue;
            }

            ChestHistory.Record r = pending[id];
            zdo.Set(firstBy, r.FirstBy);
            zdo.Set(firstDay, ChestHistory.Encode(r.FirstDay));
            zdo.Set(lastBy, r.LastBy);
            zdo.Set(lastDay, ChestHistory.Encode(r.LastDay));
            pending.Remove(id);
        }
    }

    /// <summary>
    /// The chest's history: a pending record if there is one, otherwise what its ZDO holds.
    /// </summary>
    private ChestHistory.Record Read(ZDO zdo)
    {
        // A pending record takes precedence over the stored values, which are older until it is
        // flushed.
        return !pending.TryGetValue(zdo.m_uid, out ChestHistory.Record r)
            ? new ChestHistory.Record(zdo.GetString(firstBy),
                ChestHistory.Decode(zdo.GetInt(firstDay)), zdo.GetString(lastBy),
                ChestHistory.Decode(zdo.GetInt(lastDay)))
            : r;
    }

    private static HistoryWords Words()
    {
        return new HistoryWords(DelveText.ServerText("history_many"), DelveText.ServerText("history_once"),
            DelveText.ServerText("history_you"), DelveText.ServerText("history_today"),
            DelveText.ServerText("history_yesterday"), DelveText.ServerText("history_days_ago"));
    }

    /// <summary>
    /// Everything the engine needs to know about an interaction, taken from whoever actually did it,
    /// and notices and history for that interaction.
    /// </summary>
    private void Observe(ZDO zdo, bool localHook = false)
    {
        DelveEngine? e = engine;
        if (e == null || !e.Running || !e.Active(DelveKind.Chests))
        {
            return;
        }

        // Exclusions are reread here too, since observations arrive between sweeps.
        exclusions.Update(e.Settings.Get<string>(DelveSettings.Chests.Exclude));
        if (!prefabs.TryGetValue(zdo.GetPrefab(), out Container? prefab) ||
            !exclusions.Allows(prefab.name))
        {
            return;
        }
        // A chest somebody built is labour, not a find waiting on a shelf, and is never tracked.
        if (zdo.GetLong(ZDOVars.s_creator) != 0)
        {
            return;
        }

        ZDOID id = zdo.m_uid;
        bool dryRun = e.DryRun(DelveKind.Chests);

        int? items = ChestInventory.ItemCount(zdo.GetByteArray(ZDOVars.s_items));
        bool inUse = zdo.GetInt(ZDOVars.s_inUse) == 1;
        if (!inUse)
        {
            // Closed, so the next opening is a fresh visit again.
            open.Remove(id);
            announced.Remove(id);
        }

        // An owner equal to this session is the host itself, so no peer is looked up.
        long owner = zdo.GetOwner();
        // The owning peer, when a remote client owns the chest.
        ZNetPeer? peer = owner != 0 && owner != ZDOMan.GetSessionID()
            ? ZNet.instance.GetPeer(owner)
            : null;

        // Who opened the chest: a remote peer, the local player of a listen host, or nobody.
        ChestOpener opener = ChestObservation.OpenerOf(inUse, owner, ZDOMan.GetSessionID(),
            peer != null, localHook,
            !ZNet.instance.IsDedicated() && Player.m_localPlayer != null);
        long? openedBy = opener switch
        {
            ChestOpener.Remote => peer!.m_uid,
            ChestOpener.Local => ZNet.GetUID(),
            _ => null,
        };
        string who = opener switch
        {
            ChestOpener.Local => Player.m_localPlayer.GetPlayerName(),
            ChestOpener.Remote => peer!.m_playerName,
            _ => "",
        };
        // newOpening is true only on the first observation of the current opening, since open.Add
        // fails while the chest stays open.
        bool newOpening = openedBy.HasValue && open.Add(id);
        Stamp now = WorldClock.Now(
            ZNet.instance.GetTimeSeconds(),
            Math.Max(1L, EnvMan.instance.m_dayLengthSec),
            DateTime.UtcNow);

        ChestObservationResult observed = ChestObservation.Observe(
            items,
            GetStamp(zdo, dryRun).HasValue,
            seen.ContainsKey(id),
            openedBy.HasValue,
            newOpening,
            e.Settings.Get<bool>(DelveSettings.Chests.ResetOpened));

        if (observed.Seen == SeenChange.Start)
        {
            seen[id] = now;
        }
        else if (observed.Seen == SeenChange.Clear)
        {
            seen.Remove(id);
            announced.Remove(id);
        }

        // Without an opener nothing is told and no history is recorded; only the seen state may
        // change.
        if (!openedBy.HasValue)
        {
            return;
        }

        int day = WorldClock.DayIndex(
            ZNet.instance.GetTimeSeconds(),
            Math.Max(1L, EnvMan.instance.m_dayLengthSec));

        // The history is told to the opener, and the updated record waits in pending until the
        // chest is released.
        if (observed.TellHistory && e.Settings.Get<bool>(DelveSettings.Chests.History))
        {
            ChestHistory.Record r = Read(zdo);
            string? line = ChestHistory.Notice(r, who, day, Words(), DelveNotices.On);
            if (line != null)
            {
                DelveNotices.Tell(openedBy.Value, line);
            }

            // The record is replaced on each told opening and is written to the chest only once it
            // is released.
            pending[id] = ChestHistory.Opened(r, who, day);
        }

        // announced.Add limits the refill notice to one per opening.
        if (observed.NoticeKey != null && DelveNotices.On && announced.Add(id))
        {
            ChestOptions options = Options(e);
            int left = ChestRefill.UnitsLeft(Facts(zdo, dryRun), now, options);
            // With time left the notice is formatted with the duration; at zero or less the plain
            // text for the key is used.
            string text = left > 0
                ? DelveText.ServerFormat(
                    ChestObservation.Key(items == 0, left),
                    DelveNotices.Duration(options.Clock, left))
                : DelveText.ServerText(ChestObservation.Key(items == 0, left));
            DelveNotices.Tell(openedBy.Value, text, ServerNoticePlacement.Console);
        }
    }

    private static void ObserveLocal(Container? container)
    {
        DelveChests? service = current;
        // Only a listen host runs the local hooks; a dedicated server observes chests through
        // deserialized ZDOs instead.
        if (service == null || container == null || ZNet.instance == null ||
            !ZNet.instance.IsServer() || ZNet.instance.IsDedicated())
        {
            return;
        }

        ZNetView? view = container.m_nview;
        // Only the owning instance's state is the authoritative one, so other views are ignored.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        // Exceptions are logged rather than thrown, so the game's own SetInUse or Save is not
        // disrupted.
        try
        {
            service.Observe(view.GetZDO(), localHook: true);
        }
        catch (Exception ex)
        {
            Plugin.Log?.Warning($"Delve local chest update: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// A listen host's own use of a chest it owns, seen when the in-use flag changes.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    private static class SeeLocalUse
    {
        /// <summary>
        /// While the chest module has stepped aside, the patch is not applied at all.
        /// </summary>
        private static bool Prepare() =>
            !DelveModules.StepAside.SteppedAside(DelveModule.Chests);

        private static void Postfix(Container __instance) => ObserveLocal(__instance);
    }

    /// <summary>
    /// The same, seen when the chest saves its inventory.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Save))]
    private static class SeeLocalSave
    {
        private static bool Prepare() =>
            !DelveModules.StepAside.SteppedAside(DelveModule.Chests);

        private static void Postfix(Container __instance) => ObserveLocal(__instance);
    }

    /// <summary>
    /// A chest's changes to its inventory or its in-use flag reach the server as a deserialized ZDO,
    /// so every such update is observed here on the server.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
    private static class SeeOpenings
    {
        private static bool Prepare() =>
            !DelveModules.StepAside.SteppedAside(DelveModule.Chests);

        private static void Postfix(ZDO __instance)
        {
            DelveChests? service = current;
            // Clients also deserialize ZDOs; only the server observes.
            if (service == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            try
            {
                service.Observe(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log?.Warning($"Delve chest update: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }
}
