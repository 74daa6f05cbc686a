using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// The bound source of every setting.
    /// Callers read settings through here and never touching a ConfigEntry directly,
    /// which is what keeps locked cheat overrides enforced in one place.
    /// Cyribex owns the bind, the lock rules, and the /cyribex reporting;
    /// Delve contributes its keys, its ranges, and the conditional gate.
    /// </summary>
    public sealed class DelveConfig
    {
        private const string Product = "com.cyribex.delve";

        private readonly ConfigFile file;
        private readonly Dictionary<DelveSetting, ConfigEntryBase> entries = new Dictionary<DelveSetting, ConfigEntryBase>();

        /// <summary>
        /// Binding runs inside the constructor, so every setting has an entry before any caller can
        /// reach Get or Entry.
        /// </summary>
        private DelveConfig(ConfigFile file)
        {
            this.file = file;

            // Per-bind saving is switched off while the settings bind, so the file is written once
            // below rather than once for each setting.
            bool saveOnSet = file.SaveOnConfigSet;
            file.SaveOnConfigSet = false;
            try
            {
                foreach (var setting in DelveSettings.All)
                    BindSetting(setting);
            }
            finally
            {
                // The caller's flag is put back even when a bind throws, so a failed bind leaves
                // saving as it was found.
                file.SaveOnConfigSet = saveOnSet;
            }

            // One save after binding writes the defaults and ranges of any keys that were new to
            // the file.
            file.Save();
        }

        /// <summary>The file the settings were bound into.</summary>
        public ConfigFile File { get { return file; } }

        public static DelveConfig Bind(ConfigFile file, CyribexLog log)
        {
            if (file == null) throw new ArgumentNullException("file");
            if (log == null) throw new ArgumentNullException("log");

            var bound = new DelveConfig(file);

            // Client-only settings expose the lock that would have applied if the server had
            // listed them, so /cyribex mischief tells an admin what a cheat would do here.
            foreach (var candidate in bound.entries.Where(delegate(KeyValuePair<DelveSetting, ConfigEntryBase> p)
                {
                    // Authoritative settings are skipped because the server already decides them,
                    // and hidden ones are skipped because an admin never sees them.
                    return p.Key.Scope != SettingScope.ServerAuthoritative && !p.Key.Hidden;
                }))
                CyribexBlockedOptions.Track(Product, candidate.Value, Map(candidate.Key.Scope), safe: true);

            // The count is of visible settings, so it can be smaller than the number of bound
            // entries.
            log.Verbose("Configuration bound: " + DelveSettings.Visible.Count
                + " settings (ServerAuthoritative plus one cheat).");
            return bound;
        }

        /// <summary>The enumerations are distinct but share member names, so every member is spelled out.</summary>
        public static ConfigScope Map(SettingScope scope)
        {
            switch (scope)
            {
                case SettingScope.ServerAuthoritative: return ConfigScope.Authoritative;
                case SettingScope.Local:         return ConfigScope.Local;
                case SettingScope.Cheat:         return ConfigScope.Cheat;
                // A new SettingScope member fails here until it is mapped, rather than quietly
                // falling back to some scope.
                default: throw new ArgumentException("Unknown scope.", "scope");
            }
        }

        public ConfigEntryBase Entry(DelveSetting setting)
        {
            ConfigEntryBase entry;
            // A null setting throws ArgumentNullException, and a setting made outside
            // DelveSettings.All throws ArgumentException, because only settings from that list are
            // bound.
            if (!entries.TryGetValue(setting ?? throw new ArgumentNullException("setting"), out entry))
                throw new ArgumentException("Not a Delve setting.", "setting");
            return entry;
        }

        /// <summary>
        /// The effective value. Cheats resolve through the shared scanner so a locked download cannot be enabled locally.
        /// Local settings resolve through CyribexConfig, so a download can still win them.
        /// Everything else is what is bound.
        /// </summary>
        public T Get<T>(DelveSetting<T> setting)
        {
            // The cast holds because BindSetting binds each setting under its own value type.
            var entry = (ConfigEntry<T>)Entry(setting);

            // A cheat's value is passed in raw; DelveCheats decides the result from the lock, so
            // Normalize is not applied here.
            if (setting.Scope == SettingScope.Cheat)
                return DelveCheats.Effective(setting, CheatLocked(), entry.Value);

            if (setting.Scope == SettingScope.Local)
                return setting.Normalize(CyribexConfig.Effective(entry, Product, ConfigScope.Local, setting.Default, true));

            return setting.Normalize(entry.Value);
        }

        /// <summary>The delay for a kind, clamped by its clock.</summary>
        public double Delay(DelveKind kind)
        {
            var kindSettings = DelveSettings.Kind(kind);
            // The delay is read as it is bound and then clamped against its clock; 30 is the value
            // passed to ClockRules.Clamp.
            return ClockRules.Clamp(Get(kindSettings.Clock), Get(kindSettings.Delay), 30d);
        }

        /// <summary>
        /// The cheat is honoured only while the client is unlocked and the caller is admin.
        /// Reaching here while the cheat is locked out is an observed mischief,
        /// so the attempt is recorded for admins rather than dying silently.
        /// </summary>
        public RegenerateVerdict Regenerate(bool isAdmin)
        {
            var setting = DelveSettings.Cheats.RegenerateWithoutWaiting;
            // The raw bound value is passed here, not Get, so the lock is judged once inside
            // DelveCheats.Regenerate.
            var verdict = DelveCheats.Regenerate(isAdmin, CheatLocked(), ((ConfigEntry<bool>)Entry(setting)).Value);
            if (verdict == RegenerateVerdict.CheatLocked)
                CyribexBlockedOptions.TryUse(Product, setting.Id, ConfigScope.Cheat, null, true);
            return verdict;
        }

        /// <summary>
        /// Like Regenerate, but the lock is also evaluated for the caller, and the attempt is not recorded.
        /// The caller's outcome can differ, for example for a remote admin.
        /// </summary>
        public RegenerateVerdict RegenerateFor(bool isAdmin, bool lockedForCaller)
        {
            var setting = DelveSettings.Cheats.RegenerateWithoutWaiting;
            // The caller's lock and the local lock are combined with OR, so either one is enough
            // to lock the cheat out.
            return DelveCheats.Regenerate(isAdmin, lockedForCaller || CheatLocked(), ((ConfigEntry<bool>)Entry(setting)).Value);
        }

        private static bool CheatLocked()
        {
            // The cheat counts as locked only while the server's authority is the source of its
            // value.
            return CyribexAuthority.Decide(Product, ConfigScope.Cheat, safe: true).Source == ConfigValueSource.ServerAuthority;
        }

        /// <summary>Releases the tracked blocked-option configs.</summary>
        public void Shutdown()
        {
            // Every entry is untracked, including the ones Bind never tracked; the map is then
            // emptied, so Entry throws after shutdown.
            foreach (var entry in entries.Values)
                CyribexBlockedOptions.Untrack(entry);
            entries.Clear();
        }

        private void BindSetting(DelveSetting setting)
        {
            ConfigEntryBase entry;
            var flag = setting as DelveSetting<bool>;
            var number = setting as DelveSetting<int>;
            var decimalSetting = setting as DelveSetting<float>;
            var text = setting as DelveSetting<string>;
            var clock = setting as DelveSetting<ClockKind>;
            // The checks follow the type order below; a value type outside these five stops
            // binding with NotSupportedException.
            if (flag != null)
                entry = Bind(flag, null);
            else if (number != null)
                entry = Bind(number, new AcceptableValueRange<int>((int)number.Minimum, (int)number.Maximum));
            else if (decimalSetting != null)
                entry = Bind(decimalSetting, new AcceptableValueRange<float>((float)decimalSetting.Minimum, (float)decimalSetting.Maximum));
            else if (text != null)
                entry = Bind(text, null);
            else if (clock != null)
                entry = Bind(clock, null);
            else
                throw new NotSupportedException(setting.Id + ": unsupported value type " + setting.ValueType.Name + ".");

            // Add throws on a duplicate setting, so DelveSettings.All must list each setting once.
            entries.Add(setting, entry);
        }

        /// <summary>
        /// Wraps the range in the dependency that greys the option out while Rooms is disabled,
        /// so an admin sees the control is fixed when generation never reads it.
        /// </summary>
        private ConfigDescription Describe(DelveSetting setting, AcceptableValueBase acceptable)
        {
            ConfigDependency dependency = null;

            // Settings are compared by reference, so only the instances held in
            // DelveSettings.Rooms get a dependency.
            if (setting == DelveSettings.Rooms.MinRooms || setting == DelveSettings.Rooms.MaxRooms)
            {
                // The condition runs every time the option is drawn, through Get, so a locked or
                // downloaded Enabled value is respected.
                dependency = new ConfigDependency(
                    () => Get(DelveSettings.Rooms.Enabled),
                    () => "Requires " + DelveSettings.Rooms.Enabled.Section + ": " + DelveSettings.Rooms.Enabled.Key + ".",
                    null);
            }
            else if (setting == DelveSettings.Rooms.ForestCryptMin || setting == DelveSettings.Rooms.ForestCryptMax)
            {
                dependency = new ConfigDependency(
                    () => Get(DelveSettings.Rooms.Enabled) && Get(DelveSettings.Rooms.ForestCryptOverride),
                    () => "Requires Rooms: Enabled and " + DelveSettings.Rooms.ForestCryptOverride.Key + ".",
                    null);
            }
            else if (setting == DelveSettings.Rooms.SunkenCryptMin || setting == DelveSettings.Rooms.SunkenCryptMax)
            {
                dependency = new ConfigDependency(
                    () => Get(DelveSettings.Rooms.Enabled) && Get(DelveSettings.Rooms.SunkenCryptOverride),
                    () => "Requires Rooms: Enabled and " + DelveSettings.Rooms.SunkenCryptOverride.Key + ".",
                    null);
            }
            else if (setting == DelveSettings.Rooms.CaveMin || setting == DelveSettings.Rooms.CaveMax)
            {
                dependency = new ConfigDependency(
                    () => Get(DelveSettings.Rooms.Enabled) && Get(DelveSettings.Rooms.CaveOverride),
                    () => "Requires Rooms: Enabled and " + DelveSettings.Rooms.CaveOverride.Key + ".",
                    null);
            }

            // A setting with no dependency gets an empty tag array rather than null.
            return new ConfigDescription(
                setting.Description,
                acceptable,
                dependency == null ? Array.Empty<object>() : new object[] { dependency });
        }

        private ConfigEntry<T> Bind<T>(DelveSetting<T> setting, AcceptableValueBase acceptable)
        {
            // A cheat binds with its Safe value, not its Default, and gets no Rooms dependency.
            if (setting.Scope == SettingScope.Cheat)
                return CyribexConfig.BindCheat(file, setting.Section, setting.Key, setting.Safe,
                    setting.Description, MischiefCategory.CheatOverride, acceptable);

            // Hidden settings get no dependency, since they are never drawn.
            if (setting.Hidden)
                return CyribexConfig.BindHidden(file, setting.Section, setting.Key, setting.Default,
                    setting.Description, Map(setting.Scope), acceptable);

            return CyribexConfig.Bind(file, setting.Section, setting.Key, setting.Default,
                Describe(setting, acceptable), Map(setting.Scope));
        }
    }
}
