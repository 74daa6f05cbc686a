namespace ZalraRia.Delve.Config;

using System;

/// <summary>The cheat settings' effective values and the regenerate-now check.</summary>
public static class DelveCheats
{
    /// <summary>
    /// A cheat's effective value: its safe value while the cheat is locked,
    /// otherwise the given value normalized by the setting.
    /// </summary>
    public static T Effective<T>(DelveSetting<T> setting, bool locked, T value)
    {
        // Guarded before Scope is read, so a null setting throws ArgumentNullException, not a null
        // reference error.
        if (setting is null)
            throw new ArgumentNullException(nameof(setting));
        // Only cheat-scope settings have a safe value that applies while locked; any other scope
        // is rejected.
        if (setting.Scope != SettingScope.Cheat)
            throw new ArgumentException(setting.Id + " is not a cheat.", nameof(setting));
        // While locked the given value is ignored entirely, even if it matches the safe one.
        return locked ? setting.Safe : setting.Normalize(value);
    }

    /// <summary>Whether a regenerate-now command may run, and why not.</summary>
    public static RegenerateVerdict Regenerate(bool isAdmin, bool locked, bool cheatValue)
    {
        // Checked in this order, so a non-admin sees NotAdmin even when the cheat is also locked
        // or off.
        if (!isAdmin)
            return RegenerateVerdict.NotAdmin;
        if (locked)
            return RegenerateVerdict.CheatLocked;
        // Locked is passed as false because the locked case has returned above; the value is still
        // normalized by the setting.
        if (!Effective(DelveSettings.Cheats.RegenerateWithoutWaiting, false, cheatValue))
            return RegenerateVerdict.CheatOff;
        return RegenerateVerdict.Allowed;
    }
}
