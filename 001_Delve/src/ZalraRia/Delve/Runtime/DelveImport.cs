/*
 * Offers each supported other mod's config file to Crucible's conversion service as a separate
 * import, and turns an approved preview into this mod's settings and data files. The constructor
 * registers one conversion per ImportSource value. Crucible then calls back into Preview to build
 * and report an ImportPlan, and into Apply to commit it. Apply writes plain settings through the
 * bound ConfigFile in one batched save, then writes dungeon modes, site radii and chat texts to
 * files under DataDirectory and the localization overrides folder. The ImportedSources setting and
 * the disposed flag decide whether a source is still offered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Conversion;
using ZalraRia.Delve.Data;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Integration;
using ZalraRia.Delve.Localization;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>Other mods' settings converted into this mod's settings; every converter ships through Crucible.</summary>
    public sealed class DelveImport : IDisposable
    {
        readonly ConfigFile config;
        readonly DelveConfig settings;
        readonly CyribexLog log;
        /// <summary>
        /// Handles returned by CyribexConversion.Register, one per ImportSource value; Dispose
        /// releases them.
        /// </summary>
        readonly List<IDisposable> registrations = new List<IDisposable>();
        /// <summary>
        /// Set by Dispose and read by every availability callback, so once this instance is
        /// disposed no source reports itself available.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Resolves to Cyribex/delve under BepInEx's config path; preview reports and the modes and
        /// sites files are written here.
        /// </summary>
        public static string DataDirectory => Path.Combine(Paths.ConfigPath, "Cyribex", "delve");

        public DelveImport(ConfigFile config, DelveConfig settings, CyribexLog log)
        {
            this.config = config;
            this.settings = settings;
            this.log = log;
            // Enum.GetValues yields every ImportSource member, so a new member is registered
            // automatically and maps through the default branch of Source unless it gets its own
            // case.
            foreach (ImportSource source in (ImportSource[])Enum.GetValues(typeof(ImportSource)))
            {
                SourceInfo info = Source(source);
                // The id lowercases the enum name, e.g. "delve.maxdungeonrooms". A source is
                // available only while its file exists in the config folder and its name is absent
                // from ImportedSources. The apply callback ignores resolutions and rejects any
                // preview document that is not an ImportPlan.
                registrations.Add(CyribexConversion.Register(new ConversionRegistration(
                    $"delve.{source.ToString().ToLowerInvariant()}", Plugin.Guid, info.Guid, info.Name,
                    () => !disposed && File.Exists(SourcePath(source)) && !Imported(source),
                    () => Preview(source),
                    (document, resolutions, backup) => Apply(document as ImportPlan ?? throw new ArgumentException("Wrong Delve import preview."), backup))));
            }
        }

        static SourceInfo Source(ImportSource source)
        {
            switch (source)
            {
                case ImportSource.MaxDungeonRooms: return ModuleStepAside.MaxDungeonRooms;
                case ImportSource.MoreDungeonResets: return ModuleStepAside.MoreDungeonResets;
                case ImportSource.RestockRegen: return ModuleStepAside.RestockRegen;
                case ImportSource.ValheimAdminTool: return ModuleStepAside.ValheimAdminTool;
                // The default branch covers EliteCreaturesReborn and any other value.
                default: return ModuleStepAside.EliteCreaturesReborn;
            }
        }

        static string SourcePath(ImportSource source) => Path.Combine(Paths.ConfigPath, SourceImport.FileName(source));

        /// <summary>
        /// ImportedSources holds comma-separated enum names. For "MaxDungeonRooms,RestockRegen"
        /// this is true for RestockRegen, and the match is exact and case-sensitive on each whole
        /// entry.
        /// </summary>
        bool Imported(ImportSource source) => settings.Get<string>(DelveSettings.Import.ImportedSources).Split(',').Contains(source.ToString());

        /// <summary>Parses the other mod's settings and writes a report of the import; nothing changes until the owner approves it.</summary>
        public ImportPlan Preview(ImportSource source)
        {
            // Only reads and parses the source file; no setting changes here, and a missing or
            // unreadable file throws to the caller.
            ImportPlan plan = SourceImport.Plan(source, File.ReadAllText(SourcePath(source)));
            // The name lowercases the source, e.g. import-restockregen.txt, and each preview
            // overwrites the earlier report for that source.
            string report = Path.Combine(DataDirectory, "import-" + source.ToString().ToLowerInvariant() + ".txt");
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(report, plan.Report());
            log.Info($"Import preview for {source}: {plan.Values.Count} values, {plan.DungeonModes.Count} dungeon modes, {plan.Sites.Count} sites, {plan.Texts.Count} texts, {plan.Notes.Count} notes ({report}).");
            return plan;
        }

        object Apply(ImportPlan plan, bool backup)
        {
            // Both checks run before anything is touched: the caller must request a backup, and
            // only a machine allowed to edit server gameplay settings may apply.
            if (!backup) throw new InvalidOperationException("Delve import requires a backup.");
            if (!CyribexConfig.CanEdit(ConfigScope.ServerGameplay)) throw new InvalidOperationException("Delve settings belong to the authority; import on the server or the host.");
            CyribexConversion.Target(config).Backup();
            // Turning off save-on-set batches every assignment. The finally block restores the
            // original flag even if an assignment throws, and the single Save below is reached
            // only when the loop and the imported-list update both finished.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            int applied = 0;
            try
            {
                foreach (ImportValue value in plan.Values)
                {
                    DelveSetting setting = DelveSettings.Find(value.SettingId);
                    // Values naming an unknown setting id are skipped and not counted in applied.
                    if (setting is null) continue;
                    settings.Entry(setting).BoxedValue = value.Value;
                    applied++;
                }
                ConfigEntry<string> imported = (ConfigEntry<string>)settings.Entry(DelveSettings.Import.ImportedSources);
                // Empty entries are dropped and duplicates removed. Starting from "", this yields
                // "MaxDungeonRooms", and applying the same source again leaves the list unchanged.
                imported.Value = string.Join(",", imported.Value.Split(',').Where(p => p.Length > 0).Append(plan.Source.ToString()).Distinct());
            }
            finally
            {
                config.SaveOnConfigSet = saveOnSet;
            }
            config.Save();
            // The total adds counted values to what each file writer returns; e.g. 12 values, 3
            // modes, no sites and 5 changed texts give 20.
            applied += WriteModes(plan) + WriteSites(plan) + WriteTexts(plan);
            string summary = DelveText.Format("import_done", applied, plan.Source.ToString());
            log.Info(summary);
            return summary;
        }

        /// <summary>Merges other mods' dungeon tuning over this mod's own modes file.</summary>
        static int WriteModes(ImportPlan plan)
        {
            // Without imported modes the modes file is left untouched.
            if (plan.DungeonModes.Count == 0) return 0;
            string path = Path.Combine(DataDirectory, "Delve.Dungeons.yml");
            IReadOnlyDictionary<string, DungeonMode> existing = File.Exists(path) ? DungeonsFile.Parse(File.ReadAllText(path)).Modes : new Dictionary<string, DungeonMode>();
            Dictionary<string, DungeonMode> merged = existing.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Existing modes are kept, and an imported mode replaces one with the same
            // case-sensitive key. The return value is the imported count, not the size of the
            // merged file.
            foreach (KeyValuePair<string, DungeonMode> pair in plan.DungeonModes) merged[pair.Key] = pair.Value;
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(path, DungeonsFile.Write(merged));
            return plan.DungeonModes.Count;
        }

        static int WriteSites(ImportPlan plan)
        {
            // Unlike modes, the sites file is rebuilt from this plan alone, so sites written
            // earlier but absent from this plan are not kept.
            if (plan.Sites.Count == 0) return 0;
            System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
            StringBuilder text = new StringBuilder("# Delve site radii in meters: a player within entrance of the entrance, or within inside of the generator, holds the site.\nsites:\n");
            // Ordinal key order keeps the output stable. Invariant formatting keeps a decimal
            // point under any locale, e.g. "  key: {entrance: 12.5, inside: 30}".
            foreach (KeyValuePair<string, (float entrance, float inside)> site in plan.Sites.OrderBy(p => p.Key, StringComparer.Ordinal))
                text.Append("  ").Append(site.Key).Append(": {entrance: ").Append(site.Value.entrance.ToString(invariant)).Append(", inside: ").Append(site.Value.inside.ToString(invariant)).Append("}\n");
            Directory.CreateDirectory(DataDirectory);
            File.WriteAllText(Path.Combine(DataDirectory, "Delve.Sites.yml"), text.ToString());
            return plan.Sites.Count;
        }

        /// <summary>Other mods' centralized chat text, translated from their own ids and written as this mod's English catalog override.</summary>
        static int WriteTexts(ImportPlan plan)
        {
            // Before DelveText.Initialize or after its Shutdown, the built-in table is empty, so
            // every imported text is kept.
            IReadOnlyDictionary<string, string> builtIn = DelveText.Translations?.Table("English") ?? new Dictionary<string, string>();
            // Texts equal to the built-in English entry are dropped, so only real differences
            // become overrides; if none differ, the override file is not touched.
            List<KeyValuePair<string, string>> texts = plan.Texts.Select(t => new KeyValuePair<string, string>(t.Key, DelveTextKeys.ToCatalog(t.Key, t.Value)))
                .Where(t => !builtIn.TryGetValue(t.Key, out string existing) || existing != t.Value).ToList();
            if (texts.Count == 0) return 0;
            string path = Path.Combine(DelveText.OverridesDirectory, "English.json");
            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(path))
            {
                // An unreadable override file stops the import of texts, so the owner's overrides
                // are never overwritten.
                try { foreach (KeyValuePair<string, string> pair in TranslationJson.Parse(File.ReadAllText(path))) merged[pair.Key] = pair.Value; }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidOperationException) { throw new InvalidDataException(path + " is unreadable, so the imported texts were not written: " + e.Message, e); }
            }
            // Imported texts replace same-key overrides already in the file, and all other
            // existing overrides are kept.
            foreach (KeyValuePair<string, string> pair in texts) merged[pair.Key] = pair.Value;
            Directory.CreateDirectory(DelveText.OverridesDirectory);
            File.WriteAllText(path, TranslationJson.Write(merged));
            return texts.Count;
        }

        public void Dispose()
        {
            // A second call does nothing.
            if (disposed) return;
            disposed = true;
            foreach (IDisposable registration in registrations) registration.Dispose();
            registrations.Clear();
        }
    }
}
