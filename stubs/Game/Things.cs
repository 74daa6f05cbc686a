// Stand-in for the game's things (the game's global types Container, DropTable, ItemDrop,
// Inventory, CreatureSpawner, DungeonGenerator, PrivateArea, EffectArea, TreeBase, Destructible,
// Pickable): loot chests and their tables, spawners, dungeon generators placing rooms, wards and
// base areas, and the natural actors of a zone. Only what the mod and the host example call.
// Methods the mod patches are kept out of inlining so the patches reach them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack = 1;
    }
}

/// <summary>A loot table: how many drops to roll, and each drop's item, stack range and weight.</summary>
public class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    internal static readonly System.Random Random = new System.Random();

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        float total = m_drops.Sum(d => d.m_weight);
        if (m_drops.Count == 0 || total <= 0f) return items;
        for (int n = Random.Next(m_dropMin, m_dropMax + 1); n > 0; n--)
        {
            double pick = Random.NextDouble() * total;
            DropData drop = m_drops.FirstOrDefault(d => (pick -= d.m_weight) < 0) ?? m_drops[^1];
            items.Add(new ItemDrop.ItemData { m_dropPrefab = drop.m_item, m_stack = Random.Next(drop.m_stackMin, drop.m_stackMax + 1) });
        }
        return items;
    }
}

/// <summary>A grid of item stacks, saved as a version (108), a two-byte count, then each stack.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    private readonly int slots;

    public Inventory(string name, Sprite background, int w, int h) { slots = w * h; }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || items.Count >= slots) return false;
        items.Add(item);
        return true;
    }

    public int NrOfItems() => items.Count;

    public void Save(ZPackage pkg)
    {
        pkg.Write(108);
        pkg.Write((ushort)items.Count);
        foreach (ItemDrop.ItemData item in items)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
        }
    }
}

/// <summary>A chest. Its contents live in its ZDO (s_items), its being open in s_inUse.</summary>
public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public DropTable m_defaultItems = new DropTable();
    public bool m_autoDestroyEmpty;
    public ZNetView m_nview;
    public Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_nview != null && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
    }
}

/// <summary>
/// Spawns its creature once; a respawn time above zero lets it spawn again after that many
/// minutes. The ZDO links to the creature it spawned and notes when it was last alive (in ticks).
/// </summary>
public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();

    public bool HasSpawned() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetConnection()?.m_type == ZDOExtraData.ConnectionType.Spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZNetView Spawn()
    {
        if (m_creaturePrefab == null || m_nview == null || !m_nview.IsValid()) return null;
        GameObject creature = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        ZNetView view = creature.GetComponent<ZNetView>();
        ZDO zdo = m_nview.GetZDO();
        zdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, view?.GetZDO()?.m_uid ?? ZDOID.None);
        zdo.Set(ZDOVars.s_aliveTime, (long)(ZNet.instance.GetTimeSeconds() * TimeSpan.TicksPerSecond));
        return view;
    }
}

/// <summary>A dungeon room: the pieces placed with it, relative to its origin.</summary>
public class Room : MonoBehaviour
{
    public List<(GameObject prefab, Vector3 offset)> m_pieces = new List<(GameObject, Vector3)>();
}

/// <summary>
/// Builds a dungeon's rooms on a grid around its origin that stays inside its zone (five by five,
/// eight metres apart, then a level lower), as many as the room counts allow, and notes each placed
/// room in s_roomData: a count, then each room's name hash, position and euler angles.
/// </summary>
public class DungeonGenerator : MonoBehaviour
{
    public enum Algorithm { Dungeon }

    public Algorithm m_algorithm;
    public int m_minRooms = 3;
    public int m_maxRooms = 3;
    public Vector3 m_zoneSize = new Vector3(64f, 64f, 64f);
    public List<Room> m_rooms = new List<Room>();

    private readonly List<(int hash, Vector3 position, Vector3 euler)> placed = new List<(int, Vector3, Vector3)>();

    public void Generate(ZoneSystem.SpawnMode mode)
    {
        placed.Clear();
        GenerateRooms(mode);
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(placed.Count);
        foreach (var (hash, position, euler) in placed)
        {
            pkg.Write(hash);
            foreach (float f in new[] { position.x, position.y, position.z, euler.x, euler.y, euler.z }) pkg.Write(f);
        }
        view.GetZDO().Set(ZDOVars.s_roomData, pkg.GetArray());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateRooms(ZoneSystem.SpawnMode mode)
    {
        if (m_rooms.Count == 0) return;
        int count = DropTable.Random.Next(m_minRooms, m_maxRooms + 1);
        for (int i = 0; i < count; i++)
        {
            Room room = m_rooms[i % m_rooms.Count];
            Vector3 origin = transform.position + transform.rotation * new Vector3(((i % 5 + 2) % 5 - 2) * 8f, -(i / 25) * 12f, ((i / 5 % 5 + 2) % 5 - 2) * 8f);
            placed.Add((room.name.GetStableHashCode(), origin, transform.rotation.eulerAngles));
            foreach (var (prefab, offset) in room.m_pieces)
            {
                GameObject piece = Instantiate(prefab, origin + transform.rotation * offset, transform.rotation);
                if (mode != ZoneSystem.SpawnMode.Full) Destroy(piece);
            }
        }
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, PlayerBase = 4 }

    public Type m_type;
}

public class TreeBase : MonoBehaviour
{
    /// <summary>The stump left where the tree was felled.</summary>
    public GameObject m_stubPrefab;
}

public class Destructible : MonoBehaviour
{
    /// <summary>What stands in its place once destroyed, such as a rock's minable remains.</summary>
    public GameObject m_spawnWhenDestroyed;
}

public class Pickable : MonoBehaviour { }
