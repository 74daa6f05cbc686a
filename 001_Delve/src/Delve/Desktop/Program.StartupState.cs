/*
 * Holds the desktop program's startup state as static properties. Most of them can be set only
 * from inside Program, while Callback can be set anywhere in the assembly.
 */
namespace Delve.Desktop;

internal static partial class Program
{
    /// <summary>The <c>delve://</c> return that <c>--callback</c> hands to the running instance.</summary>
    internal static string? Callback { get; set; }

    internal static bool NativeSmokeMode { get; private set; }

    internal static bool UpdateRestarted { get; private set; }

    internal static bool UpdateRestartFailed { get; private set; }

    internal static bool NonAdminStartupFallback { get; private set; }

    internal static string? InitialDriveScan { get; private set; }

    internal static string InitialExclusions { get; private set; } = "";

    /// <summary>
    /// True only for exactly three characters: an ASCII letter, a colon, then a forward or back
    /// slash. So "C:\" and "d:/" pass, but "C:" and "C:\x" fail.
    /// </summary>
    internal static bool IsDriveRoot(string path)
        => path.Length == 3 && char.IsAsciiLetter(path[0]) && path[1] == ':'
           && path[2] is '/' or '\\';
}
