/*
 * Enums for an integration hook's wiring status, its kind, and its module.
 */
namespace ZalraRia.Delve.Integration
{
    public enum HookStatus { Wired, Pending }
    public enum HookKind { Method, Field }
    public enum DelveModule { Rooms, FullReset, Chests, Resources, Respawn }
}
