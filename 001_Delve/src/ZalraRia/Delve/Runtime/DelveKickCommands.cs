using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Commands;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace ZalraRia.Delve.Runtime;

/// <summary>
/// Delve's admin commands, typed through the game's own kick command.
/// </summary>
public static class DelveKickCommands
{
    private static bool Enabled =>
        Plugin.Ready && Plugin.Settings != null &&
        Plugin.Settings.Get<bool>(DelveSettings.General.KickCommandFallback) &&
        DelveModules.ProductActive(out _);

    /// <summary>
    /// One command, one outcome. The replies are returned, in order, rather than printed, so the
    /// remote and the host's own console can put them wherever that console is looking.
    /// </summary>
    public static IReadOnlyList<string> Run(
        DelveCommand command,
        bool isAdmin,
        bool cheatLockedForCaller,
        string caller,
        Vector3 position = default,
        long callerUid = 0,
        Action<string>? print = null)
    {
        DelveEngine? engine = Plugin.Engine;
        DelveConfig? settings = Plugin.Settings;

        if (!isAdmin)
        {
            // Non-admins get only the refusal reply, and their command is never logged.
            return [DelveCommands.Reply(RegenerateVerdict.NotAdmin, [])];
        }
        Plugin.Log?.Info($"Delve admin command from {caller}: {command.Verb}" +
                         (command.Kinds.Count > 0 ? " " + string.Join(",", command.Kinds) : ""));

        switch (command.Verb)
        {
            case CommandVerb.Status:
                return [.. engine?.StatusLines() ?? ["Delve status: not started."]];

            case CommandVerb.Regenerate:
                if (engine == null || settings == null || !engine.Running)
                {
                    return ["Delve: the regeneration engine is not running on this server."];
                }

                RegenerateVerdict granted = settings.RegenerateFor(true, cheatLockedForCaller);
                if (granted == RegenerateVerdict.Allowed)
                {
                    // A forced regeneration marks the blocked cheat option as used in the local
                    // scope.
                    CyribexBlockedOptions.TryUse(
                        "com.cyribex.delve", DelveSettings.Cheats.RegenerateWithoutWaiting.Id, ConfigScope.Local);
                }

                bool skipDelay = DelveCommands.Mode(granted) == RegenerateMode.SkipDelay;
                // Regenerate the kinds this world is running. A core kind
                // the world switched off is left switched off; naming one is
                // said, not silently done.
                IReadOnlyList<DelveKind> done = engine.Request(command.Kinds.Where(engine.Active), skipDelay);
                // Both the requested kinds and those actually done are passed, so a claim is
                // cleared only by what ran.
                engine.ConsiderClaimClear(command.Kinds, done, skipDelay);
                // An empty result means every named kind was switched off or stepped aside.
                return done.Count == 0
                    ? ["Delve: none of those kinds is on (switched off or stepped aside)."]
                    : [DelveCommands.Reply(granted, done)];
            
            case CommandVerb.Surface:
                return DelveSurface.Begin(position, command.Scope, callerUid, caller, print);

            case CommandVerb.Help:
            default:
                return [.. DelveCommands.Help()];
        }
    }

    /// <summary>
    /// A remotely typed <c>kick</c> that parses as a Delve command is run as one; anything else
    /// stays an ordinary kick.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_Kick))]
    private static class RemoteKick
    {
        private static bool Prefix(ZNet __instance, ZRpc rpc, string user)
        {
            // Anything that does not parse, or arrives while the fallback is disabled, returns
            // true so the original kick runs unchanged.
            DelveCommand? delve = DelveCommands.Parse(user);
            if (delve is null || !Enabled)
            {
                return true;
            }

            try
            {
                string host = rpc.GetSocket().GetHostName();
                // Admin rights come from the admin list matched against the socket's host name.
                bool admin = __instance.ListContainsId(__instance.m_adminList, host);
                // A caller whose access grant is not allowed is treated as cheat-locked when the
                // regeneration verdict is made.
                bool lockedOut = !CyribexMischief
                    .DecideForPeer(rpc, MischiefCategory.GrantAccess)
                    .Allowed;
                // The peer is the caller: the player's own name, their position for a
                // here-relative word, and the account notices go back to.
                ZNetPeer? peer = __instance.GetPeer(rpc);
                // Surface is relative to the caller's position, so without a peer there is nothing
                // to measure from.
                if (delve.Verb == CommandVerb.Surface && peer is null)
                {
                    __instance.RemotePrint(rpc, "Delve: the surface reset needs your position; join the world first.");
                    return false;
                }

                foreach (string line in Run(
                             delve, admin, lockedOut,
                             peer?.m_playerName ?? "?",
                             peer?.GetRefPos() ?? default,
                             peer?.m_uid ?? 0))
                {
                    // Each reply goes both to the remote console and as a notice to the player's
                    // account when a peer exists.
                    __instance.RemotePrint(rpc, line);
                    if (peer is not null)
                    {
                        DelveNotices.Tell(peer.m_uid, line);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.Error($"Delve admin command failed: {ex.GetType().Name}: {ex.Message}");
                // Errors are logged in full on the server; the caller only gets a pointer to the
                // log.
                __instance.RemotePrint(rpc, "Delve: the command failed, see the server log.");
            }
            // Returning false means the kick command itself never runs once it has been handled as
            // a Delve command.
            return false;
        }
    }

    /// <summary>
    /// The host's own console: "Console.instance" exists on the machine that runs the server, so the host's typed
    /// command needs no network and prints at once.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Kick))]
    private static class LocalKick
    {
        private static bool Prefix(ZNet __instance, string user)
        {
            // On a client the kick is sent to the server and handled there by RemoteKick.
            if (!__instance.IsServer())
            {
                return true;
            }

            DelveCommand? delve = DelveCommands.Parse(user);
            if (delve is null || !Enabled)
            {
                return true;
            }

            try
            {
                // The host has no peer, but is the administrator: their own position, falling back
                // to the server's reference position when there is no local player.
                Vector3 position = Player.m_localPlayer != null
                    ? Player.m_localPlayer.transform.position
                    : __instance.GetReferencePosition();
                foreach (string line in Run(
                             delve, isAdmin: true, cheatLockedForCaller: false, "the host",
                             position, ZNet.GetUID(),
                             line => { Console.instance?.Print(line); }))
                {
                    Console.instance?.Print(line);
                    DelveNotices.Tell(ZNet.GetUID(), line);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.Error($"Delve admin command failed: {ex.GetType().Name}: {ex.Message}");
            }
            // The original kick is skipped even after a failure, so a Delve command never kicks a
            // player by that name.
            return false;
        }
    }
}
