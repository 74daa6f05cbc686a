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
    /// (chests with loot tables, a cave dungeon and its generator, obsidian in the mountains, a camp
    /// spawner, meadows with trees, bushes, rocks and stones, some of them felled, a ward, and an
    /// admin peer), the plugins loaded from their attributes (Crucible first, then Delve), frames
    /// with time moving on, and the server console.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const string AdminHost = "alice-pc";

        private readonly Action<string> output;
        private readonly List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
        private readonly List<GameObject> scene = new List<GameObject>();
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private bool started;

        public Host(string root, Action<string> output)
        {
            this.output = output;
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Application.persistentDataPath = Path.Combine(root, "save");
            BepInEx.Logging.Logger.Listeners += Log;
            UnityEngine.Debug.Sink = output;

            // The loader starts each plugin from its attributes, dependencies first.
            Load(typeof(ZalraRia.Cyribex.Crucible.Plugin));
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
            BuildWorld();
        }

        public ZNet Net { get; }
        public ZNetPeer Admin { get; private set; }
        public IReadOnlyList<BaseUnityPlugin> Plugins => plugins;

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

        /// <summary>A line typed at the server console.</summary>
        public void Command(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case null: return;
                case "kick" when words.Length == 2: Net.Kick(words[1].Trim()); return;
                case "wait" when words.Length == 2 && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds):
                    Wait(seconds);
                    output($"({seconds:0.#} s later: world time {Net.GetTimeSeconds():0} s, day {Net.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec:0.00})");
                    return;
                case "help":
                    output("Commands: kick <name or delve word> (e.g. kick delve-status, kick delve-surface), wait <seconds>, help, quit.");
                    return;
                default:
                    output("Unknown command: " + line.Trim() + " (try help)");
                    return;
            }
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
            Prefab("Player", p => p.AddComponent<Player>());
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
            // Meadows around the middle: nine zones generated and loaded, one more generated but not loaded.
            for (int x = -1; x <= 2; x++)
                for (int z = -1; z <= 1; z++)
                    GenerateZone(new Vector2s(x, z), loaded: x < 2);
            // Felled: the three westmost trees of the middle zone, and the tree nearest the ward a player put up to the east.
            Vector3 ward = new Vector3(80f, 0f, 0f);
            ZDO stone = Place("guard_stone", ward);
            stone.Set(ZDOVars.s_creator, 1L);
            stone.Set(ZDOVars.s_enabled, true);
            List<ZDO> trees = ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == "Beech1".GetStableHashCode()).ToList();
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

            // A frost cave: its generator high above the world builds three rooms of crystals.
            ZNetView.StartGhostInit();
            GameObject cave = Object.Instantiate(prefabs["DG_Cave"], new Vector3(400f, 5000f, 0f), Quaternion.identity);
            cave.GetComponent<DungeonGenerator>().Generate(ZoneSystem.SpawnMode.Ghost);
            ZNetView.FinishGhostInit();
            Object.Destroy(cave);

            // Obsidian in a mountain zone to the north.
            WorldGenerator.instance.m_biomes[new Vector2s(0, 4)] = Heightmap.Biome.Mountain;
            foreach (float x in new[] { -10f, 5f, 14f }) Place("MineRock_Obsidian", new Vector3(x, 40f, 256f + x));

            // A camp spawner that spawned its greydwarf once; the greydwarf has since been killed.
            GameObject camp = Object.Instantiate(prefabs["Spawner_GreydwarfCamp"], new Vector3(-120f, 0f, 60f), Quaternion.identity);
            ZNetView creature = camp.GetComponent<CreatureSpawner>().Spawn();
            ZDOMan.instance.DestroyZDO(creature.GetZDO());
            Object.Destroy(camp);

            // Alice, an admin, is on the server, out by the cave's entrance.
            Admin = new ZNetPeer(new LoopbackSocket(AdminHost), 0xA11CEL, "Alice") { m_refPos = new Vector3(390f, 0f, 10f) };
            ZDO character = Place("Player", Admin.m_refPos);
            character.SetOwner(Admin.m_uid);
            Admin.m_characterID = character.m_uid;
            Admin.m_rpc.Received += (method, args) => output($"  (to Alice, {method}{(args.Length > 1 ? " " + args[0] : "")}) {args.Last()}");
            Net.m_peers.Add(Admin);
            Net.m_adminList.Add(AdminHost);
        }

        /// <summary>A zone as the server generates it: its vegetation placed as ghosts, leaving the ZDOs.</summary>
        private void GenerateZone(Vector2s zone, bool loaded)
        {
            var spawned = new List<GameObject>();
            ZNetView.StartGhostInit();
            ZoneSystem.instance.PlaceVegetation(zone, ZoneSystem.GetZonePos(zone), null, null, new List<ZoneSystem.ClearArea>(), ZoneSystem.SpawnMode.Ghost, spawned);
            ZNetView.FinishGhostInit();
            spawned.ForEach(Object.Destroy);
            ZoneSystem.instance.m_generatedZones.Add(zone);
            if (loaded) ZoneSystem.instance.m_zones[zone] = new ZoneSystem.ZoneData { m_root = new GameObject("Zone " + zone) };
        }

        /// <summary>Ends as the game does: the plugins are destroyed, then the scene.</summary>
        public void Dispose()
        {
            foreach (BaseUnityPlugin plugin in plugins) Object.Destroy(plugin.gameObject);
            foreach (GameObject holder in scene) Object.Destroy(holder);
            BepInEx.Logging.Logger.Listeners -= Log;
            Chainloader.PluginInfos.Clear();
            ZDOMan.instance = null;
            WorldGenerator.instance = null;
            ZNet.World = null;
        }
    }
}
