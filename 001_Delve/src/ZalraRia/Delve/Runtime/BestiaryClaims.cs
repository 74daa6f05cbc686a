using System;
using ZalraRia.Delve.Config;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// When an encounter ends, this asks Bestiary's world service to clear the region claims made
/// on Delve's behalf. Nothing is cleared under Dry Run All or off the server.
/// </summary>
internal static class BestiaryClaims
{
    public static void ClearFinished()
    {
        // Dry Run All takes precedence over everything else, so claims stay even when running on
        // the server.
        if (Plugin.Settings != null && Plugin.Settings.Get<bool>(DelveSettings.General.DryRunAll))
        {
            Plugin.Log?.Info("Delve left Bestiary region claims in place (Dry Run All).");
            return;
        }

        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        try
        {
            // The capability is looked up by name and version at call time; if Bestiary is not
            // loaded or publishes another version, nothing is cleared.
            if (!ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve<Func<int>>(
                    "cyribex.bestiary.world",
                    Commands.BestiaryClaimReset.Version,
                    out var clearClaims)
                || clearClaims == null)
            {
                Plugin.Log?.Info("Delve region claims were not cleared: cyribex.bestiary.world is not published.");
                return;
            }

            var cleared = Commands.BestiaryClaimReset.Apply(clearClaims, true);
            Plugin.Log?.Info("Delve region claims cleared: " + cleared + ".");
        }
        catch (Exception ex)
        {
            Plugin.Log?.Warning("Delve could not clear Bestiary region claims: " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
