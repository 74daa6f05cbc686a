/*
 * How spawners are respawned, and what checking a single spawner decides.
 */
namespace ZalraRia.Delve.Respawn
{
    public enum RespawnApproach
    {
        ArmLocal,
        ServerReset
    }

    public enum SpawnerReset
    {
        Leave,
        Waiting,
        Blocked,
        Reset
    }
}
