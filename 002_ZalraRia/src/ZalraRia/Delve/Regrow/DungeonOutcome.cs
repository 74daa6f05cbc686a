/*
 * The possible results of checking one dungeon for regeneration.
 */
namespace ZalraRia.Delve.Regrow
{
    public enum DungeonOutcome
    {
        FirstSight,
        BossAlive,
        NoBossPlace,
        Waiting,
        NothingTaken,
        Occupied,
        Regenerate
    }
}
