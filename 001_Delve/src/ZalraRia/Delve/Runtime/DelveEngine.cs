/*
 * Runs timed regeneration checks over a fixed list of services while a server world is up. Update
 * is called repeatedly: it starts the engine when a world appears, restarts it when the world
 * object changes, stops it when the world goes away, and limits Check to the configured interval.
 * Each Check refreshes the clock, the players and the action budget, then builds the set of active
 * kinds to sweep: kinds carried over from deferrals, kinds a caller asked for, and kinds whose
 * clock says so. It hands that set to every service in registration order, then finishes any
 * pending claim clear and saves the per-world sidecar if it changed. Services report back through
 * Swept, Report and Record during the check, and the site queries only answer on the owning thread
 * for the current world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using ZalraRia.Delve.Commands;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Localization;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Delve.Runtime
{
    // Ticks while a world is up on this authority (a hosted or a dedicated server) and stops otherwise.
    public sealed class DelveEngine
    {
        /// <summary>
        /// Captured at construction; CanReadSites compares the calling thread against it, so the
        /// site queries refuse to run on any other thread.
        /// </summary>
        private readonly int ownerThread = Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Registration order is the order of Start, Check and Stop calls; Service&lt;T&gt; returns
        /// the first match.
        /// </summary>
        private readonly List<IDelveService> services = new List<IDelveService>();
        // Kinds whose last sweep deferred work; they are swept again on the next check.
        private readonly HashSet<DelveKind> carrying = new HashSet<DelveKind>();
        /// <summary>
        /// Kinds a caller asked to evaluate without skipping the delay. Unlike carrying, they are
        /// held in memory only and join just the next check's asked set, because Check clears them.
        /// </summary>
        private readonly HashSet<DelveKind> evaluateNow = new HashSet<DelveKind>();
        /// <summary>
        /// Tracks a requested claim clear across sweeps. Swept sets claimClearReady when the watch
        /// reports the clear may finish. Each check and Stop reset the flag, and FinishClaimClear
        /// consumes it after all services ran.
        /// </summary>
        private readonly ClaimClearWatch claimClear = new ClaimClearWatch();
        private bool claimClearReady;
        private object world;
        /// <summary>
        /// Unscaled time of the next check; 0 makes the next Update check at once.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// NaN means no check has run yet in this world, so the first check reports no dawn.
        /// </summary>
        private double lastSeconds = double.NaN;
        private string sidecarPath;
        /// <summary>
        /// True when the in-memory Sidecar differs from the file; cleared on load and on a
        /// successful save.
        /// </summary>
        private bool sidecarDirty;
        /// <summary>
        /// Set for the duration of Check and nulled in its finally block, so timing calls made
        /// outside a check, such as SaveSidecar from Stop, go nowhere.
        /// </summary>
        internal DelveCheckTiming CheckTiming { get; private set; }

        public DelveEngine(CyribexLog log)
        {
            Log = log ?? throw new ArgumentNullException("log");
            // Initial capacity only; Start and every check resize it from the StatusReportLines
            // setting.
            Status = new EngineStatus(20);
        }

        public CyribexLog Log { get; }
        public EngineStatus Status { get; }
        public Sidecar Sidecar { get; private set; } = new Sidecar();
        public bool Running { get; private set; }
        public IReadOnlyList<DelvePlayer> Players { get; private set; } = Array.Empty<DelvePlayer>();
        public Stamp Now { get; private set; }
        /// <summary>
        /// Placeholder until Start reads the world's day length.
        /// </summary>
        public double DayLengthSeconds { get; private set; } = 1800d;
        /// <summary>
        /// Refilled from MaxActionsPerTick at the start of every check; SchedulerOptions clamps it
        /// to at least 1.
        /// </summary>
        public int Budget { get; set; }

        /// <summary>
        /// Throws when settings are unbound, which is why ConsiderClaimClear and StatusLines test
        /// Plugin.Settings for null before reading.
        /// </summary>
        public DelveConfig Settings => Plugin.Settings ?? throw new InvalidOperationException("Delve settings are not bound.");

        public void Add(IDelveService service)
        {
            services.Add(service ?? throw new ArgumentNullException("service"));
        }

        public T Service<T>() where T : class, IDelveService =>
            services.OfType<T>().FirstOrDefault();

        public bool Active(DelveKind kind) => DelveModules.Active(kind);

        /// <summary>
        /// True if either the global dry-run switch or the kind's own switch is on.
        /// </summary>
        public bool DryRun(DelveKind kind) =>
            Settings.Get(DelveSettings.General.DryRunAll)
                || Settings.Get(DelveSettings.Kind(kind).DryRun);

        public (ClockKind Clock, double Delay) ClockOf(DelveKind kind) =>
            (Settings.Get(DelveSettings.Kind(kind).Clock), Settings.Delay(kind));

        public bool RegenerateNow(DelveKind kind) => Sidecar.RegenerateNow.Contains(kind);

        /// <summary>
        /// Called by a service once it has swept a kind. The regenerate-now mark is one-shot and
        /// removed here. With deferred 3 the kind stays asked on later checks whatever its clock
        /// says; with 0 it drops back to its clock.
        /// </summary>
        public void Swept(DelveKind kind, int deferred)
        {
            if (Sidecar.RegenerateNow.Remove(kind)) sidecarDirty = true;
            // Kept across checks until a sweep with no deferrals comes back.
            if (deferred > 0) carrying.Add(kind);
            else carrying.Remove(kind);
            if (claimClear.NoteSwept(kind, deferred))
                claimClearReady = true;
        }

        public void ConsiderClaimClear(
            IEnumerable<DelveKind> asked,
            IReadOnlyCollection<DelveKind> accepted,
            bool skipDelay)
        {
            // Read without the Settings property so an unbound config counts as no dry run instead
            // of throwing.
            bool dryRun = Plugin.Settings != null && Plugin.Settings.Get(DelveSettings.General.DryRunAll);
            claimClear.Request(BestiaryClaimReset.CoversEveryKind(asked), dryRun, skipDelay, accepted);
        }

        public void NoteClaimFailure(DelveKind kind) => claimClear.NoteFailure(kind);

        public void Report(DelveKind kind, KindReport report)
        {
            Status.Set(kind, report);
            CheckTiming?.Report(kind, report);
        }

        public void Record(DelveKind kind, string what, bool dryRun)
        {
            Status.Record(kind, what, dryRun, Now);
            // Dry runs log at Info so the would-be action is visible; real actions only at
            // Verbose.
            if (dryRun) Log.Info("Delve dry run: would have " + what);
            else Log.Verbose("Delve " + kind + ": " + what);
        }

        public void MarkSidecarDirty() => sidecarDirty = true;

        // A caller's request to refresh now. The request is bounded to kinds a service handles;
        // ordinary time-off clocks still apply unless the caller skipped the delay. The next Check
        // performs the work.
        public IReadOnlyList<DelveKind> Request(IEnumerable<DelveKind> kinds, bool skipDelay)
        {
            var accepted = new List<DelveKind>();
            foreach (DelveKind kind in kinds)
            {
                // Kinds that no registered service lists are neither queued nor returned as
                // accepted.
                if (!services.Any(s => s.Kinds.Contains(kind))) continue;
                // skipDelay goes into the sidecar's RegenerateNow set, which is saved and survives
                // until Swept clears it. Otherwise the kind goes into evaluateNow, which lasts one
                // check in memory.
                if (skipDelay)
                {
                    if (Sidecar.RegenerateNow.Add(kind))
                        sidecarDirty = true;
                }
                else
                {
                    evaluateNow.Add(kind);
                }
                accepted.Add(kind);
            }
            // Forces the next Update to check immediately, even when nothing was accepted.
            nextCheck = 0f;
            return accepted;
        }

        private void FinishClaimClear()
        {
            // Only runs after Swept saw the watch report ready during this check.
            if (!claimClearReady)
                return;
            claimClearReady = false;
            BestiaryClaims.ClearFinished();
        }

        public void Update()
        {
            object current = CurrentWorld();
            // No world or an inactive product both stop a running engine; nothing else runs.
            if (current == null || !DelveModules.ProductActive(out _))
            {
                if (Running)
                    Stop();
                return;
            }
            // A different world object means a new world, so the old one's state is torn down
            // before Start.
            if (!Running || current != world)
            {
                if (Running)
                    Stop();
                Start(current);
            }
            // Polled rather than bound: a setting changed mid-world takes effect on the next pass.
            nextCheck = Mathf.Min(nextCheck, Time.unscaledTime + Settings.Get(DelveSettings.General.CheckIntervalSeconds));
            // The Min also keeps a nextCheck of 0 set by Request, so the check runs on this frame.
            // With 300 s pending and the interval set to 10, it drops to now plus 10.
            if (Time.unscaledTime < nextCheck)
                return;
            // Rescheduled before Check runs, so an exception escaping Check does not retry it on
            // every frame.
            nextCheck = Time.unscaledTime + Settings.Get(DelveSettings.General.CheckIntervalSeconds);
            Check();
        }

        // The world ended without losing this process. Everything kept for that world has to go
        // before the next one starts.
        public void Stop()
        {
            // The pending claim clear belongs to the old world and must not finish in the next
            // one.
            claimClear.Cancel();
            claimClearReady = false;
            // Each service is stopped in its own try, so one failure neither skips the rest nor
            // blocks the sidecar save.
            foreach (IDelveService service in services)
            {
                try
                {
                    service.Stop(this);
                }
                catch (Exception exception)
                {
                    Log.Warning("Delve stop " + service.GetType().Name + ": " + exception.GetType().Name + ": " + exception.Message);
                }
            }
            // Saved before the state is cleared; it writes nothing when nothing is dirty or no
            // path was resolved.
            SaveSidecar();
            DelveBases.Clear();
            DelveDungeonIndex.Clear();
            Running = false;
            world = null;
            // Resets dawn detection so the next world's first check is a fresh session.
            lastSeconds = double.NaN;
            carrying.Clear();
            evaluateNow.Clear();
        }

        // The authority's current world, when a server (hosted or dedicated) has one up. ZNetScene
        // and EnvMan come up after ZDOMan; ticking before they exist throws.
        private static object CurrentWorld()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                || ZDOMan.instance == null || ZNetScene.instance == null || EnvMan.instance == null
                || ZNet.World == null)
                return null;
            return ZNet.World;
        }

        private void Start(object current)
        {
            world = current;
            Running = true;
            // Clamped to at least one second.
            DayLengthSeconds = Math.Max(1L, EnvMan.instance.m_dayLengthSec);
            Now = WorldClock.Now(ZNet.instance.GetTimeSeconds(), DayLengthSeconds, DateTime.UtcNow);
            // Resized before services start so their first reports fit the configured line count.
            Status.Resize(Settings.Get(DelveSettings.General.StatusReportLines));
            // Loaded before the services start so they see this world's Sidecar and not the empty
            // default.
            LoadSidecar();
            DelveBases.Index();
            DelveDungeonIndex.Index();
            DelveDungeonIndex.ListAll();
            // A service that fails to start is logged as an error, but the engine stays Running
            // and keeps checking it.
            foreach (IDelveService service in services)
            {
                try
                {
                    service.Start(this);
                }
                catch (Exception exception)
                {
                    Log.Error("Delve start " + service.GetType().Name + ": " + exception.GetType().Name + ": " + exception.Message);
                }
            }
            Log.Info("Delve regeneration engine started on the authority"
                + (ZNet.instance.IsDedicated() ? " (dedicated server)." : "."));
        }

        private void Check()
        {
            // Timing is diagnostic; the flag passes whether Debug logging is enabled.
            CheckTiming = DelveCheckTiming.Begin(Log.IsEnabled(LogSeverity.Debug));
            bool dawn = false;
            bool completed = false;
            int exceptions = 0;
            // Stays null if the check throws before the set is built; the finally block then logs
            // an empty list.
            HashSet<DelveKind> asked = null;
            try
            {
                double seconds = ZNet.instance.GetTimeSeconds();
                DayLengthSeconds = Math.Max(1L, EnvMan.instance.m_dayLengthSec);
                Now = WorldClock.Now(seconds, DayLengthSeconds, DateTime.UtcNow);
                // The first check back is a new session, not a backlog of the nights between.
                dawn = !double.IsNaN(lastSeconds) && WorldClock.DawnBetween(lastSeconds, seconds, DayLengthSeconds);
                lastSeconds = seconds;
                Players = DelveWorld.Players();
                Budget = Settings.Get(DelveSettings.General.MaxActionsPerTick);
                Status.Resize(Settings.Get(DelveSettings.General.StatusReportLines));
                claimClear.BeginCheck();
                // Cleared before the services run so only Swept calls from this check can make the
                // clear ready.
                claimClearReady = false;

                asked = new HashSet<DelveKind>();
                // A kind is asked only when active and carried over from a deferring sweep,
                // explicitly requested, or due by its clock. For example, a kind on a dawn clock
                // is due only on the check that crossed dawn, unless it is marked to regenerate
                // now.
                foreach (DelveKind kind in Enum.GetValues(typeof(DelveKind)))
                {
                    if (!Active(kind)) continue;
                    if (carrying.Contains(kind) || evaluateNow.Contains(kind)
                        || WorldClock.ShouldSweep(ClockOf(kind).Clock, dawn, RegenerateNow(kind)))
                        asked.Add(kind);
                }
                // Cleared once the set is built, so an explicit evaluation is one-shot even if the
                // service that handles it throws.
                evaluateNow.Clear();
                // Every service receives the same asked set and picks its own kinds from it;
                // exceptions are counted and logged so later services still run.
                foreach (IDelveService service in services)
                {
                    long stageStarted = DelveCheckTiming.Start(CheckTiming);
                    try
                    {
                        service.Check(this, asked);
                    }
                    catch (Exception exception)
                    {
                        exceptions++;
                        Log.Error("Delve check " + service.GetType().Name + ": " + exception.GetType().Name + ": " + exception.Message);
                    }
                    finally
                    {
                        CheckTiming?.Stage(service.GetType().Name, stageStarted);
                    }
                }
                // Runs after every service so a claim clear finishes only once all sweeps of this
                // check have reported.
                FinishClaimClear();
                // A module stepping aside stops acting on its kinds for this check but is not switched
                // in config, so say so rather than leave their last reason standing.
                foreach (DelveKind kind in Enum.GetValues(typeof(DelveKind)))
                    if (!Active(kind))
                        Status.Set(kind, new KindReport(0, 0, 0, 0, null, false, false, InactiveReason(kind)));
                // Saved once per check rather than on every mark, so several changes in one check
                // cost one write.
                if (sidecarDirty) SaveSidecar();
                // Reached only if nothing threw; passed to the timing summary.
                completed = true;
            }
            finally
            {
                // Captured and cleared first so CheckTiming is null after every check, even a
                // failed one.
                DelveCheckTiming timing = CheckTiming;
                CheckTiming = null;
                if (timing != null)
                {
                    try
                    {
                        Log.Debug(timing.Finish(
                            Time.frameCount,
                            Thread.CurrentThread.ManagedThreadId,
                            dawn,
                            Now.Day,
                            ZDOMan.instance?.m_objectsByID.Count ?? 0,
                            asked ?? (IEnumerable<DelveKind>)Array.Empty<DelveKind>(),
                            Budget,
                            completed,
                            sidecarDirty,
                            exceptions));
                    }
                    catch (Exception)
                    {
                        // Timing is diagnostic only. A serializer edge case must never convert a
                        // completed gameplay check into a failed check.
                    }
                }
            }
        }

        // Why a kind is inactive: its module stepped aside, or it is switched off.
        private static string InactiveReason(DelveKind kind)
        {
            DelveModule module = ModuleStepAside.ModuleOf(kind);
            return DelveModules.StepAside.SteppedAside(module)
                ? "stepped aside"
                : "switched off";
        }
        public IEnumerable<string> StatusLines()
        {
            // Tests Plugin.Settings first so a status request before binding does not throw.
            bool dryRun = Plugin.Settings != null && Settings.Get(DelveSettings.General.DryRunAll);
            if (!Running)
                return new[]
                {
                    "Delve status: the engine is not running (no world on this authority)."
                };
            // Guard names are turned into localized text through their text keys.
            return Status.Lines(Now, dryRun, guard => DelveText.Text(DelveTextKeys.Guard(guard)));
        }
        private void LoadSidecar()
        {
            sidecarPath = null;
            Sidecar = new Sidecar();
            try
            {
                // World.m_fileSource tells which container the world lives in; map it to the root the
                // save system writes the world file under, and keep the sidecar beside it.
                World worldMeta = ZNet.World;
                FileHelpers.FileSource resolvedSource =
                    worldMeta.m_fileSource == FileHelpers.FileSource.SDK
                        ? FileHelpers.FileSource.Legacy
                        : worldMeta.m_fileSource;
                string worldsRoot = SaveSystem.GetWorldsSaveRootPath(resolvedSource);
                // The sidecar is the world's name plus ".delve.json" in that root; a world named
                // Alpha uses Alpha.delve.json.
                sidecarPath = System.IO.Path.Combine(worldsRoot, worldMeta.m_name + ".delve.json");

                // A missing file passes null to Parse; Parse's notes about the content are logged
                // as warnings, not failures.
                string text = System.IO.File.Exists(sidecarPath)
                    ? System.IO.File.ReadAllText(sidecarPath)
                    : null;
                Sidecar = Sidecar.Parse(text, out var notes);
                foreach (string note in notes)
                    Log.Warning("Delve " + System.IO.Path.GetFileName(sidecarPath) + ": " + note + ".");
            }
            catch (Exception exception)
            {
                // On failure sidecarPath is cleared, so SaveSidecar never writes over a file that could
                // not be read. State lives only in memory for this world.
                sidecarPath = null;
                Log.Warning("Delve sidecar unavailable: " + exception.GetType().Name
                    + ": " + exception.Message + "; world object spots are kept in memory only.");
            }
            // Whatever was loaded, or the empty fallback, counts as matching the file.
            sidecarDirty = false;
        }

        public void SaveSidecar()
        {
            // Skipped with no resolved path, nothing changed, or a sidecar Parse marked read-only.
            if (sidecarPath == null || !sidecarDirty || Sidecar.ReadOnly) return;
            long saveStarted = DelveCheckTiming.Start(CheckTiming);
            try
            {
                // The text is first written to a ".tmp" file. The old file is replaced only once
                // that write succeeded, so a failed write leaves the old file untouched.
                string temporary = sidecarPath + ".tmp";
                long serializeStarted = DelveCheckTiming.Start(CheckTiming);
                string text;
                try
                {
                    text = Sidecar.Write();
                }
                finally
                {
                    CheckTiming?.Stage("sidecar_serialize", serializeStarted);
                }

                long writeStarted = DelveCheckTiming.Start(CheckTiming);
                try
                {
                    System.IO.File.WriteAllText(temporary, text);
                }
                finally
                {
                    CheckTiming?.Stage(
                        "sidecar_write",
                        writeStarted,
                        chars: text.Length);
                }

                long publishStarted = DelveCheckTiming.Start(CheckTiming);
                try
                {
                    if (System.IO.File.Exists(sidecarPath)) System.IO.File.Delete(sidecarPath);
                    System.IO.File.Move(temporary, sidecarPath);
                }
                finally
                {
                    CheckTiming?.Stage("sidecar_publish", publishStarted);
                }
                // Cleared only after the move succeeded; any failure leaves the sidecar dirty, so
                // the next check's save tries again.
                sidecarDirty = false;
            }
            catch (Exception exception)
            {
                Log.Warning("Delve sidecar write failed: " + exception.GetType().Name + ": " + exception.Message);
            }
            finally
            {
                CheckTiming?.Stage("sidecar_save", saveStarted);
            }
        }

        // The input a spawn or a breakable site is judged against: the players' positions, player
        // building within the clearance, and player bases when that guard is on.
        public GuardInput Guard(Vector3 center, float playerRadius, float clearance, bool held = false, Box? interior = null)
        {
            // Nearby building is queried only when a clearance is given, and bases only when the
            // base guard setting is on. Otherwise both are empty, so these guards have nothing to
            // match.
            return new GuardInput(DelveWorld.ToVec(center), playerRadius)
            {
                Interior = interior,
                Players = Players.Select(player => DelveWorld.ToVec(player.Position)).ToList(),
                HeldByPlayer = held,
                Clearance = clearance,
                Built = clearance > 0f ? DelveWorld.PlayerBuiltNear(center, clearance) : Array.Empty<Vec3>(),
                BaseGuard = Settings.Get(DelveSettings.General.PlayerBaseGuard),
                Bases = Settings.Get(DelveSettings.General.PlayerBaseGuard)
                    ? DelveBases.Near(center)
                    : new List<Area>()
            };
        }

        /// <summary>
        /// The budget is clamped to at least 1 so a scheduler always has room for one action.
        /// </summary>
        public SchedulerOptions SchedulerOptions() => new SchedulerOptions(
            Math.Max(1, Budget),
            Settings.Get(DelveSettings.General.DryRunAll),
            k => ClockOf(k),
            k => Settings.Get(DelveSettings.Kind(k).DryRun));

        /// <summary>
        /// Every condition must hold: the owning thread, this engine as the plugin's engine,
        /// running, authority ready, the same world still up and the product active.
        /// </summary>
        private bool CanReadSites() =>
            Thread.CurrentThread.ManagedThreadId == ownerThread
                && Plugin.Ready && Plugin.Engine == this && Running
                && Cyribex.Crucible.Plugin.Session.AuthorityReady
                && CurrentWorld() == world
                && DelveModules.ProductActive(out _);

        public IReadOnlyList<(string Id, DelveKind Kind, string Prefab, Vec3 Position, (ClockKind Clock, double? DueIn, bool Due, bool DryRun, bool RegenerateNow) Timing)> WorldSites()
        {
            if (!CanReadSites())
                return Array.Empty<(string, DelveKind, string, Vec3, (ClockKind, double?, bool, bool, bool))>();
            DelveWorldObjects worldObjects = Service<DelveWorldObjects>();
            if (worldObjects == null)
                return Array.Empty<(string, DelveKind, string, Vec3, (ClockKind, double?, bool, bool, bool))>();
            // Computes a fresh stamp from live time, not the Now from the last check.
            Stamp now = WorldClock.Now(ZNet.instance.GetTimeSeconds(), Math.Max(1L, EnvMan.instance.m_dayLengthSec), DateTime.UtcNow);
            // Sorted by kind, then by id with ordinal comparison for a stable order, and capped at
            // 10,000 entries.
            return worldObjects.ReadSites(this, now)
                .OrderBy(s => s.Item2)
                .ThenBy(s => s.Item1, StringComparer.Ordinal)
                .Take(10000)
                .ToArray();
        }

        public bool RequestDungeon(string siteId, bool skipDelay, Func<bool> stillAllowed)
        {
            // The callback is run once here, and an exception from it counts as not allowed. It is
            // also handed on to the reset service.
            if (stillAllowed == null || !CanReadSites()
                || !Active(DelveKind.FullReset))
                return false;
            try
            {
                if (!stillAllowed()) return false;
            }
            catch
            {
                return false;
            }
            DelveFullReset reset = Service<DelveFullReset>();
            if (reset == null || !reset.Request(this, siteId, skipDelay, stillAllowed)) return false;
            // An accepted request forces the next Update to check at once.
            nextCheck = 0f;
            return true;
        }

        public IReadOnlyList<DungeonSiteReport> DungeonSites()
        {
            if (!CanReadSites()) return Array.Empty<DungeonSiteReport>();
            Stamp now = WorldClock.Now(ZNet.instance.GetTimeSeconds(), Math.Max(1L, EnvMan.instance.m_dayLengthSec), DateTime.UtcNow);
            List<DungeonSiteReport> sites = new List<DungeonSiteReport>();
            DelveDungeons dungeons = Service<DelveDungeons>();
            if (dungeons != null) sites.AddRange(dungeons.ReadSites(this, now));
            DelveFullReset reset = Service<DelveFullReset>();
            if (reset != null) sites.AddRange(reset.ReadSites(this, now));
            // Both services' sites are merged and sorted by kind, then by id in ordinal order.
            return sites.OrderBy(s => s.Kind).ThenBy(s => s.Id, StringComparer.Ordinal).ToArray();
        }
    }

    public static class DelveServices
    {
        /// <summary>
        /// The order of these Add calls is the order in which services start, check and stop.
        /// </summary>
        public static DelveEngine Create(CyribexLog log)
        {
            var engine = new DelveEngine(log);
            engine.Add(new DelveChests());
            engine.Add(new DelveDungeons());
            engine.Add(new DelveKallRoom());
            engine.Add(new DelveWorldObjects());
            engine.Add(new DelveSpawners());
            engine.Add(new DelveFullReset());
            return engine;
        }
    }
}
