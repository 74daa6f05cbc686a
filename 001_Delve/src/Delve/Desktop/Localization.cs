using System.Globalization;
using System.Text.Json;
using Delve.Core;

namespace Delve.Desktop;

/// <summary>
/// Where the app keeps its settings: the one <see cref="WorkspacePreferences"/> file, which the
/// main window loads and saves and the language preference is read from before start.
/// </summary>
static class SettingsStore
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Velrivel Studios", "Delve");

    public static string SettingsPath { get; } = Path.Combine(Folder, "preferences.json");
}

/// <summary>The saved settings as read before start: the preferences file's language.</summary>
sealed class Persisted
{
    public string? PreferredLanguage { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public InterfaceSettings? Interface => new() { Language = PreferredLanguage };
}

sealed class InterfaceSettings
{
    public string? Language { get; set; }
}

/// <summary>The texts of each language Delve ships (Localization/Strings.json, embedded).</summary>
sealed class LocalizationStore
{
    public static LocalizationStore Default { get; } = new();

    readonly Dictionary<string, Dictionary<string, string>> languages;

    LocalizationStore()
    {
        using var stream = typeof(LocalizationStore).Assembly.GetManifestResourceStream("Delve.Strings.json")
            ?? throw new InvalidOperationException("Missing bundled localization.");
        languages = new(JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!, StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<string> AvailableLanguages => [.. languages.Keys];

    public (bool Available, string? Reason) Status(string language) =>
        languages.ContainsKey(language) ? (true, null) : (false, $"Delve has no texts for {language}.");

    /// <summary>The text of a key in a language, else in en-US, else the key itself.</summary>
    public string Text(string language, string key) =>
        languages.TryGetValue(language, out var texts) && texts.TryGetValue(key, out var text) ? text
        : languages.TryGetValue("en-US", out var english) && english.TryGetValue(key, out var fallback) ? fallback
        : key;

    /// <summary>Makes the culture the process's default for formatting and for the texts.</summary>
    public static void ApplyCulture(CultureInfo culture)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
    }
}

static class NativeUserInterface
{
    /// <summary>
    /// The language for a system culture: the same name if Delve has it, else one of the same
    /// language ("de-AT" gives "de-DE"), else en-US when available, else the first.
    /// </summary>
    public static string DefaultLanguage(string cultureName, IReadOnlyList<string> available)
    {
        var exact = available.FirstOrDefault(language => language.Equals(cultureName, StringComparison.OrdinalIgnoreCase));
        var neutral = cultureName.Split('-')[0];
        return exact
            ?? available.FirstOrDefault(language => language.Split('-')[0].Equals(neutral, StringComparison.OrdinalIgnoreCase))
            ?? available.FirstOrDefault(language => language == "en-US")
            ?? available[0];
    }
}

static class Strings
{
    /// <summary>A text in the preferred language; without one, in the language applied at start.</summary>
    public static string Get(string? language, string key) =>
        LocalizationStore.Default.Text(string.IsNullOrWhiteSpace(language) ? CultureInfo.CurrentUICulture.Name : language, key);
}
