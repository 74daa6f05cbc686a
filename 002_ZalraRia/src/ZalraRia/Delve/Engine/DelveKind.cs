/*
 * Shared engine enums: which clock measures delays, how dungeons are handled, why a guard blocks a
 * site, and every kind of site that regenerates.
 */
namespace ZalraRia.Delve.Engine
{
    public enum ClockKind
    {
        InGameDays,
        RealHours
    }

    public enum DungeonMode { Off, Resources, Full }

    public enum GuardResult
    {
        Clear,
        PlayerNear,
        Held,
        Built,
        PlayerBase
    }

    public enum DelveKind
    {
        FullReset,
        Chests,
        MudPiles,
        FrostCaveCrystals,
        BlackCores,
        Morkhalla,
        Hole,
        AncientArmor,
        Obsidian,
        Flametal,
        Ice,
        Queen,
        CampSpawners,
        DungeonSpawners,
        Kall
    }
}
