using System;
using System.Collections.Generic;
using System.IO;
using ZalraRia.Delve.Data;
using ZalraRia.Delve.Engine;
using UnityEngine;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// Every dungeon generator prefab, read once when the player's prefabs exist.
    /// Dungeon interiors are placed high in the sky, so "Delve does not act down
    /// there" cannot be a question about an indoor floor: it is a question about which
    /// dungeon the spot lies in.
    /// </summary>
    public static class DelveDungeonIndex
    {
        /// <summary>Every point at or above this height lies in a dungeon interior.</summary>
        public const float InteriorHeight = 3000f;

        private static readonly Dictionary<int, string> generatorNames = new Dictionary<int, string>();
        private static readonly List<(ZDO Zdo, string Name)> generators = new List<(ZDO, string)>();
        private static DungeonsFile modes = DungeonsFile.Empty;
        private static DateTime modesStamp = DateTime.MinValue;

        /// <summary>
        /// The hand-written modes file: generator name to mode, beside the imported files.
        /// It is read again only when the file has changed under it.
        /// </summary>
        public static string ModesPath
        {
            get { return Path.Combine(DelveImport.DataDirectory, "Delve.Dungeons.yml"); }
        }
        /// <summary>
        /// -1 never equals a frame count, so the first Generators call always rebuilds.
        /// </summary>
        private static int builtFrame = -1;

        /// <summary>Reads the generator prefabs. Runs where they exist.</summary>
        public static void Index()
        {
            generatorNames.Clear();
            generators.Clear();
            // The cached list is reset with the names, so the next Generators call gathers again
            // against the new index.
            builtFrame = -1;
            if (ZNetScene.instance == null) return;

            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;
                if (prefab.GetComponent<DungeonGenerator>() == null) continue;

                generatorNames[prefab.name.GetStableHashCode()] = prefab.name;
            }
        }

        /// <summary>
        /// Adds every known generator prefab that the modes file does not list yet,
        /// for admins deciding which dungeons Delve may act in.
        /// A file with errors is left untouched.
        /// </summary>
        public static void ListAll()
        {
            try
            {
                string path = ModesPath;
                var file = File.Exists(path) ? DungeonsFile.Parse(File.ReadAllText(path)) : DungeonsFile.Empty;
                // A file with parse errors is left alone, so a hand edit with mistakes is not
                // overwritten.
                if (file.Errors.Count > 0) return;

                var merged = DungeonsFile.WithMissing(file.Modes, generatorNames.Values);
                // A null merge means nothing is missing, so the file is not rewritten.
                if (merged == null) return;

                Directory.CreateDirectory(DelveImport.DataDirectory);
                File.WriteAllText(path, DungeonsFile.Write(merged));
                // The count is how many entries the merge added beyond the modes already listed.
                Plugin.Log?.Info(
                    "Delve Delve.Dungeons.yml: listed " + (merged.Count - file.Modes.Count) + " more dungeon types.");
            }
            catch (Exception exception)
            {
                Plugin.Log?.Warning("Delve Delve.Dungeons.yml not updated: " + exception.GetType().Name
                    + ": " + exception.Message);
            }
        }

        /// <summary>True for a dungeon generator prefab.</summary>
        public static bool IsGenerator(int prefab) { return generatorNames.ContainsKey(prefab); }

        /// <summary>The name of a generator prefab, or null.</summary>
        public static string NameOf(int prefab)
        {
            return generatorNames.TryGetValue(prefab, out string name) ? name : null;
        }

        /// <summary>Every dungeon generator placed in the world, as last gathered by Generators.</summary>
        internal static IReadOnlyList<(ZDO Zdo, string Name)> KnownGenerators { get { return generators; } }

        public static IReadOnlyList<(ZDO Zdo, string Name)> Generators()
        {
            // The world scan runs at most once a frame; without a ZDOMan the list gathered last is
            // returned.
            if (builtFrame == UnityEngine.Time.frameCount || ZDOMan.instance == null) return generators;
            builtFrame = UnityEngine.Time.frameCount;

            generators.Clear();
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                if (!generatorNames.TryGetValue(zdo.GetPrefab(), out string name)) continue;
                generators.Add((zdo, name));
            }
            return generators;
        }

        /// <summary>The generator whose place a point is in, or null above ground.</summary>
        public static (ZDO Zdo, string Name)? GeneratorOf(Vector3 point)
        {
            // Below InteriorHeight the point is on the surface, so no dungeon applies.
            if (point.y < InteriorHeight) return null;

            (ZDO Zdo, string Name)? best = null;
            // Only generators closer than 300 units across and within 500 in height count; the
            // nearest across wins.
            float bestDistance = 300f;
            foreach (var generator in Generators())
            {
                var spot = generator.Zdo.GetPosition();
                float across = new Vector2(spot.x - point.x, spot.z - point.z).magnitude;
                if (across >= bestDistance || Mathf.Abs(spot.y - point.y) >= 500f) continue;
                best = generator;
                bestDistance = across;
            }
            return best;
        }

        /// <summary>The mode a named dungeon is under, from Delve.Dungeons.yml.</summary>
        public static DungeonMode ModeOf(string generator)
        {
            try
            {
                string path = ModesPath;
                var stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
                // The file is parsed again only when its write time changes; a missing file reads
                // as MinValue and gives empty modes.
                if (stamp != modesStamp)
                {
                    // The stamp is stored before parsing, so a file that fails to read is not
                    // retried until it changes again.
                    modesStamp = stamp;
                    modes = stamp == DateTime.MinValue ? DungeonsFile.Empty : DungeonsFile.Parse(File.ReadAllText(path));
                    foreach (string error in modes.Errors)
                        Plugin.Log?.Warning("Delve Delve.Dungeons.yml: " + error);
                }
            }
            catch (Exception exception)
            {
                Plugin.Log?.Warning("Delve Delve.Dungeons.yml unreadable: " + exception.GetType().Name
                    + "; keeping the modes read before.");
            }

            // Any read failure keeps the last parsed modes.
            return modes.ModeOf(generator);
        }

        /// <summary>True where Delve may act: on the surface, or where the dungeon's mode allows the kind.</summary>
        public static bool Allows(Vector3 point, DelveKind kind)
        {
            var generator = GeneratorOf(point);
            // A point with no generator, on the surface or beyond reach of one, is always allowed.
            return generator == null || DungeonModes.Allows(ModeOf(generator.Value.Name), kind);
        }

        /// <summary>Forgets the index.</summary>
        public static void Clear()
        {
            // The modes file cache is kept, since it depends only on the file.
            generatorNames.Clear();
            generators.Clear();
            builtFrame = -1;
        }
    }
}
