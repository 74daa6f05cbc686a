// Stand-in for the game's scene and zones (the game's global types ZNetScene, ZNetView, ZoneSystem,
// Vector2s, EnvMan, WorldGenerator, Heightmap, SaveSystem, FileHelpers, Utils, Player, Terminal,
// Console): prefabs and loaded objects, 64 m zones with their generated vegetation, the day
// length, biomes, save folders and the server console. Only what the mod and the host example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;

    public Vector2s(int x, int y) { this.x = x; this.y = y; }

    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>The same hash on every run: two interleaved multiply-by-33 xor accumulators.</summary>
    public static int GetStableHashCode(this string text)
    {
        int even = 5381, odd = 5381;
        for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
        {
            even = ((even << 5) + even) ^ text[i];
            if (i + 1 == text.Length || text[i + 1] == '\0') break;
            odd = ((odd << 5) + odd) ^ text[i + 1];
        }
        return even + odd * 1566083941;
    }
}

public static class Utils
{
    /// <summary>An instance's prefab name: its name without the engine's "(Clone)".</summary>
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "").Trim();
}

/// <summary>Prefabs by name, and the objects loaded in the scene by their ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    /// <summary>A peer simulates the zones next to its own: two zones each way.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s a = ZoneSystem.GetZone(point), b = ZoneSystem.GetZone(refPoint);
        return Math.Abs(a.x - b.x) <= 2 && Math.Abs(a.y - b.y) <= 2;
    }
}

/// <summary>
/// An object's link to its ZDO. Awake gives a new instance its own ZDO once a world is up (prefabs,
/// made before it, stay templates); during ghost init the instance is not kept as loaded, so
/// destroying it leaves only the ZDO, as when a server generates a zone.
/// </summary>
public class ZNetView : MonoBehaviour
{
    private static bool ghostInit;
    private ZDO zdo;

    public bool m_persistent = true;
    public ZDO.ObjectType m_type;
    public bool m_distant;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        zdo.SetRotation(transform.rotation);
        zdo.Persistent = m_persistent;
        zdo.Type = m_type;
        zdo.Distant = m_distant;
        if (!ghostInit && ZNetScene.instance != null) ZNetScene.instance.m_instances[zdo] = this;
    }

    private void OnDestroy()
    {
        if (zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) == this) ZNetScene.instance.m_instances.Remove(zdo);
    }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null && ZDOMan.instance?.GetZDO(zdo.m_uid) == zdo;
    public bool IsOwner() => IsValid() && zdo.GetOwner() == ZDOMan.GetSessionID();
    public static void StartGhostInit() => ghostInit = true;
    public static void FinishGhostInit() => ghostInit = false;
}

/// <summary>
/// 64 m zones centred on multiples of 64. A generated zone holds the vegetation the world's seed
/// places in it; a loaded zone also has its terrain root in m_zones.
/// </summary>
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneData { public GameObject m_root; }

    public class ZoneLocation { public float m_exteriorRadius; }

    public class LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public class ClearArea
    {
        public ClearArea(Vector3 center, float radius) { m_center = center; m_radius = radius; }

        public Vector3 m_center;
        public float m_radius;
    }

    /// <summary>A kind of vegetation: how many of a prefab the seed scatters in each zone of a biome.</summary>
    public class ZoneVegetation { public GameObject m_prefab; public int m_max = 1; public Heightmap.Biome m_biome; }

    public static ZoneSystem instance;

    public int m_seed;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, ZoneData> m_zones = new Dictionary<Vector2s, ZoneData>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)MathF.Floor((point.x + 32f) / 64f), (int)MathF.Floor((point.z + 32f) / 64f));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * 64f, 0f, zone.y * 64f);

    public bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);

    /// <summary>
    /// Places the zone's vegetation as the seed lays it out, outside the clear areas; each placed
    /// object is added to spawnedObjects. The same zone and seed always give the same layout.
    /// </summary>
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Transform parent, Heightmap hmap,
        List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects)
    {
        var random = new System.Random(m_seed ^ zoneID.x * 73856093 ^ zoneID.y * 19349663);
        Heightmap.Biome biome = WorldGenerator.instance?.GetBiome(zoneCenterPos) ?? Heightmap.Biome.Meadows;
        foreach (ZoneVegetation vegetation in m_vegetation)
        {
            for (int i = 0; i < vegetation.m_max; i++)
            {
                var at = new Vector3(zoneCenterPos.x + (float)(random.NextDouble() * 64 - 32), zoneCenterPos.y, zoneCenterPos.z + (float)(random.NextDouble() * 64 - 32));
                float yaw = (float)(random.NextDouble() * 360);
                if (vegetation.m_biome != Heightmap.Biome.None && vegetation.m_biome != biome) continue;
                if (clearAreas != null && clearAreas.Any(c => new Vector2(c.m_center.x - at.x, c.m_center.z - at.z).magnitude < c.m_radius)) continue;
                GameObject placed = UnityEngine.Object.Instantiate(vegetation.m_prefab, at, Quaternion.Euler(0f, yaw, 0f));
                spawnedObjects?.Add(placed);
            }
        }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None, Meadows, Mountain, Mistlands, AshLands, DeepNorth }
}

/// <summary>Which biome each zone lies in; a zone nobody painted is meadow.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;

    public WorldGenerator() => instance = this;

    public Dictionary<Vector2s, Heightmap.Biome> m_biomes = new Dictionary<Vector2s, Heightmap.Biome>();

    public Heightmap.Biome GetBiome(Vector3 point) =>
        m_biomes.TryGetValue(ZoneSystem.GetZone(point), out Heightmap.Biome biome) ? biome : Heightmap.Biome.Meadows;
}

public static class FileHelpers
{
    public enum FileSource { Legacy, SDK, Local, Steam, Cloud }
}

public static class SaveSystem
{
    public static string GetWorldsSaveRootPath(FileHelpers.FileSource source) =>
        Path.Combine(Application.persistentDataPath, source == FileHelpers.FileSource.Local ? "worlds_local" : "worlds");
}

public class Humanoid : MonoBehaviour { }

public class Player : MonoBehaviour
{
    /// <summary>The player at this machine's keyboard; none on a dedicated server.</summary>
    public static Player m_localPlayer;

    public string m_name = "";

    public string GetPlayerName() => m_name;
}

public class Terminal : MonoBehaviour
{
    /// <summary>Where printed lines go; the host shows them.</summary>
    public Action<string> m_output = System.Console.WriteLine;

    public void Print(string text) => m_output?.Invoke(text);
}

/// <summary>The server console.</summary>
public class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}
