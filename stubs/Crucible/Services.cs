// Stand-in for the maker's framework "Crucible" (ZalraRia.Cyribex.Crucible), its service half:
// step-aside, server notices, languages and translations, conversions of other mods' settings, and
// instance identity on world objects. Only what the mod calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class SourceMod
    {
        public SourceMod(string guid, string name) { Guid = guid; Name = name; }

        public string Guid { get; }
        public string Name { get; }
    }

    public static class CyribexStepAside
    {
        public static void Declare(string productGuid, string productName, IEnumerable<SourceMod> sources) =>
            Plugin.Services.StepAside.Sources[productGuid] = sources.ToList();

        /// <summary>Says so in the product's own words: its text for the key, given the other mod's name.</summary>
        public static void ReportModule(string productGuid, string module, SourceMod source, string product, string key) =>
            Plugin.Log?.LogInfo(CyribexTranslations.Of(product)?.Format(key, source.Name) ?? product + ": the " + module + " module steps aside for " + source.Name + ".");
    }

    public enum ServerNoticePlacement { BottomLeft, Center, Console, Material }

    public static class CyribexServerNotices
    {
        /// <summary>Shows a notice on a connected peer's screen; nobody plays on the server itself.</summary>
        public static bool TrySend(string product, long peer, string text, ServerNoticePlacement placement)
        {
            ZNetPeer target = ZNet.instance?.GetPeer(peer);
            if (target == null || !target.m_rpc.IsConnected()) return false;
            target.m_rpc.Invoke("ShowMessage", placement, text);
            return true;
        }
    }

    public static class CyribexLanguages
    {
        public static IEnumerable<string> Supported { get; } = new[] { "English", "German", "French", "Spanish", "Russian", "Chinese" };
    }

    /// <summary>
    /// A product's texts per language, from its embedded catalogs; the overrides the framework read
    /// for a language win over its catalog. English fills gaps, then the key itself.
    /// </summary>
    public sealed class ProductTranslations
    {
        private readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public ProductTranslations(string product, IReadOnlyDictionary<string, string> embeddedJsonByLanguage)
        {
            Product = product;
            foreach (var pair in embeddedJsonByLanguage) tables[pair.Key] = TranslationJson.Parse(pair.Value).ToDictionary(p => p.Key, p => p.Value);
        }

        public string Product { get; }

        internal Dictionary<string, Dictionary<string, string>> Overrides { get; set; } = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The embedded catalog of a language.</summary>
        public IReadOnlyDictionary<string, string> Table(string language) =>
            tables.TryGetValue(language ?? "", out var table) ? table : new Dictionary<string, string>();

        public string Text(string key, string language) =>
            Find(key, language ?? "") ?? Find(key, "English") ?? key;

        public string Format(string key, string language, params object[] arguments) => Translations.Fill(Text(key, language), arguments);

        private string Find(string key, string language) =>
            Overrides.TryGetValue(language, out var own) && own.TryGetValue(key, out string text) || Table(language).TryGetValue(key, out text) ? text : null;
    }

    /// <summary>A product's texts in this machine's language, with overrides from &lt;Language&gt;.json files that are read again when they change.</summary>
    public sealed class CyribexTranslations : IDisposable
    {
        private static readonly Dictionary<string, CyribexTranslations> byProduct = new Dictionary<string, CyribexTranslations>();
        private readonly ProductTranslations translations;
        private readonly string overridesDirectory;
        private readonly ManualLogSource log;
        private string stamp = "";

        private CyribexTranslations(ProductTranslations translations, string overridesDirectory, ManualLogSource log)
        {
            this.translations = translations;
            this.overridesDirectory = overridesDirectory;
            this.log = log;
            Update();
        }

        /// <summary>The language this machine shows; a server keeps to English.</summary>
        public static string Language { get; set; } = "English";

        public static CyribexTranslations Register(BepInPlugin metadata, ProductTranslations translations, string overridesDirectory, ManualLogSource log) =>
            byProduct[translations.Product] = new CyribexTranslations(translations, overridesDirectory, log);

        /// <summary>A registered product's texts, until it lets them go.</summary>
        internal static CyribexTranslations Of(string product) => byProduct.TryGetValue(product, out var texts) ? texts : null;

        public string Text(string key) => translations.Text(key, Language);
        public string Format(string key, params object[] arguments) => Translations.Fill(Text(key), arguments);

        /// <summary>Reads the override files again when one of them came, went or changed.</summary>
        public void Update()
        {
            string[] files = Directory.Exists(overridesDirectory) ? Directory.GetFiles(overridesDirectory, "*.json") : Array.Empty<string>();
            string now = string.Join("|", files.Select(f => f + File.GetLastWriteTimeUtc(f).Ticks));
            if (now == stamp) return;
            stamp = now;
            var read = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                try { read[Path.GetFileNameWithoutExtension(path)] = TranslationJson.Parse(File.ReadAllText(path)).ToDictionary(p => p.Key, p => p.Value); }
                catch (Exception e) when (e is IOException || e is FormatException) { log?.LogWarning(path + " unreadable: " + e.Message); }
            }
            translations.Overrides = read;
        }

        public void Dispose()
        {
            translations.Overrides = new Dictionary<string, Dictionary<string, string>>();
            if (Of(translations.Product) == this) byProduct.Remove(translations.Product);
        }
    }

    internal static class Translations
    {
        public static string Fill(string text, object[] arguments)
        {
            try { return string.Format(CultureInfo.InvariantCulture, text, arguments ?? Array.Empty<object>()); }
            catch (FormatException) { return text; }
        }
    }

    /// <summary>A translation file: one JSON object of key to text.</summary>
    public static class TranslationJson
    {
        public static IEnumerable<KeyValuePair<string, string>> Parse(string json)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new FormatException("A translation file holds one object.");
                return document.RootElement.EnumerateObject().Select(p => new KeyValuePair<string, string>(p.Name, p.Value.GetString())).ToList();
            }
            catch (JsonException e) { throw new FormatException(e.Message, e); }
            catch (InvalidOperationException e) { throw new FormatException(e.Message, e); }
        }

        public static string Write(IEnumerable<KeyValuePair<string, string>> table) =>
            JsonSerializer.Serialize(table.ToDictionary(p => p.Key, p => p.Value), new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>A config file a conversion writes to: a backup first, then values replaced in one move.</summary>
    public interface IConversionTarget
    {
        void Backup();
        void WriteAtomic(IReadOnlyDictionary<string, object> values);
    }

    /// <summary>A conversion from another mod's settings: whether it can run, its preview, and applying it.</summary>
    public sealed class ConversionRegistration
    {
        public ConversionRegistration(string id, string productGuid, string sourceGuid, string sourceName,
            Func<bool> available, Func<object> preview, Func<object, object, bool, object> apply)
        {
            Id = id; SourceGuid = sourceGuid; SourceName = sourceName; Available = available; Preview = preview; Apply = apply;
        }

        public string Id { get; }
        public string SourceGuid { get; }
        public string SourceName { get; }
        public Func<bool> Available { get; }
        public Func<object> Preview { get; }
        public Func<object, object, bool, object> Apply { get; }
    }

    public static class CyribexConversion
    {
        public static readonly List<ConversionRegistration> Registered = new List<ConversionRegistration>();

        public static IDisposable Register(ConversionRegistration registration)
        {
            Registered.Add(registration);
            return new Removal(() => Registered.Remove(registration));
        }

        public static IConversionTarget Target(ConfigFile file) => new CfgTarget(file.ConfigFilePath);

        private sealed class Removal : IDisposable
        {
            private Action remove;

            public Removal(Action remove) { this.remove = remove; }

            public void Dispose() { remove?.Invoke(); remove = null; }
        }

        private sealed class CfgTarget : IConversionTarget
        {
            private readonly string path;

            public CfgTarget(string path) { this.path = path; }

            public void Backup() { if (File.Exists(path)) File.Copy(path, path + ".bak", true); }

            /// <summary>Values by "Section.Key"; a key the file lacks is added to its section.</summary>
            public void WriteAtomic(IReadOnlyDictionary<string, object> values)
            {
                var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                foreach (var pair in values)
                {
                    int dot = pair.Key.IndexOf('.');
                    string section = pair.Key.Substring(0, dot), key = pair.Key.Substring(dot + 1);
                    string value = pair.Value is bool b ? (b ? "true" : "false") : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                    int start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
                    if (start < 0) { lines.Add(""); lines.Add("[" + section + "]"); lines.Add(""); start = lines.Count - 2; }
                    int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith('['));
                    if (end < 0) end = lines.Count;
                    int at = lines.FindIndex(start + 1, end - start - 1, l => !l.TrimStart().StartsWith('#') && l.Contains('=') && l.Substring(0, l.IndexOf('=')).Trim() == key);
                    if (at >= 0) lines[at] = key + " = " + value;
                    else lines.Insert(end, key + " = " + value);
                }
                File.WriteAllLines(path + ".tmp", lines);
                File.Move(path + ".tmp", path, true);
            }
        }
    }

    public readonly struct InstanceToken
    {
        public InstanceToken(string value) { Value = value; }

        public string Value { get; }
        public override string ToString() => Value;
    }

    public sealed class InstanceIdentityResult
    {
        internal InstanceIdentityResult(InstanceToken? token, bool created) { Token = token; Created = created; }

        public InstanceToken? Token { get; }
        public bool Created { get; }
    }

    public static class InstanceIdentity
    {
        /// <summary>The world key a product keeps its instance identities under.</summary>
        public static string KeyFor(string product) => product + ".instance";
    }

    /// <summary>A world object's lasting identity, kept in its ZDO under the product's key.</summary>
    public static class CyribexInstanceIdentity
    {
        public static InstanceIdentityResult Ensure(ZDO zdo, string key, bool create)
        {
            InstanceToken? token = Read(zdo, key);
            if (token != null || !create) return new InstanceIdentityResult(token, false);
            var made = new InstanceToken(Guid.NewGuid().ToString("N"));
            zdo.Set(key.GetStableHashCode(), made.Value);
            return new InstanceIdentityResult(made, true);
        }

        public static InstanceToken? Read(ZDO zdo, string key)
        {
            string value = zdo?.GetString(key.GetStableHashCode(), "");
            return string.IsNullOrEmpty(value) ? null : new InstanceToken(value);
        }
    }
}
