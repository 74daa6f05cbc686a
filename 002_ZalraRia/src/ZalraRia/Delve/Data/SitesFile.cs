/*
 * Reads per-generator entrance and inside trigger radii from the 'sites' section of a MiniYaml
 * document. An entry is rejected when it lacks either radius or has one outside 0 to MaxRadius.
 * Rejected entries and YAML syntax errors both land in Errors. RadiiOf falls back to the defaults
 * the caller passes for any generator without a valid entry.
 */
using System.Collections.Generic;

namespace ZalraRia.Delve.Data
{
    /// <summary>The optional Delve.Sites.yml: per-generator trigger radii.</summary>
    public sealed class SitesFile
    {
        public const string FileName = "Delve.Sites.yml";
        public const float MaxRadius = 2000f;

        SitesFile(IReadOnlyDictionary<string, (float, float)> radii, IReadOnlyList<string> errors)
        {
            Radii = radii; Errors = errors;
        }

        /// <summary>generator -> (entrance, inside) trigger radii.</summary>
        public IReadOnlyDictionary<string, (float entrance, float inside)> Radii { get; }
        public IReadOnlyList<string> Errors { get; }

        public (float entrance, float inside) RadiiOf(string generator, float entrance, float inside)
        {
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            return generator != null && Radii.TryGetValue(generator, out var radii) ? radii : (entrance, inside);
        }

        public static SitesFile Parse(string text)
        {
            List<string> errors = new List<string>();
            Dictionary<string, (float, float)> radii = new Dictionary<string, (float, float)>(System.StringComparer.Ordinal);
            // A missing 'sites' section gives no radii and only MiniYaml's own errors. A name
            // listed twice keeps its last valid pair.
            if (MiniYaml.Read(text, errors).TryGetValue("sites", out IReadOnlyList<YamlEntry> sites))
                foreach (YamlEntry entry in sites)
                    if (entry.Map != null && Radius(entry.Map, "entrance", out float e) && Radius(entry.Map, "inside", out float i))
                        radii[entry.Name] = (e, i);
                    else errors.Add($"line {entry.Line}: '{entry.Name}' needs {{entrance: meters, inside: meters}} from 0 to {MaxRadius}; the defaults stay");
            return new SitesFile(radii, errors);
        }

        static bool Radius(IReadOnlyDictionary<string, string> map, string key, out float value)
        {
            value = 0f;
            // FlowMap matches map keys case-insensitively, and extra keys are ignored. NaN parses
            // but fails both comparisons, so it is rejected, as is {entrance: 40, inside: 2500}.
            return map.TryGetValue(key, out string text)
                && float.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value)
                && value >= 0f && value <= MaxRadius;
        }

        public static SitesFile Empty { get; } = new SitesFile(new Dictionary<string, (float, float)>(), System.Array.Empty<string>());
    }
}
