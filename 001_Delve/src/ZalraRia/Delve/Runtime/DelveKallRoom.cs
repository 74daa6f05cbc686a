/*
 * Keeps an in-memory list of Deep North boss rooms, keyed by the id of each room's location proxy
 * ZDO, and uses it to greet players and to decide when the FrozenKing should be re-created. Start
 * builds the list from every known ZDO. Check runs Visit, then Sweep when this kind is being
 * swept, then Flush. Visit and Sweep only change a room's visit stamp in memory and mark it dirty,
 * and Flush writes dirty stamps to the proxy ZDO. Stop flushes before it clears the rooms, so
 * changed stamps reach the ZDO instead of being dropped.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Vec3 = global::ZalraRia.Delve.Engine.Vec3;
using ClockRules = global::ZalraRia.Delve.Engine.ClockRules;
using ClockKind = global::ZalraRia.Delve.Engine.ClockKind;
using DelveKeys = global::ZalraRia.Delve.Engine.DelveKeys;
using Stamp = global::ZalraRia.Delve.Engine.Stamp;
using GuardResult = global::ZalraRia.Delve.Engine.GuardResult;
using KindReport = global::ZalraRia.Delve.Engine.KindReport;
using SiteNotice = global::ZalraRia.Delve.Localization.SiteNotice;
using NoticeText = global::ZalraRia.Delve.Localization.NoticeText;
using DelveSettings = global::ZalraRia.Delve.Config.DelveSettings;
using KallRoom = global::ZalraRia.Delve.Regrow.KallRoom;
using DungeonRegrowRules = global::ZalraRia.Delve.Regrow.DungeonRegrowRules;
using DungeonOutcome = global::ZalraRia.Delve.Regrow.DungeonOutcome;
using WelcomeMemory = global::ZalraRia.Delve.Regrow.WelcomeMemory;
using ServerNoticePlacement = global::ZalraRia.Cyribex.Crucible.ServerNoticePlacement;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// The discovered Kall boss rooms in the Deep North. Their regrow timestamp is persisted on the
    /// placement ZDO by hand.
    /// </summary>
    public sealed class DelveKallRoom : IDelveService
    {
        const global::ZalraRia.Delve.Engine.DelveKind Kind = global::ZalraRia.Delve.Engine.DelveKind.Kall;

        /// <summary>
        /// These hashes are compared with ZDO prefab hashes and with the location int stored on
        /// proxies.
        /// </summary>
        static readonly int proxyPrefab = "LocationProxy".GetStableHashCode();
        static readonly int location    = "DN_Bossroom".GetStableHashCode();
        static readonly int boss        = "FrozenKing".GetStableHashCode();
        static readonly int player      = "Player".GetStableHashCode();

        /// <summary>
        /// Any object inside a room whose prefab is one of these phases means the room is
        /// untouched. That suppresses the welcome notice and is passed to KallRoom.Decide.
        /// </summary>
        static readonly HashSet<int> phases = new HashSet<int>(KallRoom.Phases.Select(p => p.GetStableHashCode()));

        /// <summary>
        /// The visit stamp is split over two ZDO keys: a float day and a long UTC value.
        /// </summary>
        static readonly int visitDay = DelveKeys.VisitDay(Kind).GetStableHashCode();
        static readonly int visitUtc = DelveKeys.VisitUtc(Kind).GetStableHashCode();

        public IReadOnlyList<global::ZalraRia.Delve.Engine.DelveKind> Kinds { get; } =
            new[] { global::ZalraRia.Delve.Engine.DelveKind.Kall };

        sealed class Room
        {
            public ZDOID Proxy;
            public Vector3 Position;
            /// <summary>
            /// Spot is the boss position derived from the proxy's position and yaw. It is the
            /// centre for inside tests and for placement, while Position is used for entrance and
            /// base checks.
            /// </summary>
            public Vector3 Spot;
            public float Yaw;
            public Stamp? LastVisit;
            /// <summary>
            /// Set whenever LastVisit changes, and cleared only by Flush after the stamp is written
            /// to the ZDO.
            /// </summary>
            public bool VisitDirty;

            /// <summary>
            /// This string is the room key handed to WelcomeMemory.
            /// </summary>
            public string Id => Proxy.ToString();
        }

        readonly Dictionary<ZDOID, Room> rooms = new Dictionary<ZDOID, Room>();
        readonly WelcomeMemory welcomed = new WelcomeMemory();

        DelveEngine engine;
        /// <summary>
        /// Throws before Start and after Stop, since both leave engine null.
        /// </summary>
        DelveEngine E =>
            engine ?? throw new System.InvalidOperationException("Delve's Kall room is not started.");

        static Vec3 V(Vector3 v) => DelveWorld.ToVec(v);

        // ----- lifecycle -----

        public void Start(DelveEngine e)
        {
            engine = e;
            rooms.Clear();
            Index();
            E.Log.Verbose($"Delve {Kind}: {rooms.Count} Deep North boss rooms.");
        }

        public void Stop(DelveEngine e)
        {
            Flush();
            rooms.Clear();
            engine = null;
        }

        public void Check(DelveEngine e, System.Collections.Generic.ISet<Engine.DelveKind> sweeping)
        {
            // Calls from an engine other than the one passed to Start are ignored.
            if (!ReferenceEquals(engine, e)) return;

            // While the kind is inactive, stamps already pending are still flushed, but no visits
            // or sweeps happen.
            if (!e.Active(Kind))
            {
                Flush();
                return;
            }

            Visit();

            if (sweeping.Contains(Kind)) Sweep();

            Flush();
        }

        void Index()
        {
            // Add skips rooms already indexed, so Index can run again on each sweep and only picks
            // up newly known proxies.
            foreach (var z in ZDOMan.instance.m_objectsByID.Values)
            {
                if (z.GetPrefab() != proxyPrefab) continue;
                if (z.GetInt(ZDOVars.s_location, 0) != location) continue;
                Add(z);
            }
        }

        void Add(ZDO proxy)
        {
            if (rooms.ContainsKey(proxy.m_uid)) return;

            var yaw = proxy.GetRotation().eulerAngles.y;
            // Only the position element of the BossSpot tuple is used.
            var spot = KallRoom.BossSpot(V(proxy.GetPosition()), yaw).Item1;

            rooms[proxy.m_uid] = new Room
            {
                Proxy = proxy.m_uid,
                Position = proxy.GetPosition(),
                Spot = DelveWorld.ToVector(spot),
                Yaw = yaw,
                LastVisit = DelveKeys.Decode(proxy.GetFloat(visitDay, 0f), proxy.GetLong(visitUtc, 0L)),
            };
        }

        /// <summary>
        /// Returns the first room whose inside test matches, or null when the point is in no room.
        /// </summary>
        Room InsideOf(Vector3 p) => rooms.Values.FirstOrDefault(r => KallRoom.Inside(V(p), V(r.Spot)));
        Room EntranceOf(Vector3 p) => rooms.Values.FirstOrDefault(r => KallRoom.AtEntrance(V(p), V(r.Position)));

        /// <summary>
        /// A coarse radius query around the spot, narrowed by the exact inside test.
        /// </summary>
        static List<ZDO> InRoom(Room room) =>
            DelveWorld.ObjectsNear(room.Spot, KallRoom.InsideRadius).Where(z => KallRoom.Inside(V(z.GetPosition()), V(room.Spot))).ToList();

        // ----- players and notices -----

        void Visit()
        {
            // Collects the players seen this pass, so welcome memory can be cleared for players
            // who left.
            var present = new HashSet<long>();

            foreach (var p in E.Players)
            {
                present.Add(p.Uid);

                var room = InsideOf(p.Position);
                if (room != null)
                {
                    var last = room.LastVisit;
                    // Refreshes the stamp only when there is none, or when at least 0.01 in-game
                    // days or 0.1 real hours (6 minutes) have passed. This keeps a player who
                    // stays inside from dirtying the ZDO on every check.
                    if (!last.HasValue ||
                        ClockRules.Elapsed(ClockKind.InGameDays, last.Value.CompletedWith(E.Now), E.Now) >= 0.01 ||
                        ClockRules.Elapsed(ClockKind.RealHours, last.Value.CompletedWith(E.Now), E.Now) >= 0.1)
                    {
                        room.LastVisit = E.Now;
                        room.VisitDirty = true;
                    }
                }

                // Being inside takes precedence over standing at the entrance.
                var nearRoom = room ?? EntranceOf(p.Position);
                if (nearRoom == null) { welcomed.Leave(p.Uid); continue; }

                // Level 2 is inside and level 1 is the entrance. A notice goes out only when Enter
                // returns true for this room and level.
                if (welcomed.Enter(p.Uid, nearRoom.Id, room != null ? 2 : 1))
                    Welcome(p, nearRoom, inside: room != null);
            }

            // The list is copied first because Leave changes the set being enumerated.
            foreach (var uid in welcomed.Players.Where(uid => !present.Contains(uid)).ToList()) welcomed.Leave(uid);
        }

        void Welcome(DelvePlayer p, Room room, bool inside)
        {
            if (!DelveNotices.On || InRoom(room).Any(z => phases.Contains(z.GetPrefab()))) return;

            var (clock, delay) = E.ClockOf(Kind);
            var left = DungeonRegrowRules.UnitsLeft(room.LastVisit, E.Now, clock, delay, inside);

            // Inside a room the notice is always Inside. At the entrance it is Entrance while
            // units remain, and Due once left is 0 or less.
            var what = inside ? SiteNotice.Inside
                     : left > 0 ? SiteNotice.Entrance
                     : SiteNotice.Due;

            var text = NoticeText.Site(Kind, what);

            // Due text is sent as is, while the other notices are formatted with the remaining
            // duration.
            DelveNotices.Tell(p, what == SiteNotice.Due ? DelveText.ServerText(text) :
                DelveText.ServerFormat(text, DelveNotices.Duration(clock, left)), ServerNoticePlacement.Center);
        }

        bool Occupied(Room room, List<ZDO> objects)
        {
            // A room counts as occupied when a live player is inside, when a Player ZDO or a
            // player-held object is inside, or when the proxy itself is held by a player.
            var inside = E.Players.Any(p => KallRoom.Inside(V(p.Position), V(room.Spot)));
            if (inside) return true;

            return objects.Any(z => z.GetPrefab() == player || DelveWorld.HeldByPlayer(z))
                || DelveWorld.HeldByPlayer(ZDOMan.instance.GetZDO(room.Proxy));
        }

        // ----- sweep -----

        void Sweep()
        {
            Index();

            var dry = E.DryRun(Kind);
            var regenerateNow = E.RegenerateNow(Kind);
            var (clock, delay) = E.ClockOf(Kind);

            int found = 0, dormant = 0, shelved = 0, regrown = 0;
            var guards = new Dictionary<GuardResult, int>();

            foreach (var room in rooms.Values.ToList())
            {
                // Rooms whose proxy ZDO no longer exists are dropped and not counted as found.
                if (ZDOMan.instance.GetZDO(room.Proxy) == null) { rooms.Remove(room.Proxy); continue; }

                found++;

                var objects = InRoom(room);
                var untouched = objects.Any(z => phases.Contains(z.GetPrefab()));
                var outcome = KallRoom.Decide(room.LastVisit, E.Now, clock, delay, regenerateNow, untouched, Occupied(room, objects));

                // The base guard applies only to Regenerate. The stamp is left unchanged, so the
                // room is tried again on the next sweep.
                if (outcome == DungeonOutcome.Regenerate && E.Settings.Get<bool>(DelveSettings.General.PlayerBaseGuard) &&
                    DelveBases.Near(room.Position).Any(a => a.Contains(V(room.Position))))
                {
                    Count(guards, GuardResult.PlayerBase);
                    continue;
                }

                switch (outcome)
                {
                    case DungeonOutcome.FirstSight:
                        room.LastVisit = E.Now;
                        room.VisitDirty = true;
                        break;
                    case DungeonOutcome.Waiting: dormant++; break;
                    case DungeonOutcome.Occupied:
                        Count(guards, GuardResult.PlayerNear);
                        if (!regenerateNow) break;
                        // Backdates the stamp by exactly the delay, so the elapsed time already
                        // equals it. For example, day 10 with a 3-day delay stores day 7.
                        room.LastVisit = clock == ClockKind.RealHours
                            ? Stamp.UtcOnly(E.Now.Utc.AddHours(-delay))
                            : Stamp.DayOnly(E.Now.Day - delay);
                        room.VisitDirty = true;
                        break;
                    case DungeonOutcome.Regenerate:
                        // With no budget left the room is shelved and its stamp is left unchanged,
                        // so it stays eligible.
                        if (E.Budget <= 0) { shelved++; break; }

                        E.Budget--;
                        regrown++;

                        // A dry run creates nothing but counts as placed. The yaw wraps at 360, so
                        // a sum of 390 becomes 30.
                        var placed = dry || DelveWorld.Create(boss, room.Spot, new Vector3(0f, (room.Yaw + KallRoom.BossYaw) % 360f, 0f)) != null;

                        // Stamp even when placement failed, so it is not retried every pass.
                        room.LastVisit = E.Now;
                        room.VisitDirty = true;

                        E.Record(Kind,
                                 $"Kall {(placed ? "returned" : "could not be placed")} to the boss room at " +
                                 $"({room.Position.x:0}, {room.Position.z:0})" + (regenerateNow ? " (regenerate now)" : ""), dry);
                        break;
                    default:
                        break;
                }
            }

            // The shelved count goes to the engine separately from the full report.
            E.Swept(Kind, shelved);

            E.Report(Kind, new KindReport(found, dormant, shelved, regrown, guards, true, dry, null));
        }

        /// <summary>
        /// Increments the count for g, starting at 1 when g is absent.
        /// </summary>
        static void Count(Dictionary<GuardResult, int> map, GuardResult g) =>
            map[g] = map.TryGetValue(g, out var n) ? n + 1 : 1;

        /// <summary>Writes changed visit stamps back to each room's placement ZDO.</summary>
        void Flush()
        {
            foreach (var room in rooms.Values)
            {
                if (!room.VisitDirty) continue;

                // The null check on ZDOMan.instance lets Stop flush even when the manager is gone.
                var zdo = ZDOMan.instance?.GetZDO(room.Proxy);
                // While a player holds the proxy the write is skipped and the room stays dirty, so
                // a later flush retries it.
                if (zdo == null || DelveWorld.HeldByPlayer(zdo)) continue;

                zdo.Set(visitDay, DelveKeys.EncodeDay(room.LastVisit));
                zdo.Set(visitUtc, DelveKeys.EncodeUtc(room.LastVisit));
                room.VisitDirty = false;
            }
        }
    }
}
