using System;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Rooms;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// What the settings and Delve.Rooms.yml say for a generator, which is matched by its prefab name.
/// </summary>
public static class DelveRooms
{
    public const string FileName = "Delve.Rooms.yml";

    private static RoomsFile File()
    {
        try
        {
            string path = System.IO.Path.Combine(DelveImport.DataDirectory, FileName);
            // A missing file reads as empty. Its old stamp stays, so a file that comes back with
            // the same write time is not parsed again.
            if (!System.IO.File.Exists(path))
                return file = RoomsFile.Empty;
            DateTime stamp = System.IO.File.GetLastWriteTimeUtc(path);
            // The file is parsed again only when its write time changes. Otherwise the last result
            // is reused on every lookup.
            if (stamp == fileStamp)
                return file;
            file = RoomsFile.Parse(System.IO.File.ReadAllText(path));
            // Taken after the read, so a failed read is tried again on the next lookup.
            fileStamp = stamp;
            foreach (string error in file.Errors)
                Plugin.Log?.Warning($"{FileName} {error}");
            // A fresh parse allows unknown entries to be reported again.
            reported = false;
            return file;
        }
        catch (System.IO.IOException ex)
        {
            Plugin.Log?.Warning($"{FileName} unreadable: {ex.Message}");
            // On a read error, the last parsed content stays in use.
            return file;
        }
    }
    private static RoomsFile file = RoomsFile.Empty;
    private static DateTime fileStamp = DateTime.MinValue;

    /// <summary>
    /// Returns null when settings are not loaded or the rooms module is off, and the generator then
    /// keeps its own counts.
    /// </summary>
    public static RoomCounts? For(string generator)
    {
        DelveConfig? config = Plugin.Settings;
        if (config is null || !DelveModules.Active(DelveModule.Rooms))
            return null;
        RoomSettings cfg = new(
            config.Get(DelveSettings.Rooms.Enabled),
            config.Get(DelveSettings.Rooms.MinRooms),
            config.Get(DelveSettings.Rooms.MaxRooms),
            new RoomOverride(config.Get(DelveSettings.Rooms.ForestCryptOverride), config.Get(DelveSettings.Rooms.ForestCryptMin), config.Get(DelveSettings.Rooms.ForestCryptMax)),
            new RoomOverride(config.Get(DelveSettings.Rooms.SunkenCryptOverride), config.Get(DelveSettings.Rooms.SunkenCryptMin), config.Get(DelveSettings.Rooms.SunkenCryptMax)),
            new RoomOverride(config.Get(DelveSettings.Rooms.CaveOverride), config.Get(DelveSettings.Rooms.CaveMin), config.Get(DelveSettings.Rooms.CaveMax)));

        return RoomRules.Effective(generator, cfg, File());
    }

    private static bool reported;

    /// <summary>Once per load, naming anything in Delve.Rooms.yml the game does not know.</summary>
    public static void ReportUnknown()
    {
        if (reported || ZNetScene.instance == null)
            return;
        // Read first, since a fresh parse clears the flag; the flag is set before the scan, so a
        // failure partway through still does not report twice.
        RoomsFile rooms = File();
        reported = true;
        var known = new System.Collections.Generic.List<string>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null && prefab.GetComponent<DungeonGenerator>() != null)
                known.Add(prefab.name);
        foreach (string line in RoomRules.Unknown(rooms, known))
            Plugin.Log?.Info($"{FileName}: {line} is not a dungeon generator in this game; ignored.");
    }

    public static void Reset()
    {
        file = RoomsFile.Empty;
        fileStamp = DateTime.MinValue;
        reported = false;
    }
}

/// <summary>
/// One dungeon, one build. The generator's room counts are set before it places its rooms and put back afterwards; any failure
/// here leaves its own counts standing.
/// </summary>
[UsedImplicitly]
[HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.GenerateRooms))]
public static class GenerateRoomsPatch
{
    [UsedImplicitly]
    private static void Prefix(DungeonGenerator __instance, out (int min, int max)? __state)
    {
        // A null state tells the finalizer there is nothing to restore.
        __state = null;
        try
        {
            // Only the Dungeon algorithm uses these counts, so other layouts are left alone.
            if (__instance == null || __instance.m_algorithm != DungeonGenerator.Algorithm.Dungeon)
                return;
            RoomCounts? chosen = DelveRooms.For(Utils.GetPrefabName(__instance.gameObject));
            if (chosen is null)
                return;
            // Saved before overwriting, so the finalizer can restore the prefab's counts even when
            // generation throws.
            __state = (__instance.m_minRooms, __instance.m_maxRooms);
            __instance.m_minRooms = chosen.Value.Min;
            __instance.m_maxRooms = chosen.Value.Max;
        }
        catch (Exception ex)
        {
            Plugin.Log?.Warning($"Room counts skipped: {ex.GetType().Name}: {ex.Message}");
        }
    }

    [UsedImplicitly]
    private static void Finalizer(DungeonGenerator __instance, (int min, int max)? __state)
    {
        // A finalizer runs whether or not generation threw, so the shared generator's counts never
        // keep the override.
        if (__state is null || __instance == null)
            return;
        __instance.m_minRooms = __state.Value.min;
        __instance.m_maxRooms = __state.Value.max;
    }
}
