/*
 * The possible results of a full-reset check, and whether a wipe keeps or removes an object.
 */
namespace ZalraRia.Delve.Reset
{
    public enum FullResetOutcome
    {
        FirstSight,
        Waiting,
        PlayerInside,
        Tombstone,
        Built,
        PlayerBase,
        Reset
    }

    public enum WipeAction
    {
        Keep,
        Remove
    }
}
