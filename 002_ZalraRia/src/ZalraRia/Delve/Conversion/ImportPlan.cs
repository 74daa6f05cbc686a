/*
 * Collects the settings, dungeon modes, site radii, text overrides and notes that a conversion
 * would apply, and renders them as a preview with Report. Add fills the settings list, checking
 * each id against DelveSettings, converting the value to the setting's type and keeping one entry
 * per setting. The other collections are internal and written directly. Callers read all of them
 * through read-only views, and Sites builds a fresh copy on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Data;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Conversion
{
    /// <summary>
    /// One setting to import: its canonical id, the converted and normalized value, and a From text
    /// that Report prints after it.
    /// </summary>
    public sealed class ImportValue
    {
        internal ImportValue(string settingId, object value, string from)
        { SettingId = settingId; Value = value; From = from; }

        public string SettingId { get; }
        public object Value { get; }
        public string From { get; }
    }

    /// <summary>
    /// What a converter would change, computed before anything writes;
    /// Report() describes it.
    /// </summary>
    public sealed class ImportPlan
    {
        internal ImportPlan(ImportSource source) { Source = source; }
        internal List<ImportValue> ValueList { get; } = new List<ImportValue>();
        internal Dictionary<string, DungeonMode> ModeMap { get; } = new Dictionary<string, DungeonMode>(StringComparer.Ordinal);
        internal Dictionary<string, (float entrance, float inside)> SiteMap { get; } = new Dictionary<string, (float entrance, float inside)>(StringComparer.Ordinal);
        internal Dictionary<string, string> TextMap { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
        internal List<string> NoteList { get; } = new List<string>();

        public ImportSource Source { get; }
        /// <summary>Settings, by canonical setting id.</summary>
        public IReadOnlyList<ImportValue> Values => ValueList;
        /// <summary>Dungeon modes, for Delve.Dungeons.yml.</summary>
        public IReadOnlyDictionary<string, DungeonMode> DungeonModes => ModeMap;
        /// <summary>Trigger radii, for Delve.Sites.yml.</summary>
        public IReadOnlyDictionary<string, (float entrance, float inside)> Sites
            => SiteMap.ToDictionary(p => p.Key, p => (p.Value.entrance, p.Value.inside));
        /// <summary>Text overrides, by key.</summary>
        public IReadOnlyDictionary<string, string> Texts => TextMap;
        public IReadOnlyList<string> Notes => NoteList;

        public string Report()
        {
            // Invariant formatting prints a float such as 0.5 as "0.5" whatever the machine's
            // culture.
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // The Settings heading is always written, even with no values, while each later
            // section appears only when it has entries.
            System.Text.StringBuilder text = new System.Text.StringBuilder($"Delve import preview: {Source}\n\nSettings:\n");
            // Settings print in list order. Add removes an earlier entry before appending, so a
            // setting added twice appears once, at the position of its last Add.
            foreach (ImportValue v in ValueList)
                text.Append("  ").Append(v.SettingId).Append(" = ").Append(Convert.ToString(v.Value, inv))
                    .Append("   (from ").Append(v.From).Append(")\n");
            if (ModeMap.Count > 0)
            {
                text.Append("\nDelve.Dungeons.yml modes:\n");
                // Sorting by ordinal key makes the preview independent of dictionary order.
                foreach (KeyValuePair<string, DungeonMode> m in ModeMap.OrderBy(p => p.Key, StringComparer.Ordinal))
                    text.Append("  ").Append(m.Key).Append(": ").Append(m.Value).Append('\n');
            }
            if (SiteMap.Count > 0)
            {
                text.Append($"\n{SitesFile.FileName} radii (entrance, inside):\n");
                foreach (KeyValuePair<string, (float entrance, float inside)> s in SiteMap.OrderBy(p => p.Key, StringComparer.Ordinal))
                    text.Append("  ").Append(s.Key).Append(": ").Append(s.Value.entrance.ToString(inv)).Append(", ")
                        .Append(s.Value.inside.ToString(inv)).Append('\n');
            }
            if (TextMap.Count > 0)
            {
                text.Append("\nText overrides (C05):\n");
                foreach (KeyValuePair<string, string> t in TextMap.OrderBy(p => p.Key, StringComparer.Ordinal))
                    text.Append("  ").Append(t.Key).Append(": ").Append(t.Value).Append('\n');
            }
            if (NoteList.Count > 0)
            {
                text.Append("\nNotes:\n");
                foreach (string note in NoteList) text.Append("  - ").Append(note).Append('\n');
            }
            return text.ToString();
        }

        internal void Add(string settingId, object raw, string from)
        {
            // A null raw value is skipped, so a source that lacks a setting adds nothing and
            // leaves any earlier entry in place.
            if (raw == null) return;
            DelveSetting setting = DelveSettings.Find(settingId)
                ?? throw new InvalidOperationException($"Converter names an unknown setting {settingId}.");
            // Convert before inserting, so an out-of-range value fails the plan.
            object value = raw;
            if (setting.ValueType == typeof(float)) value = Convert.ToSingle(raw, System.Globalization.CultureInfo.InvariantCulture);
            else if (setting.ValueType == typeof(int)) value = Convert.ToInt32(raw, System.Globalization.CultureInfo.InvariantCulture);
            // Matching on setting.Id, the same id that is stored, keeps at most one entry per
            // setting, and the last Add wins.
            ValueList.RemoveAll(v => v.SettingId == setting.Id);
            ValueList.Add(new ImportValue(setting.Id, setting.NormalizeBoxed(value), from));
        }
    }
}
