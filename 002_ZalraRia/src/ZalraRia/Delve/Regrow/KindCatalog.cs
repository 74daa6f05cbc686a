using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Regrow
{
    /// How a depleted piece goes back.
    public enum RestoreStyle
    {
        /// a whole piece is spawned in its place
        Respawn,

        /// the piece itself is set back to unpicked
        Unpick
    }

    /// One kind of regrowing thing: its generator, whole and damaged prefabs, biome, ranges and the bookkeeping keys its effect keeps.
    public sealed class KindInfo
    {
        internal KindInfo(DelveKind kind, string generator, string[] whole, string[] damagedSuffixes,
            string biome, bool drifts, float entranceRadius, float insideRadius,
            string spotsKey, string visitKey, string[] unpick = null)
        {
            this.Kind = kind;
            this.Generator = generator;
            this.Whole = Array.AsReadOnly(whole);
            this.DamagedSuffixes = Array.AsReadOnly(damagedSuffixes);
            this.Biome = biome;
            this.Drifts = drifts;
            this.EntranceRadius = entranceRadius;
            this.InsideRadius = insideRadius;
            this.RestockRegenSpotsKey = spotsKey;
            this.RestockRegenVisitKey = visitKey;
            this.UnpickPrefabs = new HashSet<string>(unpick ?? Array.Empty<string>(), StringComparer.Ordinal);
            // Unpick only when every whole prefab is in the unpick set and there is at least one;
            // a mixed kind counts as respawn here, while StyleOf decides per prefab.
            this.Style = this.UnpickPrefabs.Count == whole.Length && whole.Length > 0
                ? RestoreStyle.Unpick
                : RestoreStyle.Respawn;
        }

        public DelveKind Kind { get; }

        /// the dungeon generator's name, null for kinds out in the world
        public string Generator { get; }

        /// an empty place holds one of these
        public IReadOnlyList<string> Whole { get; }

        /// each of these, after a whole prefab's name, is a damaged version of it
        public IReadOnlyList<string> DamagedSuffixes { get; }

        /// the biome the kind grows in, for kinds out in the world
        public string Biome { get; }

        /// whether its pieces drift, so that any chunk hit keeps a piece from counting as whole
        public bool Drifts { get; }

        /// horizontal range from an entrance, level with it
        public float EntranceRadius { get; }

        /// horizontal range inside, where any piece may lie
        public float InsideRadius { get; }

        /// Unpick when every whole prefab of this kind is one that is unpicked; otherwise respawn.
        public RestoreStyle Style { get; }

        /// <summary>
        /// These keys are null for kinds out in the world.
        /// </summary>
        public string RestockRegenSpotsKey { get; }
        public string RestockRegenVisitKey { get; }
        internal HashSet<string> UnpickPrefabs { get; }
    }

    /// <summary>The fixed catalog of regrowing kinds, and the lookup from a found prefab to its whole prefab and kind.</summary>
    public static class KindCatalog
    {
        private static readonly string[] None = Array.Empty<string>();

        private static readonly KindInfo[] Kinds =
        {
            new KindInfo(DelveKind.MudPiles, "DG_SunkenCrypt",
                new[] {"mudpile2", "mudpile"}, new[] {"_frac"}, null, false, 30f, 200f,
                "restockregen_mudspots", "restockregen_lastvisit", null),
            new KindInfo(DelveKind.FrostCaveCrystals, "DG_Cave",
                new[] {"Pickable_MountainCaveCrystal"}, None, null, false, 50f, 200f,
                "restockregen_crystalspots", "restockregen_cavevisit", null),
            new KindInfo(DelveKind.BlackCores, "DG_DvergrTown",
                new[] {"Pickable_BlackCoreStand"}, None, null, false, 50f, 200f,
                "restockregen_corespots", "restockregen_minevisit", new[]
                {
                    "Pickable_BlackCoreStand"
                }),
            new KindInfo(DelveKind.Morkhalla, "DG_MorkHalla",
            // the eyes, the rubble, the treasure and the black ice; only the eyes are unpicked
            new[]
            {
                "Morkhalla_Eye1", "Morkhalla_Eye2", "Morkhalla_Eye3", "Morkhalla_Eye4",
                "Morkhalla_Eye5_gemstone", "Morkhalla_Eye6_gemstone", "Morkhalla_Eye7_gemstone",
                "Morkhalla_Rubble1", "Morkhalla_Rubble2", "Morkhalla_Rubble3", "Morkhalla_Rubble4",
                "Pickable_MorkHallaTreasure", "BlackIce_Start"
            }, None, null, false, 50f, 200f, "restockregen_morkspots", "restockregen_morkvisit",
                new[]
                {
                    "Morkhalla_Eye1", "Morkhalla_Eye2", "Morkhalla_Eye3", "Morkhalla_Eye4",
                    "Morkhalla_Eye5_gemstone", "Morkhalla_Eye6_gemstone", "Morkhalla_Eye7_gemstone"
                }),

            new KindInfo(DelveKind.Hole, "DG_Hole",
                new[] {"elaking_trashpile", "Spawner_Hole", "Spawner_Hole_double"}, None, null, false, 40f, 150f,
                "restockregen_holespots", "restockregen_holevisit", null),
            new KindInfo(DelveKind.AncientArmor, null,
                new[] {"giant_helmet1", "giant_helmet2", "giant_sword1", "giant_sword2"},
                new[] {"_destruction"}, "Mistlands", false, 0f, 0f,
                null, null, null),
            new KindInfo(DelveKind.Obsidian, null, new[] {"MineRock_Obsidian"}, None, "Mountain", false, 0f, 0f,
                null, null, null),
            new KindInfo(DelveKind.Flametal, null, new[] {"LeviathanLava"}, None, "AshLands", true, 0f, 0f,
                null, null, null),
            new KindInfo(DelveKind.Ice, null, new[] {"IcePond_rock", "IceShore_1"}, new[] {"_frac"}, "DeepNorth",
                false, 0f, 0f, null, null, null),
            new KindInfo(DelveKind.Queen, "DG_DvergrBoss",
            // the eggs and the creep blocks
            new[] {"SeekerEgg", "blackmarble_creep_4x1x1", "blackmarble_creep_4x2x1",
                "blackmarble_creep_stair", "blackmarble_creep_slope_inverted_1x1x2",
                "blackmarble_creep_slope_inverted_2x2x1"},
                None, null, false, 30f, 150f,
                "restockregen_citadelspots", "restockregen_citadelvisit", null)
        };

        /// <summary>Every kind the catalog tracks.</summary>
        public static IReadOnlyList<KindInfo> All { get; } = Array.AsReadOnly(Kinds);

        /// <summary>The entry for a kind; a kind without one is turned away.</summary>
        public static KindInfo Of(DelveKind kind)
        {
            return Kinds.FirstOrDefault(k => k.Kind == kind)
                ?? throw new ArgumentException(kind + " has no regrow catalog entry.", nameof(kind));
        }

        /// <summary>
        /// Built once on first lookup and shared after that; the catalog is fixed, so the map never
        /// changes.
        /// </summary>
        private static readonly Lazy<Dictionary<string, (string Whole, KindInfo Kind)>> byPrefab =
            new Lazy<Dictionary<string, (string Whole, KindInfo Kind)>>(() =>
            {
                var map = new Dictionary<string, (string Whole, KindInfo Kind)>(StringComparer.Ordinal);
                foreach (KindInfo kind in Kinds)
                {
                    foreach (string w in kind.Whole)
                    {
                        // A name repeated across kinds keeps the later kind, since entries are
                        // overwritten in catalog order.
                        map[w] = (w, kind);
                        foreach (string s in kind.DamagedSuffixes)
                        {
                            // Damaged names map back to their whole prefab, such as mudpile2_frac
                            // to mudpile2.
                            map[w + s] = (w, kind);
                        }
                    }
                }

                return map;
            });

        /// <summary>Which whole prefab a found piece is, damaged or not; null for anything the catalog does not track.</summary>
        public static string WholeOf(string prefab)
        {
            return prefab != null && byPrefab.Value.TryGetValue(prefab, out var hit) ? hit.Whole : null;
        }

        public static DelveKind? KindOf(string prefab)
        {
            return prefab != null && byPrefab.Value.TryGetValue(prefab, out var hit) ? hit.Kind.Kind : null;
        }

        /// <summary>How a piece tracked here goes back. A prefab the catalog does not track throws rather than guess.</summary>
        public static RestoreStyle StyleOf(string prefab)
        {
            if (prefab == null || !byPrefab.Value.TryGetValue(prefab, out var hit))
            {
                throw new ArgumentException(prefab + " is not tracked by Delve.", nameof(prefab));
            }

            // The style is taken per whole prefab, so Morkhalla's eyes are unpicked while its
            // rubble and treasure respawn.
            return hit.Kind.UnpickPrefabs.Contains(hit.Whole) ? RestoreStyle.Unpick : RestoreStyle.Respawn;
        }

        /// <summary>The citadel's boss, boss room, door and where the boss stands.</summary>
        public static class Citadel
        {
            public const string Boss = "SeekerQueen";
            public const string BossRoom = "dvergr_new_bossroom_ENTRANCE02"; 

            /// the door to the queen's room
            public const string Door = "dungeon_queen_door";

            /// where the boss stands, relative to its room
            public static readonly Vec3 BossOffset = new Vec3(2f, -24f, 0f);
            public const float BossYaw = 270f;
        }
    }
}
