using System.Collections.Generic;

namespace ZalraRia.Delve.Data
{
    /// <summary>One indented 'name: value' line of a MiniYaml section: a plain value or a {key: value} map.</summary>
    public sealed class YamlEntry
    {
        public YamlEntry(int line, string name, string? scalar, IReadOnlyDictionary<string, string>? map)
        {
            Line = line; Name = name; Scalar = scalar; Map = map;
        }

        public int Line { get; }
        public string Name { get; }
        /// <summary>Null for a map entry.</summary>
        public string? Scalar { get; }
        /// <summary>Null for a plain value.</summary>
        public IReadOnlyDictionary<string, string>? Map { get; }
    }
}
