/*
 * Result categories for a regenerate request, and the scopes a setting can belong to.
 */
namespace ZalraRia.Delve.Config
{
    public enum RegenerateVerdict
    {
        Allowed,
        NotAdmin,
        CheatOff,
        CheatLocked
    }

    public enum SettingScope
    {
        Local,
        ServerAuthoritative,
        Cheat
    }
}
