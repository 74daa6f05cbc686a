using System.Collections.Generic;
using ZalraRia.Delve.Surface;

namespace ZalraRia.Delve.Engine
{
    /// <summary>Facts about the world around a site that the guards weigh.</summary>
    public static class WorldRules
    {
        /// <summary>A player-built piece within the clearance of a point, on the ground and level with it.</summary>
        public static bool BuiltNear(Vec3 center, float clearance, IEnumerable<Vec3> built)
            => SurfaceRules.BuiltWithin(center, clearance, built);

        /// <summary>A peer other than the server owns the object and still has it in its active area.</summary>
        public static bool HeldByPlayer(bool hasOwner, bool ownedByServer, bool ownerPeerKnown, bool ownerInActiveArea)
            => hasOwner && !ownedByServer && ownerPeerKnown && ownerInActiveArea;
    }
}
