using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// One identity for a Delve dungeon site, stored under the same key Crucible uses for it.
    /// </summary>
    public static class DelveSites
    {
        /// <summary>
        /// False when Crucible derives a different key for "delve" than the one hard-coded below.
        /// </summary>
        public static bool KeyMatchesCrucible => InstanceIdentity.KeyFor("delve") == "delve.instance";
        public static InstanceIdentityResult Ensure(ZDO site) => CyribexInstanceIdentity.Ensure(site, "delve.instance", false);
        /// <summary>
        /// A null site gives null instead of calling Crucible.
        /// </summary>
        public static InstanceToken? Read(ZDO site) => site is null ? null : CyribexInstanceIdentity.Read(site, "delve.instance");
    }
}
