using System;
using System.Collections.Generic;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Regrow;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// Server-authoritative view of the world, wrapping Valheim's ZDO API: spawning objects, the
/// players present, and the objects near a spot.
/// </summary>
public static class DelveWorld
{
    public static Vec3 ToVec(Vector3 v) => new(v.x, v.y, v.z);

    public static Vector3 ToVector(Vec3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Creates a ZDO for a prefab, carrying the prefab's network settings so that it replicates
    /// as Valheim would spawn it.
    /// </summary>
    public static ZDO Create(int prefabHash, Vector3 position, Vector3 eulerRotation)
    {
        if (ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return null;
        }

        // Without a prefab carrying a ZNetView there are no network settings to copy, so no ZDO is
        // created and null is returned.
        var prefab = ZNetScene.instance.GetPrefab(prefabHash);
        var netView = prefab != null ? prefab.GetComponent<ZNetView>() : null;
        if (netView == null)
        {
            return null;
        }

        var zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
        // Persistence, type and distance are copied from the prefab's view; a ZDO left with
        // defaults would not replicate or save the way a normal spawn does.
        zdo.Persistent = netView.m_persistent;
        zdo.Type = netView.m_type;
        zdo.Distant = netView.m_distant;
        zdo.SetPrefab(prefabHash);
        zdo.SetRotation(Quaternion.Euler(eulerRotation));
        return zdo;
    }

    /// <summary>
    /// DestroyZDO refuses to destroy an object this server does not own, so ownership is taken first.
    /// </summary>
    public static void Remove(ZDO zdo)
    {
        if (zdo is null || ZDOMan.instance == null)
        {
            return;
        }

        // Taking ownership must come before the destroy, or the destroy is refused for objects a
        // client owns.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Whether a peer still owns the object and is close enough to it.
    /// </summary>
    public static bool HeldByPlayer(ZDO zdo)
    {
        if (zdo is null || ZNet.instance == null)
        {
            return false;
        }

        var owner = zdo.GetOwner();
        var hasOwner = zdo.HasOwner();
        var ownedByServer = owner == ZDOMan.GetSessionID();
        // With no owner, or the server as owner, no peer can hold the object, so the rule is asked
        // with both peer flags false.
        if (!hasOwner || ownedByServer)
        {
            return WorldRules.HeldByPlayer(hasOwner, ownedByServer, false, false);
        }

        var peer = ZNet.instance.GetPeer(owner);
        return WorldRules.HeldByPlayer(
            true, false,
            peer != null,
            peer != null && ZNetScene.InActiveArea(zdo.GetPosition(), peer.GetRefPos()));
    }

    public static List<DelvePlayer> Players()
    {
        var result = new List<DelvePlayer>();
        var zNet = ZNet.instance;
        if (zNet == null)
        {
            return result;
        }

        foreach (var peer in zNet.GetPeers())
        {
            if (peer != null && peer.IsReady())
            {
                result.Add(new DelvePlayer(peer.m_uid, peer.m_playerName ?? "", peer.GetRefPos(), peer));
            }
        }

        // On a listen server the host is not in the peer list, so the local player is added by
        // hand, with no peer attached.
        if (!zNet.IsDedicated() && Player.m_localPlayer != null)
        {
            result.Add(new DelvePlayer(
                ZNet.GetUID(),
                Player.m_localPlayer.GetPlayerName() ?? "",
                Player.m_localPlayer.transform.position,
                null));
        }

        return result;
    }

    /// <summary>
    /// Where players have built near a spot. An object counts when it carries a ZDO creator.
    /// A radius of zero disables the check outright, and the whole walk with it.
    /// </summary>
    public static List<Vec3> PlayerBuiltNear(Vector3 spot, float radius)
    {
        var result = new List<Vec3>();
        if (radius <= 0f || ZDOMan.instance == null)
        {
            return result;
        }

        foreach (var zdo in ObjectsNear(spot, radius))
        {
            var position = zdo.GetPosition();
            // A creator of zero marks an object nobody built, such as terrain or spawned
            // creatures.
            if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
            {
                continue;
            }

            // The sector search returns whole sectors, so each hit is checked again against the
            // radius on the ground plane, ignoring height.
            if (new Vector2(position.x - spot.x, position.z - spot.z).magnitude < radius)
            {
                result.Add(ToVec(position));
            }
        }

        return result;
    }

    // Reused across scans.
    private static readonly List<ZDO> nearby = new();

    public static List<ZDO> ObjectsNear(Vector3 spot, float radius)
    {
        nearby.Clear();
        if (ZDOMan.instance == null)
        {
            return new List<ZDO>();
        }

        // One sector per started 64 units of radius, at least one; a radius of 100 searches 2
        // sectors around the spot's zone.
        var sectors = Mathf.Max(1, Mathf.CeilToInt(radius / RegrowRules.ZoneSize));
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(spot), new SimulationDistance(sectors, 0, true), nearby, null);
        // A copy is returned because the shared buffer is cleared on the next scan.
        return new List<ZDO>(nearby);
    }
}
