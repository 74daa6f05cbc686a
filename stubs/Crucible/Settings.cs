// Stand-in for the maker's framework "Crucible" (ZalraRia.Cyribex.Crucible), its settings half:
// binding with scopes and the cheat lock, who is the authority, options a lock blocks, the mischief
// gate and batch amendments. On the server every value is its own; only on a client would the
// server's authority win. Only what the mod calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible
{
    public enum ConfigScope { Authoritative, Local, Cheat, ServerGameplay }

    public enum ConfigBlockReason { None, SaveNotReady, ServerOnly, NotRegistered }

    public enum ConfigValueSource { Local, ServerAuthority }

    public enum MischiefCategory { CheatOverride, GrantAccess, Utility }

    /// <summary>A condition that greys an option out, and why.</summary>
    public sealed class ConfigDependency
    {
        public ConfigDependency(Func<bool> condition, Func<string> reason, object extra) { }
    }

    public sealed class AuthorityDecision
    {
        internal AuthorityDecision(ConfigValueSource source) { Source = source; }

        public ConfigValueSource Source { get; }
    }

    public sealed class MischiefDecision
    {
        internal MischiefDecision(bool allowed) { Allowed = allowed; }

        public bool Allowed { get; }
    }

    public sealed class ConfigAmendResult
    {
        internal ConfigAmendResult(bool applied) { Applied = applied; }

        public bool Applied { get; }
    }

    public static class CyribexConfig
    {
        internal static readonly Dictionary<ConfigEntryBase, ConfigScope> Scopes = new Dictionary<ConfigEntryBase, ConfigScope>();

        public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, ConfigScope scope)
        {
            ConfigEntry<T> entry = file.Bind(new ConfigDefinition(section, key), defaultValue, description);
            Scopes[entry] = scope;
            return entry;
        }

        /// <summary>Hidden options are never drawn; they carry the "hidden" tag.</summary>
        public static ConfigEntry<T> BindHidden<T>(ConfigFile file, string section, string key, T defaultValue, string description, ConfigScope scope, AcceptableValueBase acceptable) =>
            Bind(file, section, key, defaultValue, new ConfigDescription(description, acceptable, "hidden"), scope);

        /// <summary>A cheat starts at its safe value and is locked wherever a server's authority decides it.</summary>
        public static ConfigEntry<T> BindCheat<T>(ConfigFile file, string section, string key, T safeValue, string description, MischiefCategory category, AcceptableValueBase acceptable) =>
            Bind(file, section, key, safeValue, new ConfigDescription(description, acceptable, category), ConfigScope.Cheat);

        /// <summary>The value in force here: the entry's own, as nothing is downloaded on the authority.</summary>
        public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T fallback, bool safe) =>
            entry != null ? entry.Value : fallback;

        /// <summary>Only the authority edits what it decides; local options are anyone's.</summary>
        public static bool CanEdit(ConfigScope scope) => scope == ConfigScope.Local || ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>Runs the write, then takes the values it left in the file into the entries.</summary>
        public static ConfigAmendResult AmendBatch(string product, ConfigEntryBase[] entries, Action write, object extra)
        {
            write();
            foreach (ConfigFile file in entries.Select(e => e.ConfigFile).Distinct()) file.Reload();
            return new ConfigAmendResult(true);
        }
    }

    public static class CyribexAuthority
    {
        /// <summary>A client follows the server for everything but its local options; the server follows itself.</summary>
        public static AuthorityDecision Decide(string product, ConfigScope scope, bool safe) =>
            new AuthorityDecision(scope != ConfigScope.Local && ZNet.instance != null && !ZNet.instance.IsServer()
                ? ConfigValueSource.ServerAuthority : ConfigValueSource.Local);

        /// <summary>A registered product acts once a world is up, and only on the server.</summary>
        public static bool ProductActive(string productGuid, out ConfigBlockReason reason)
        {
            reason = !Plugin.Services.Products.ContainsKey(productGuid) ? ConfigBlockReason.NotRegistered
                : ZNet.instance == null || ZNet.World == null ? ConfigBlockReason.SaveNotReady
                : !ZNet.instance.IsServer() ? ConfigBlockReason.ServerOnly : ConfigBlockReason.None;
            return reason == ConfigBlockReason.None;
        }
    }

    /// <summary>Options a server lock would block, and attempts to use them while blocked.</summary>
    public static class CyribexBlockedOptions
    {
        internal static readonly Dictionary<ConfigEntryBase, (string Product, ConfigScope Scope)> Tracked = new Dictionary<ConfigEntryBase, (string, ConfigScope)>();
        public static readonly List<string> Attempts = new List<string>();

        public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool safe) => Tracked[entry] = (product, scope);

        public static bool TryUse(string product, string settingId, ConfigScope scope, object detail = null, bool record = false)
        {
            bool allowed = CyribexAuthority.Decide(product, scope, true).Source != ConfigValueSource.ServerAuthority;
            if (!allowed && record)
            {
                Attempts.Add(product + ": " + settingId);
                Plugin.Log?.LogInfo(product + " tried " + settingId + " while the server locks it.");
            }
            return allowed;
        }

        public static void Untrack(ConfigEntryBase entry) => Tracked.Remove(entry);
    }

    /// <summary>The mischief gate: the server's own console may; a peer may while it is an admin.</summary>
    public static class CyribexMischief
    {
        public static MischiefDecision Decide(string product, MischiefCategory category) =>
            new MischiefDecision(ZNet.instance == null || ZNet.instance.IsServer());

        public static MischiefDecision DecideForPeer(ZRpc rpc, MischiefCategory category) =>
            new MischiefDecision(rpc != null && ZNet.instance != null && ZNet.instance.IsAdmin(rpc.GetSocket().GetHostName()));
    }
}
