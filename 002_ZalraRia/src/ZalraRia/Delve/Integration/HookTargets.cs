/*
 * Lists the game members the mod reads or patches, one HookTarget each, recording the module that
 * uses it, the declaring type, the member name, method or field, a signature string, a status and
 * a purpose. The private M and F helpers fix the kind so that each entry fits on one line. All is
 * built once as a read-only array in declaration order. Wired filters that array down to the
 * entries marked Wired. Signature strings name nested types with a slash, as in
 * ZoneSystem/SpawnMode, and generic types with a backtick arity, as in List`1<ZDO>.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Delve.Integration
{
    /// <summary>
    /// One game member this mod reads or patches. Matched against the real
    /// assembly by the reference-compile check, so a renamed field fails
    /// there rather than silently at runtime: that is the point of the list.
    /// </summary>
    public sealed class HookTarget
    {
        /// <summary>
        /// Internal so that entries come only from the M and F helpers in HookTargets; nothing is
        /// checked, and each argument is stored exactly as given.
        /// </summary>
        internal HookTarget(string module, string type, string member, HookKind kind, string signature, HookStatus status, string purpose)
        {
            Module = module;
            Type = type;
            Member = member;
            // Kind decides how Signature is read: for a Method it is the parameter list, and for a
            // Field it is the field's type, which is the split ToString relies on.
            Kind = kind;
            Signature = signature;
            Status = status;
            Purpose = purpose;
        }

        /// <summary>
        /// Module is the mod-side group, not the game assembly: one game type can appear under
        /// several groups, as ZoneSystem does under FullReset, Surface and Engine.
        /// </summary>
        public string Module { get; }
        public string Type { get; }
        public string Member { get; }
        public HookKind Kind { get; }
        /// <summary>
        /// Comma-separated parameter types with no spaces for methods, or a single type name for
        /// fields; an empty string means a parameterless method.
        /// </summary>
        public string Signature { get; }
        /// <summary>
        /// Only Wired entries reach the Wired view below; Pending entries such as EnvMan.GetDay and
        /// ZDOVars.s_spawnTime stay in All but are filtered out there.
        /// </summary>
        public HookStatus Status { get; }
        /// <summary>
        /// Free text for readers only; no code shown here parses or compares it.
        /// </summary>
        public string Purpose { get; }

        /// <summary>
        /// Module, status and purpose are left out of the text. M for
        /// DungeonGenerator.GenerateRooms gives
        /// "DungeonGenerator.GenerateRooms(ZoneSystem/SpawnMode)", a parameterless method gives
        /// "ZNetView.StartGhostInit()", and F for m_minRooms gives "DungeonGenerator.m_minRooms :
        /// Int32".
        /// </summary>
        public override string ToString() =>
            $"{Type}.{Member}" + (Kind == HookKind.Method ? $"({Signature})" : $" : {Signature}");
    }

    /// <summary>
    /// Holds the single fixed list of targets; the entries are grouped by module under heading
    /// comments, and the list cannot change once the type is initialised.
    /// </summary>
    public static class HookTargets
    {
        /// <summary>
        /// Builds a Method target; parameters becomes the Signature, so pass "" for a method that
        /// takes no arguments and the comma-joined type names otherwise.
        /// </summary>
        private static HookTarget M(string module, string type, string member, string parameters, HookStatus status, string purpose)
            => new HookTarget(module, type, member, HookKind.Method, parameters, status, purpose);

        /// <summary>
        /// Builds a Field target; fieldType becomes the Signature, so ToString prints it after a
        /// colon rather than in parentheses.
        /// </summary>
        private static HookTarget F(string module, string type, string member, string fieldType, HookStatus status, string purpose)
            => new HookTarget(module, type, member, HookKind.Field, fieldType, status, purpose);

        /// <summary>Everything a build is reference-compiled against.</summary>
        public static IReadOnlyList<HookTarget> All { get; } = Array.AsReadOnly(new[]
        {
            // Rooms
            M("Rooms", "DungeonGenerator", "GenerateRooms", "ZoneSystem/SpawnMode", HookStatus.Wired, "prefix sets min and max rooms, postfix restores them"),
            F("Rooms", "DungeonGenerator", "m_minRooms", "Int32", HookStatus.Wired, "the generator's own min rooms"),
            F("Rooms", "DungeonGenerator", "m_maxRooms", "Int32", HookStatus.Wired, "the generator's own max rooms"),
            F("Rooms", "DungeonGenerator", "m_algorithm", "DungeonGenerator/Algorithm", HookStatus.Wired, "only the Dungeon algorithm is sized"),

            // Full reset
            M("FullReset", "DungeonGenerator", "Generate", "ZoneSystem/SpawnMode", HookStatus.Wired, "generate a wiped interior again in ghost mode"),
            F("FullReset", "DungeonGenerator", "m_zoneSize", "Vector3", HookStatus.Wired, "the interior volume"),
            M("FullReset", "ZNetView", "StartGhostInit", "", HookStatus.Wired, "ghost spawning as ZoneSystem does"),
            M("FullReset", "ZNetView", "FinishGhostInit", "", HookStatus.Wired, "ghost spawning as ZoneSystem does"),
            M("FullReset", "ZoneSystem", "GetZonePos", "Vector2s", HookStatus.Wired, "the interior's zone center"),

            // Block surface regrowth
            M("Surface", "ZoneSystem", "PlaceVegetation", "Vector2s,Vector3,Transform,Heightmap,List`1<ZoneSystem/ClearArea>,ZoneSystem/SpawnMode,List`1<GameObject>", HookStatus.Wired, "replay a generated zone's vegetation in ghost mode"),
            M("Surface", "ZoneSystem", "IsZoneGenerated", "Vector2s", HookStatus.Wired, "only generated zones are reset"),
            F("Surface", "ZoneSystem", "m_zones", "Dictionary`2<Vector2s,ZoneSystem/ZoneData>", HookStatus.Wired, "a loaded zone's own terrain"),
            F("Surface", "ZoneSystem", "m_zonePrefab", "GameObject", HookStatus.Wired, "terrain for a zone no one has loaded on the server"),
            F("Surface", "ZoneSystem", "m_locationInstances", "Dictionary`2<Vector2s,ZoneSystem/LocationInstance>", HookStatus.Wired, "location clear areas and exteriors"),
            M("Surface", "HeightmapBuilder", "IsTerrainReady", "Vector3,Int32,Single,Boolean,WorldGenerator", HookStatus.Wired, "wait for a zone's terrain"),
            F("Surface", "ZNetScene", "m_instances", "Dictionary`2<ZDO,ZNetView>", HookStatus.Wired, "loaded objects stand aside during the replay"),
            F("Surface", "TreeBase", "m_stubPrefab", "GameObject", HookStatus.Wired, "clear a stump where a tree returns"),
            F("Surface", "Destructible", "m_spawnWhenDestroyed", "GameObject", HookStatus.Wired, "a partly mined rock is the same rock"),

            // Admin commands
            M("Commands", "ZNet", "RPC_Kick", "ZRpc,String", HookStatus.Wired, "kick fallback: delve-* words from a remote admin"),
            M("Commands", "ZNet", "Kick", "String", HookStatus.Wired, "kick fallback: the host's or single player's own kick"),
            M("Commands", "ZNet", "RemotePrint", "ZRpc,String", HookStatus.Wired, "reply in the admin's console"),

            // Engine and ownership facts
            M("Engine", "EnvMan", "GetDay", "Double", HookStatus.Pending, "in-game day for clocks"),
            M("Engine", "ZNet", "GetTimeSeconds", "", HookStatus.Wired, "world time for fractional days and dawn"),
            F("Engine", "EnvMan", "m_dayLengthSec", "Int64", HookStatus.Wired, "day length for the world day"),
            M("Engine", "SaveSystem", "GetWorldsSaveRootPath", "FileHelpers/FileSource", HookStatus.Wired, "sidecar folder worlds_local"),
            M("Engine", "ZDOMan", "FindSectorObjects", "Vector2s,SimulationDistance,List`1<ZDO>,List`1<ZDO>", HookStatus.Wired, "objects near a site for clearance and bases"),
            F("Engine", "PrivateArea", "m_radius", "Single", HookStatus.Wired, "ward radius for the base guard"),
            F("Engine", "EffectArea", "m_type", "EffectArea/Type", HookStatus.Wired, "player base areas for the base guard"),
            F("Engine", "ZDOVars", "s_enabled", "Int32", HookStatus.Wired, "a disabled ward does not guard"),
            M("Engine", "ZoneSystem", "GetZone", "Vector3", HookStatus.Wired, "visit zones and nearby objects"),
            M("Engine", "ZNetScene", "InActiveArea", "Vector3,Vector3", HookStatus.Wired, "held rule"),
            M("Engine", "ZDOMan", "DestroyZDO", "ZDO", HookStatus.Wired, "remove a damaged object"),
            M("Engine", "ZDOMan", "CreateNewZDO", "Vector3,Int32", HookStatus.Wired, "create a restored object"),

            // Chest reset
            M("Chests", "ZDO", "Deserialize", "ZPackage", HookStatus.Wired, "openings and first sight"),
            M("Chests", "Container", "SetInUse", "Boolean", HookStatus.Wired, "the host's own chest opening and closing"),
            M("Chests", "Container", "Save", "", HookStatus.Wired, "the host's own chest emptying"),
            F("Chests", "Container", "m_defaultItems", "DropTable", HookStatus.Wired, "a loot chest has a loot table"),
            F("Chests", "Container", "m_width", "Int32", HookStatus.Wired, "refill inventory size"),
            F("Chests", "Container", "m_height", "Int32", HookStatus.Wired, "refill inventory size"),
            M("Chests", "DropTable", "GetDropListItems", "", HookStatus.Wired, "roll the chest's own loot table"),
            M("Chests", "Inventory", "Save", "ZPackage", HookStatus.Wired, "write the fresh roll as the game does"),
            F("Chests", "ZDOVars", "s_items", "Int32", HookStatus.Wired, "chest inventory"),
            F("Chests", "ZDOVars", "s_inUse", "Int32", HookStatus.Wired, "chest open"),
            F("Chests", "ZDOVars", "s_creator", "Int32", HookStatus.Wired, "player-built objects"),

            // Resource picks
            F("Resources", "ZDOVars", "s_picked", "Int32", HookStatus.Wired, "unpick black cores and Morkhalla eyes"),
            F("Resources", "ZDOVars", "s_pickedTime", "Int32", HookStatus.Wired, "clear the picked time with the mark"),
            F("Resources", "ZDOVars", "s_roomData", "Int32", HookStatus.Wired, "the Queen's room from the generator's saved rooms"),
            F("Resources", "ZDOVars", "s_state", "Int32", HookStatus.Wired, "close the citadel's sealed door"),
            F("Resources", "ZDOVars", "s_location", "Int32", HookStatus.Wired, "find the Deep North boss room by its location proxy (Kall's return)"),
            F("Resources", "ZDOVars", "s_dead", "Int32", HookStatus.Wired, "a flametal spire that is leaving"),

            // Biome entry notices
            M("Resources", "WorldGenerator", "GetBiome", "Vector3", HookStatus.Wired, "biome entry notices"),

            // Creature respawn
            F("Respawn", "CreatureSpawner", "m_respawnTimeMinuts", "Single", HookStatus.Wired, "arm a one-shot spawner"),
            M("Respawn", "CreatureSpawner", "HasSpawned", "", HookStatus.Wired, "only spawners that spawned before"),
            M("Respawn", "CreatureSpawner", "Awake", "", HookStatus.Wired, "arm on load (Elite Creatures Reborn hook)"),
            M("Respawn", "CreatureSpawner", "Spawn", "", HookStatus.Wired, "arm after the first spawn"),
            M("Respawn", "ZDO", "GetConnection", "", HookStatus.Wired, "spawned state and the creature it points to (server reset)"),
            F("Respawn", "ZDOVars", "s_aliveTime", "Int32", HookStatus.Wired, "last time the spawner's creature lived (server reset)"),
            F("Respawn", "ZDOVars", "s_spawnTime", "Int32", HookStatus.Pending, "spawned state (server reset)"),
        });

        /// <summary>
        /// The getter builds a new deferred Where query over All on each access, so the filter runs
        /// again on every enumeration and keeps All's order; the source array never changes, so
        /// every enumeration yields the same entries.
        /// </summary>
        public static IEnumerable<HookTarget> Wired => All.Where(t => t.Status == HookStatus.Wired);
    }
}
