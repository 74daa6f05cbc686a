// Stand-in for the plugin loader (BepInEx): plugins, their attributes, the loaded-plugin list and the
// loader's paths. Only what the mod and the host example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The loader's config folder (BepInEx/config under the game); the host sets it.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public static PluginInfo From(Type type) => new PluginInfo
        {
            Metadata = type.GetCustomAttribute<BepInPlugin>() ?? throw new ArgumentException(type + " carries no BepInPlugin."),
            Location = type.Assembly.Location,
        };
    }

    /// <summary>
    /// A plugin: the loader lists it before adding it to a game object, and the constructor gives it
    /// its Info, its Logger and its Config file (BepInEx/config/&lt;GUID&gt;.cfg).
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            PluginInfo info = PluginInfo.From(GetType());
            if (Bootstrap.Chainloader.PluginInfos.TryGetValue(info.Metadata.GUID, out PluginInfo listed)) info = listed;
            else Bootstrap.Chainloader.PluginInfos[info.Metadata.GUID] = info;
            info.Instance = this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(info.Metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.Metadata.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every plugin the loader found, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Lists a plugin found in the plugins folder that is not started here.</summary>
        public static void List(BepInPlugin metadata) =>
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    /// <summary>The loader's log: every source writes to the listeners the host adds.</summary>
    public static class Logger
    {
        public static event Action<ManualLogSource, LogLevel, object> Listeners;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(ManualLogSource source, LogLevel level, object data) => Listeners?.Invoke(source, level, data);
    }
}
