/*
 * Enums for surface restoring: which classes a command covers, how an object is classed, and what
 * checking a spot found.
 */
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Surface
{
    public enum SurfaceScope
    {
        Resources,
        Nature,
        All
    }

    public enum SurfaceClass
    {
        None,
        Tree,
        Bush,
        Mineable,
        Pickable
    }

    public enum SurfaceSpot
    {
        Present,
        Base,
        Location,
        Player,
        Restore
    }
}
