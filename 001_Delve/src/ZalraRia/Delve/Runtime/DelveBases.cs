using System.Collections.Generic;
using ZalraRia.Delve.Engine;
using UnityEngine;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// Every prefab that can claim land, read once when the player's prefabs exist.
    /// Built here because base detection asks the world a question and
    /// asking it from the engine would put the world inside it.
    /// </summary>
    public static class DelveBases
    {
        /// <summary>
        /// Keyed by the stable hash of the prefab name, because ZDOs store the prefab as that hash.
        /// </summary>
        private static readonly Dictionary<int, (float radius, bool activates)> areas =
            new Dictionary<int, (float radius, bool activates)>();
        /// <summary>
        /// The widest radius found, used to size the search in Near so no base that could reach the
        /// spot is left out.
        /// </summary>
        private static float largest;

        /// <summary>Reads the claiming prefabs. Runs where they exist.</summary>
        public static void Index()
        {
            areas.Clear();
            largest = 0f;
            if (ZNetScene.instance == null) return;

            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;

                float radius = 0f;
                bool activates = false;

                // Inactive children are included, so a ward switched off in the prefab is still
                // found.
                var priv = prefab.GetComponentInChildren<PrivateArea>(true);
                if (priv != null)
                {
                    radius = priv.m_radius;
                    // Only a PrivateArea makes a prefab need switching on; a prefab with only an
                    // effect area always counts.
                    activates = true;
                }

                foreach (var area in prefab.GetComponentsInChildren<EffectArea>(true))
                {
                    if ((area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                    var sphere = area.GetComponent<SphereCollider>();
                    if (sphere == null) continue;

                    // Only the x scale is used, which assumes uniform scale; for example a radius
                    // of 10 at scale 2 gives 20.
                    float scale = area.transform.lossyScale.x;
                    // The larger of the ward radius and every player-base sphere wins.
                    radius = Mathf.Max(radius, sphere.radius * scale);
                }

                // A prefab with no positive radius cannot claim land and is left out.
                if (radius <= 0f) continue;

                areas[prefab.name.GetStableHashCode()] = (radius, activates);
                largest = Mathf.Max(largest, radius);
            }
        }

        /// <summary>Drops the index.</summary>
        public static void Clear()
        {
            areas.Clear();
            largest = 0f;
        }

        /// <summary>Every placed base that could reach the spot.</summary>
        public static List<Area> Near(Vector3 spot)
        {
            var bases = new List<Area>();
            if (areas.Count == 0 || ZDOMan.instance == null) return bases;

            // The 8 extra units widen the search beyond the largest radius.
            foreach (ZDO zdo in DelveWorld.ObjectsNear(spot, largest + 8f))
            {
                if (!areas.TryGetValue(zdo.GetPrefab(), out var area)) continue;
                // A creator of 0 marks an object no player placed, so it cannot be a base.
                if (zdo.GetLong(ZDOVars.s_creator) == 0L) continue;

                // A ward counts only while it is switched on.
                if (area.activates && !zdo.GetBool(ZDOVars.s_enabled, false)) continue;

                bases.Add(new Area(DelveWorld.ToVec(zdo.GetPosition()), area.radius));
            }

            return bases;
        }
    }
}
