/*
 * Loads each supported language's catalog embedded in this assembly, registers it with Crucible
 * together with an overrides folder, and serves text lookups. Initialize must run first. Before it
 * and after Shutdown, lookups fall back to the key itself. Text and Format go through the
 * registered catalog, while ServerText and ServerFormat read the embedded translations in the
 * configured server language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Localization;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>Delve's UI strings: the English catalog embedded in this assembly, overridable in config/Cyribex/delve/localization.</summary>
    public static class DelveText
    {
        static CyribexTranslations catalog;

        public static ProductTranslations Translations { get; private set; }
        public static string OverridesDirectory => Path.Combine(Paths.ConfigPath, "Cyribex", "delve", "localization");

        public static void Initialize(BepInPlugin metadata, ManualLogSource log)
        {
            // Keys ignore case, and Add throws if Supported names a language twice in different
            // casing.
            Dictionary<string, string> embedded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Assembly assembly = typeof(DelveText).Assembly;
            foreach (string language in CyribexLanguages.Supported)
            {
                // Resources are named like Delve.localization.English.json; a language without an
                // embedded resource is skipped.
                using (Stream stream = assembly.GetManifestResourceStream($"Delve.localization.{language}.json"))
                    if (stream is not null)
                        using (StreamReader reader = new StreamReader(stream)) embedded.Add(language, reader.ReadToEnd());
            }
            Translations = new ProductTranslations("delve", embedded);
            // The registered catalog serves Text and Format; Tick calls its Update each frame.
            catalog = CyribexTranslations.Register(metadata, Translations, OverridesDirectory, log);
        }

        public static string Text(string key) => DelveTextKeys.FromCatalog(key, catalog?.Text(key) ?? key);
        /// <summary>
        /// With no catalog the key comes back unformatted and the arguments are ignored.
        /// </summary>
        public static string Format(string key, params object[] arguments) => catalog?.Format(key, arguments) ?? key;

        /// <summary>Server announcements and chat in the configured server language.</summary>
        public static string ServerLanguage => Plugin.Settings?.Get<string>(DelveSettings.Notices.ServerLanguage) ?? "English";
        public static string ServerText(string key) => Translations is null ? key : DelveTextKeys.FromCatalog(key, Translations.Text(key, ServerLanguage));
        public static string ServerFormat(string key, params object[] arguments) => Translations is null ? key : Translations.Format(key, ServerLanguage, arguments);

        public static void Tick() => catalog?.Update();

        public static void Shutdown()
        {
            catalog?.Dispose();
            // Clearing both references makes every later lookup fall back to the key.
            catalog = null;
            Translations = null;
        }
    }
}
