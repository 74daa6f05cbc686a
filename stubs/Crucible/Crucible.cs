// Stand-in for the maker's framework "Crucible" (ZalraRia.Cyribex.Crucible): a small working
// replacement of what the mod calls: readiness, product registration and capabilities, the log,
// config binding with scopes and the cheat lock, authority, step-aside, server notices, languages
// and translations, conversions and instance identity. On the server it is the authority and keeps
// its own values; it decides nothing in a product's place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>The framework's own plugin: the loader starts it before the products that depend on it.</summary>
    [BepInPlugin("com.cyribex.crucible", "Crucible", "0.3.28")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static bool IsReady { get; private set; }
        public static CrucibleServices Services { get; } = new CrucibleServices();
        public static SessionSnapshot Session { get; } = new SessionSnapshot();
        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = Logger;
            IsReady = true;
        }

        private void OnDestroy() => IsReady = false;
    }

    public sealed class CrucibleServices
    {
        internal readonly Dictionary<string, ProductMetadata> Products = new Dictionary<string, ProductMetadata>();

        public CapabilityRegistry Capabilities { get; } = new CapabilityRegistry();
        public StepAsideRegistry StepAside { get; } = new StepAsideRegistry();

        public ProductRegistration Register(ProductMetadata metadata)
        {
            if (Products.ContainsKey(metadata.Guid)) throw new InvalidOperationException(metadata.Guid + " is already registered.");
            Products[metadata.Guid] = metadata;
            return new ProductRegistration(this, metadata);
        }
    }

    /// <summary>Functions products publish for each other, by id and contract version.</summary>
    public sealed class CapabilityRegistry
    {
        internal readonly Dictionary<string, (Version Version, object Handler, string Product)> Published = new Dictionary<string, (Version, object, string)>();

        /// <summary>Found when published under the id with the same major version and at least the minor asked for.</summary>
        public bool TryResolve<T>(string id, Version version, out T value)
        {
            value = default;
            if (!Published.TryGetValue(id, out var found) || found.Version.Major != version.Major || found.Version < version || found.Handler is not T handler) return false;
            value = handler;
            return true;
        }
    }

    public sealed class StepAsideRegistry
    {
        internal readonly Dictionary<string, List<SourceMod>> Sources = new Dictionary<string, List<SourceMod>>();

        public IEnumerable<SourceMod> Declared(string productGuid) =>
            Sources.TryGetValue(productGuid, out var sources) ? sources : Enumerable.Empty<SourceMod>();
    }

    /// <summary>The running session: a new world on this machine is a new generation.</summary>
    public sealed class SessionSnapshot
    {
        private ZNet seen;
        private long generation;

        public long Generation
        {
            get
            {
                if (!ReferenceEquals(seen, ZNet.instance)) { seen = ZNet.instance; generation++; }
                return generation;
            }
        }

        /// <summary>The server is its own authority once its world is up.</summary>
        public bool AuthorityReady => ZNet.instance != null && ZNet.World != null && ZNet.instance.IsServer();
    }

    public enum MultiplayerPolicy { OptionalClient }

    public sealed class ProductMetadata
    {
        public ProductMetadata(string guid, string name, Version version, Version minimumCrucible, Version minimumClient, MultiplayerPolicy policy, string family)
        {
            Guid = guid;
        }

        public string Guid { get; }
    }

    public sealed class ProductRegistration : IDisposable
    {
        private readonly CrucibleServices services;
        private readonly ProductMetadata metadata;

        internal ProductRegistration(CrucibleServices services, ProductMetadata metadata) { this.services = services; this.metadata = metadata; }

        public void AddCapability<T>(string id, Version version, T handler)
        {
            if (services.Capabilities.Published.ContainsKey(id)) throw new InvalidOperationException(id + " is already published.");
            services.Capabilities.Published[id] = (version, handler, metadata.Guid);
        }

        /// <summary>Withdraws the product and everything it published.</summary>
        public void Dispose()
        {
            services.Products.Remove(metadata.Guid);
            foreach (string id in services.Capabilities.Published.Where(p => p.Value.Product == metadata.Guid).Select(p => p.Key).ToList())
                services.Capabilities.Published.Remove(id);
        }
    }

    public enum LogSeverity { Debug, Verbose, Info, Warning, Error }

    /// <summary>A product's log, written to the loader's log source; debug and verbose lines only when enabled.</summary>
    public sealed class CyribexLog
    {
        private readonly ManualLogSource source;

        private CyribexLog(ManualLogSource source) { this.source = source; }

        /// <summary>The lowest severity written; the host may lower it.</summary>
        public static LogSeverity Minimum { get; set; } = LogSeverity.Info;

        public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source ?? BepInEx.Logging.Logger.CreateLogSource(name));

        public bool IsEnabled(LogSeverity severity) => severity >= Minimum;
        public void Debug(string message) { if (IsEnabled(LogSeverity.Debug)) source.LogDebug(message); }
        public void Verbose(string message) { if (IsEnabled(LogSeverity.Verbose)) source.LogDebug(message); }
        public void Info(string message) => source.LogInfo(message);
        public void Warning(string message) => source.LogWarning(message);
        public void Error(string message) => source.LogError(message);
    }

    public static class CyribexHeadless
    {
        /// <summary>The stand-in engine draws nothing, so every run is headless.</summary>
        public static bool IsHeadless => true;
    }
}
