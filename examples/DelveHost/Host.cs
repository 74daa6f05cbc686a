using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DelveHost
{
    /// <summary>
    /// What the game and its plugin loader do around the mod, on the stand-ins: a small server world
    /// (chests with loot tables, a cave dungeon and its generator, the Queen's citadel, Kall's room,
    /// obsidian in the mountains, a camp spawner, meadows with trees, bushes, rocks and stones, some
    /// of them felled, a ward), saved on shutdown and loaded again on the next start; two peers
    /// (Alice, an admin, and Bob); the plugins loaded from their attributes (Crucible first, then
    /// Delve, with any other mods listed); frames with time moving on, and the server console.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string AdminHost = "alice-pc";
        private const string Commands = "Commands: kick <name or delve word> (the server console), alice|bob kick <word> (a peer's chat), admin <operation> [arguments], " +
            "go <x> <z> [height] (moves Alice), chests, loot (Alice empties the chest nearest her), destroy <prefab> [count] (Alice takes the ones nearest her), " +
            "count [prefab], sleep [nights], wait <seconds>, import [source [apply]], restart, help, quit.";

        private readonly Action<string> output;
        private readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        private readonly List<GameObject> scene = new List<GameObject>();
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private bool started;

        /// <param name="otherMods">GUIDs of other mods the loader finds in its plugins folder.</param>
        public Host(string root, Action<string> output, params string[] otherMods)
        {
            this.output = output;
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Application.persistentDataPath = Path.Combine(root, "save");
            BepInEx.Logging.Logger.Listeners += Log;
            UnityEngine.Debug.Sink = output;

            // The loader starts each plugin from its attributes, dependencies first.
            Load(typeof(ZalraRia.Cyribex.Crucible.Plugin));
            foreach (string guid in otherMods) Chainloader.List(new BepInPlugin(guid, guid, "1.0.0"));
            Load(typeof(ZalraRia.Delve.Runtime.Plugin));

            // The game: its scene and prefabs, then the world the server loads.
            Scene<ZNetScene>("_NetScene");
            Scene<ZoneSystem>("_ZoneSystem").m_seed = 4711;
            Scene<EnvMan>("_EnvMan").m_dayLengthSec = 1800L;
            Scene<Console>("_Console").m_output = output;
            Prefabs();
            new ZDOMan(0x5E55107L);
            new WorldGenerator();
            ZNet.World = new World("Example", FileHelpers.FileSource.Local);
            Directory.CreateDirectory(SaveSystem.GetWorldsSaveRootPath(ZNet.World.m_fileSource));
            Net = Scene<ZNet>("_ZNet");
            WorldGenerator.instance.m_biomes[new Vector2s(0, 4)] = Heightmap.Biome.Mountain;
            if (!Net.LoadWorld()) BuildWorld();
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                    ZoneSystem.instance.m_zones[new Vector2s(x, z)] = new ZoneSystem.ZoneData { m_root = new GameObject("Zone " + x + "," + z) };
            // Alice, an admin, is out by the cave's entrance; Bob far to the north-west.
            Admin = Join("Alice", AdminHost, 0xA11CEL, new Vector3(390f, 0f, 10f));
            Bob = Join("Bob", "bob-pc", 0xB0BL, new Vector3(-300f, 0f, 300f));
            Net.m_adminList.Add(AdminHost);
        }

        public ZNet Net { get; }
        public ZNetPeer Admin { get; }
        public ZNetPeer Bob { get; }

        /// <summary>Where a felled tree stood: near the server's spot, and beside the ward.</summary>
        public List<Vector3> Felled { get; } = new List<Vector3>();

        private void Log(BepInEx.Logging.ManualLogSource source, BepInEx.Logging.LogLevel level, object data) =>
            output($"[{level,-7}:{source.SourceName,10}] {data}");

        private void Load(Type type)
        {
            PluginInfo info = PluginInfo.From(type);
            Chainloader.PluginInfos[info.Metadata.GUID] = info;
            output($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            var holder = new GameObject(info.Metadata.Name);
            plugins.Add((BaseUnityPlugin)holder.AddComponent(type));
        }

        private T Scene<T>(string name) where T : Component, new()
        {
            var holder = new GameObject(name);
            scene.Add(holder);
            return holder.AddComponent<T>();
        }

        /// <summary>One frame: time moves on, plugins get Start on their first frame and Update on every frame.</summary>
        public void Frame(float seconds)
        {
            Time.frameCount++;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Net.m_netTime += seconds;
            if (!started) foreach (BaseUnityPlugin plugin in plugins) Object.Send(plugin, "Start");
            started = true;
            foreach (BaseUnityPlugin plugin in plugins.Where(p => p)) Object.Send(plugin, "Update");
        }

        /// <summary>Frames of a thirtieth of a second until that much time has passed.</summary>
        public void Wait(double seconds)
        {
            for (double passed = 0; passed < seconds; passed += 1 / 30.0) Frame(1 / 30f);
        }

        /// <summary>Nights pass: the world time goes to each next dawn, and the mod gets one check each morning.</summary>
        public void Sleep(int nights)
        {
            double day = EnvMan.instance.m_dayLengthSec;
            int interval = ZalraRia.Delve.Runtime.Plugin.Settings?.Get(ZalraRia.Delve.Config.DelveSettings.General.CheckIntervalSeconds) ?? 30;
            for (int i = 0; i < nights; i++)
            {
                Net.m_netTime = (Math.Floor(Net.m_netTime / day) + 1) * day;
                Wait(interval + 1);
            }
        }

        /// <summary>A line typed at the server console.</summary>
        public void Command(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
            double Number(int i, double fallback) => words.Length > i && double.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n : fallback;
            ZNetPeer peer = words.Length > 0 ? Net.GetPeers().FirstOrDefault(p => p.m_playerName.Equals(words[0], StringComparison.OrdinalIgnoreCase)) : null;
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case null: return;
                case "kick" when words.Length > 1: Net.Kick(rest); return;
                case var _ when peer != null && words.Length > 2 && words[1] == "kick": Net.RPC_Kick(peer.m_rpc, string.Join(" ", words.Skip(2))); return;
                case "admin" when words.Length > 1: AdminOperation(words[1], words.Skip(2).ToArray()); return;
                case "go" when words.Length > 2: Go(new Vector3((float)Number(1, 0), (float)Number(3, 0), (float)Number(2, 0))); return;
                case "chests":
                    foreach (ZDO chest in Of("TreasureChest_meadows"))
                        output($"  chest at ({chest.GetPosition().x:0}, {chest.GetPosition().z:0}): {Stacks(chest)} stacks");
                    return;
                case "loot": Loot(); return;
                case "destroy" when words.Length > 1: Destroy(words[1], (int)Number(2, 1)); return;
                case "count":
                    foreach (var group in ZDOMan.instance.m_objectsByID.Values.GroupBy(z => ZNetScene.instance.GetPrefab(z.GetPrefab())?.name ?? "?")
                                 .Where(g => words.Length < 2 || g.Key == words[1]).OrderBy(g => g.Key, StringComparer.Ordinal))
                        output($"  {group.Key}: {group.Count()}");
                    return;
                case "sleep":
                    Sleep((int)Number(1, 1));
                    output($"(morning of day {Math.Floor(Net.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec):0})");
                    return;
                case "wait" when words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                    Wait(seconds);
                    output($"({seconds:0.#} s later: world time {Net.GetTimeSeconds():0} s, day {Net.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec:0.00})");
                    return;
                case "import": Import(words.Skip(1).FirstOrDefault(), words.Length > 2 && words[2] == "apply"); return;
                case "help": output(Commands); return;
                default:
                    output("Unknown command: " + line.Trim() + " (try help)");
                    return;
            }
        }

        /// <summary>What the framework does for its admin screens: runs the mod's published admin operation.</summary>
        public void AdminOperation(string operation, params string[] arguments)
        {
            if (!ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.delve.admin", new Version(1, 0),
                    out Func<string, IReadOnlyList<string>, Tuple<bool, IReadOnlyList<string>>> run))
            {
                output("(cyribex.delve.admin is not published)");
                return;
            }
            Tuple<bool, IReadOnlyList<string>> answer = run(operation, arguments);
            output(answer.Item1 ? $"({operation}: {answer.Item2.Count} lines)" : $"({operation}: not handled)");
            foreach (string line in answer.Item2) output("  " + line.Replace('\t', ' '));
        }

        /// <summary>What the framework offers for the registered conversions: list them, preview one, or apply it after a backup.</summary>
        public void Import(string source, bool apply)
        {
            foreach (var conversion in ZalraRia.Cyribex.Crucible.CyribexConversion.Registered.ToList())
            {
                string name = conversion.Id.Substring(conversion.Id.IndexOf('.') + 1);
                if (source == null) { output($"  {name}: {conversion.SourceName}, {(conversion.Available() ? "its settings are here" : "nothing to import")}"); continue; }
                if (!name.Equals(source, StringComparison.OrdinalIgnoreCase)) continue;
                if (!conversion.Available()) { output($"(nothing to import from {conversion.SourceName})"); return; }
                object plan = conversion.Preview();
                // As the framework's import screen does, a failed apply is shown to the owner.
                try { output(apply ? "(" + conversion.Apply(plan, null, true) + ")" : $"(preview written to config/Cyribex/delve/import-{name}.txt)"); }
                catch (Exception e) when (e is InvalidDataException || e is IOException || e is InvalidOperationException) { output("(import failed: " + e.Message + ")"); }
                return;
            }
            if (source != null) output("Unknown import source: " + source);
        }

        /// <summary>Alice walks to a spot (a height of 3000 or more is inside a dungeon).</summary>
        public void Go(Vector3 to)
        {
            Admin.m_refPos = to;
            ZDOMan.instance.GetZDO(Admin.m_characterID)?.SetPosition(to);
            output($"(Alice is at ({to.x:0}, {to.z:0}), height {to.y:0})");
        }

        private IEnumerable<ZDO> Of(string prefab) =>
            ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == prefab.GetStableHashCode()).OrderBy(z => z.m_uid.ID);

        private IEnumerable<ZDO> NearestAlice(string prefab) => Of(prefab).OrderBy(z => Vector3.Distance(z.GetPosition(), Admin.m_refPos));

        private static int Stacks(ZDO chest) => ZalraRia.Delve.Chests.ChestInventory.ItemCount(chest.GetByteArray(ZDOVars.s_items)) ?? 0;

        /// <summary>Alice opens the chest nearest her, takes everything and closes it: her game sends the chest's state to the server each time.</summary>
        public void Loot()
        {
            ZDO chest = NearestAlice("TreasureChest_meadows").FirstOrDefault();
            if (chest == null) return;
            int stacks = Stacks(chest);
            Send(chest, c => { c.SetOwner(Admin.m_uid); c.Set(ZDOVars.s_inUse, 1); });
            Wait(1);
            Send(chest, c =>
            {
                var pkg = new ZPackage();
                new Inventory("", null, 4, 2).Save(pkg);
                c.Set(ZDOVars.s_items, pkg.GetArray());
                c.Set(ZDOVars.s_inUse, 0);
            });
            output($"(Alice took {stacks} stacks from the chest at ({chest.GetPosition().x:0}, {chest.GetPosition().z:0}))");
        }

        /// <summary>A peer's copy of an object, changed there and sent back to the server.</summary>
        private static void Send(ZDO zdo, Action<ZDO> change)
        {
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            var copy = new ZDO(zdo.m_uid, zdo.GetPosition());
            copy.Deserialize(new ZPackage(pkg.GetArray()));
            change(copy);
            pkg = new ZPackage();
            copy.Serialize(pkg);
            zdo.Deserialize(new ZPackage(pkg.GetArray()));
        }

        /// <summary>Alice mines, picks or kills the ones of a prefab nearest her.</summary>
        public void Destroy(string prefab, int count)
        {
            List<ZDO> taken = NearestAlice(prefab).Take(count).ToList();
            taken.ForEach(ZDOMan.instance.DestroyZDO);
            output($"(Alice took {taken.Count} {prefab})");
        }

        private GameObject Prefab(string name, Action<GameObject> build = null)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>();
            build?.Invoke(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            prefabs[name] = prefab;
            return prefab;
        }

        private void Prefabs()
        {
            GameObject coins = Prefab("Coins", p => p.AddComponent<ItemDrop>());
            GameObject amber = Prefab("Amber", p => p.AddComponent<ItemDrop>());
            Prefab("TreasureChest_meadows", p =>
            {
                Container chest = p.AddComponent<Container>();
                chest.m_defaultItems = new DropTable
                {
                    m_dropMin = 2, m_dropMax = 3,
                    m_drops = { new DropTable.DropData { m_item = coins, m_stackMin = 5, m_stackMax = 20 }, new DropTable.DropData { m_item = amber, m_stackMax = 2, m_weight = 0.5f } },
                };
            });
            GameObject crystal = Prefab("Pickable_MountainCaveCrystal", p => p.AddComponent<Pickable>());
            var room = new GameObject("cave_room_crystals").AddComponent<Room>();
            room.m_pieces.AddRange(new[] { (crystal, new Vector3(-4f, 0f, 2f)), (crystal, new Vector3(3f, 0f, 5f)), (crystal, new Vector3(0f, 1f, 9f)) });
            Prefab("DG_Cave", p =>
            {
                DungeonGenerator generator = p.AddComponent<DungeonGenerator>();
                generator.m_minRooms = generator.m_maxRooms = 3;
                generator.m_rooms.Add(room);
            });
            Prefab("MineRock_Obsidian", p => p.AddComponent<Destructible>());
            GameObject greydwarf = Prefab("Greydwarf", p => p.AddComponent<Humanoid>());
            Prefab("Spawner_GreydwarfCamp", p => p.AddComponent<CreatureSpawner>().m_creaturePrefab = greydwarf);
            Prefab("Player", p => { p.AddComponent<Player>(); p.GetComponent<ZNetView>().m_persistent = false; });
            GameObject egg = Prefab("SeekerEgg", p => p.AddComponent<Pickable>());
            var bossRoom = new GameObject("dvergr_new_bossroom_ENTRANCE02").AddComponent<Room>();
            bossRoom.m_pieces.AddRange(new[] { (egg, new Vector3(-6f, -24f, 4f)), (egg, new Vector3(6f, -24f, 4f)), (egg, new Vector3(0f, -24f, 8f)) });
            Prefab("DG_DvergrBoss", p =>
            {
                DungeonGenerator generator = p.AddComponent<DungeonGenerator>();
                generator.m_minRooms = generator.m_maxRooms = 1;
                generator.m_rooms.Add(bossRoom);
            });
            Prefab("SeekerQueen", p => p.AddComponent<Humanoid>());
            Prefab("dungeon_queen_door");
            Prefab("LocationProxy");
            Prefab("FrozenKing", p => p.AddComponent<Humanoid>());
            Prefab("guard_stone", p => p.AddComponent<PrivateArea>().m_radius = 10f);
            GameObject stump = Prefab("Beech_Stub", p => p.AddComponent<Destructible>());
            GameObject remains = Prefab("rock4_coast_frac");
            var zones = ZoneSystem.instance;
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = Prefab("Beech1", p => p.AddComponent<TreeBase>().m_stubPrefab = stump), m_max = 8, m_biome = Heightmap.Biome.Meadows });
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = Prefab("Bush01", p => p.AddComponent<Destructible>()), m_max = 3, m_biome = Heightmap.Biome.Meadows });
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = Prefab("rock4_coast", p => p.AddComponent<Destructible>().m_spawnWhenDestroyed = remains), m_max = 2, m_biome = Heightmap.Biome.Meadows });
            zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = Prefab("Pickable_Stone", p => p.AddComponent<Pickable>()), m_max = 3, m_biome = Heightmap.Biome.Meadows });
            // The game has every prefab the mod brings back, whether or not this world places them.
            foreach (string name in ZalraRia.Delve.Regrow.KindCatalog.All.SelectMany(k => k.Whole).Where(n => !prefabs.ContainsKey(n))) Prefab(name);
        }

        /// <summary>Places an object as a server does when it generates: its ZDO stays, the object itself does not.</summary>
        public ZDO Place(string prefab, Vector3 position, float yaw = 0f)
        {
            ZNetView.StartGhostInit();
            GameObject placed = Object.Instantiate(prefabs[prefab], position, Quaternion.Euler(0f, yaw, 0f));
            ZNetView.FinishGhostInit();
            ZDO zdo = placed.GetComponent<ZNetView>().GetZDO();
            Object.Destroy(placed);
            return zdo;
        }

        private void BuildWorld()
        {
            // Meadows around the middle: nine zones generated (and loaded while the server runs), one more generated to the east.
            for (int x = -1; x <= 2; x++)
                for (int z = -1; z <= 1; z++)
                    GenerateZone(new Vector2s(x, z));
            // Felled: the three westmost trees of the middle zone, and the tree nearest the ward a player put up to the east.
            Vector3 ward = new Vector3(80f, 0f, 0f);
            ZDO stone = Place("guard_stone", ward);
            stone.Set(ZDOVars.s_creator, 1L);
            stone.Set(ZDOVars.s_enabled, true);
            List<ZDO> trees = Of("Beech1").ToList();
            foreach (ZDO tree in trees.Where(t => ZoneSystem.GetZone(t.GetPosition()) == new Vector2s(0, 0)).OrderBy(t => t.GetPosition().x).Take(3)
                         .Append(trees.OrderBy(t => Vector3.Distance(t.GetPosition(), ward)).First()))
            {
                Felled.Add(tree.GetPosition());
                ZDOMan.instance.DestroyZDO(tree);
                Place("Beech_Stub", tree.GetPosition());
            }

            // Chests: two stocked, one a player emptied.
            foreach (Vector3 at in new[] { new Vector3(12f, 0f, 20f), new Vector3(-20f, 0f, -14f), new Vector3(25f, 0f, -25f) })
            {
                ZDO chest = Place("TreasureChest_meadows", at);
                Container table = prefabs["TreasureChest_meadows"].GetComponent<Container>();
                var inventory = new Inventory(table.m_name, null, table.m_width, table.m_height);
                if (at.x < 20f) foreach (ItemDrop.ItemData item in table.m_defaultItems.GetDropListItems()) inventory.AddItem(item);
                var pkg = new ZPackage();
                inventory.Save(pkg);
                chest.Set(ZDOVars.s_items, pkg.GetArray());
            }

            // A frost cave: its generator high above the world builds three rooms of crystals. The
            // Queen's citadel to the west: one room with her eggs, the Queen in it, its sealed door below.
            Generate("DG_Cave", new Vector3(400f, 5000f, 0f));
            Generate("DG_DvergrBoss", new Vector3(-400f, 5000f, 0f));
            Place("SeekerQueen", new Vector3(-398f, 4976f, 0f));
            Place("dungeon_queen_door", new Vector3(-400f, 0f, 10f));

            // Kall's room in the south: its location, and Kall where the rules say he stands.
            ZDO proxy = Place("LocationProxy", new Vector3(0f, 0f, -600f));
            proxy.Set(ZDOVars.s_location, ZalraRia.Delve.Regrow.KallRoom.Location.GetStableHashCode());
            var (kall, kallYaw) = ZalraRia.Delve.Regrow.KallRoom.BossSpot(new ZalraRia.Delve.Engine.Vec3(0f, 0f, -600f), 0f);
            Place("FrozenKing", new Vector3(kall.X, kall.Y, kall.Z), kallYaw);

            // Obsidian in a mountain zone to the north.
            foreach (float x in new[] { -10f, 5f, 14f }) Place("MineRock_Obsidian", new Vector3(x, 40f, 256f + x));

            // A camp spawner that spawned its greydwarf once; the greydwarf has since been killed.
            GameObject camp = Object.Instantiate(prefabs["Spawner_GreydwarfCamp"], new Vector3(-120f, 0f, 60f), Quaternion.identity);
            ZNetView creature = camp.GetComponent<CreatureSpawner>().Spawn();
            ZDOMan.instance.DestroyZDO(creature.GetZDO());
            Object.Destroy(camp);
        }

        /// <summary>A dungeon as the server generates it: the generator's ZDO and its rooms' pieces.</summary>
        private void Generate(string generator, Vector3 at)
        {
            ZNetView.StartGhostInit();
            GameObject dungeon = Object.Instantiate(prefabs[generator], at, Quaternion.identity);
            dungeon.GetComponent<DungeonGenerator>().Generate(ZoneSystem.SpawnMode.Ghost);
            ZNetView.FinishGhostInit();
            Object.Destroy(dungeon);
        }

        /// <summary>A player joins: a peer with its character, what the server sends it shown.</summary>
        private ZNetPeer Join(string name, string hostName, long uid, Vector3 at)
        {
            var peer = new ZNetPeer(new LoopbackSocket(hostName), uid, name) { m_refPos = at };
            ZDO character = Place("Player", at);
            character.SetOwner(uid);
            peer.m_characterID = character.m_uid;
            peer.m_rpc.Received += (method, args) => output($"  (to {name}, {method}{(args.Length > 1 ? " " + args[0] : "")}) {args.Last()}");
            Net.m_peers.Add(peer);
            return peer;
        }

        /// <summary>A zone as the server generates it: its vegetation placed as ghosts, leaving the ZDOs.</summary>
        private void GenerateZone(Vector2s zone)
        {
            var spawned = new List<GameObject>();
            ZNetView.StartGhostInit();
            ZoneSystem.instance.PlaceVegetation(zone, ZoneSystem.GetZonePos(zone), null, null, new List<ZoneSystem.ClearArea>(), ZoneSystem.SpawnMode.Ghost, spawned);
            ZNetView.FinishGhostInit();
            spawned.ForEach(Object.Destroy);
            ZoneSystem.instance.m_generatedZones.Add(zone);
        }

        /// <summary>Ends as the game does: the plugins are destroyed, the world is saved, then the scene goes.</summary>
        public void Dispose()
        {
            foreach (BaseUnityPlugin plugin in plugins) Object.Destroy(plugin.gameObject);
            Net.SaveWorld();
            foreach (GameObject holder in scene) Object.Destroy(holder);
            BepInEx.Logging.Logger.Listeners -= Log;
            Chainloader.PluginInfos.Clear();
            ZDOMan.instance = null;
            WorldGenerator.instance = null;
            ZNet.World = null;
        }
    }
}
