using System;
using System.Collections.Generic;

namespace ZalraRia.Delve.Data
{
    /// <summary>
    /// Just enough YAML for a data file, read rather than parsed: indentation
    /// tells a section's entries apart, '#' after a space is a comment,
    /// '{key: value}' maps hold a value that is several values. Anything that needs typed
    /// validation is the caller's problem; this only says what the text is.
    /// </summary>
    public static class MiniYaml
    {
        /// <summary>Each top-level 'name:' section with its indented entries, by name.</summary>
        public static IReadOnlyDictionary<string, IReadOnlyList<YamlEntry>> Read(
            string text, List<string> errors)
        {
            if (errors == null) throw new ArgumentNullException(nameof(errors));
            Dictionary<string, IReadOnlyList<YamlEntry>> sections = new Dictionary<string, IReadOnlyList<YamlEntry>>(StringComparer.Ordinal);
            List<YamlEntry> current = null;
            // CRLF is folded to LF before splitting, so a lone '\r' from old Mac files stays
            // inside a line and is removed by Trim.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                int lineNo = i + 1;
                string raw = StripComment(lines[i]);
                if (raw.Trim().Length == 0) continue;
                // Indentation is judged on the comment-stripped line, so a line whose first
                // character is a space or tab is an entry however deep it sits.
                bool indented = raw[0] == ' ' || raw[0] == '\t';
                string trimmed = raw.Trim();
                int colon = trimmed.IndexOf(':');
                // colon <= 0 rejects both a missing colon and a line that starts with ':', which
                // would give an empty name.
                if (colon <= 0) { errors.Add($"line {lineNo}: expected 'name: value'"); continue; }
                string name = Unquote(trimmed.Substring(0, colon).Trim());
                string value = trimmed.Substring(colon + 1).Trim();
                if (!indented)
                {
                    // A top-level line with a value clears current, so following indented lines
                    // report "outside a section" rather than joining the previous section.
                    if (value.Length > 0) { errors.Add($"line {lineNo}: a section '{name}:' takes no value"); current = null; }
                    else { current = new List<YamlEntry>(); sections[name] = current; }
                    continue;
                }
                if (current == null) { errors.Add($"line {lineNo}: entry '{name}' outside a section"); continue; }
                // Only a value starting with '{' is a map; a quoted "{...}" is kept as plain text
                // after Unquote.
                if (value.StartsWith("{"))
                {
                    IReadOnlyDictionary<string, string> map = FlowMap(value);
                    if (map == null) { errors.Add($"line {lineNo}: '{name}' has a malformed {{key: value}} map"); continue; }
                    current.Add(new YamlEntry(lineNo, name, null, map));
                }
                else current.Add(new YamlEntry(lineNo, name, Unquote(value), null));
            }
            return sections;
        }

        static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                // A quote opens only where a value starts (line start, space, ':', '{' or ',') and
                // only its own character closes it, so an apostrophe inside a word is plain text.
                if (quote == '\0' && (line[i] == '"' || line[i] == '\'') && (i == 0 || " \t:{,".IndexOf(line[i - 1]) >= 0)) quote = line[i];
                else if (quote != '\0' && line[i] == quote) quote = '\0';
                else if (line[i] == '#' && quote == '\0' && (i == 0 || char.IsWhiteSpace(line[i - 1])))
                    return line.Substring(0, i);
            }
            return line;
        }

        static string Unquote(string value)
        {
            // Strips one matching pair only; a lone quote or mismatched ends leave the value as
            // is.
            if (value.Length >= 2 && (value[0] == '"' || value[0] == '\'') && value[value.Length - 1] == value[0])
                return value.Substring(1, value.Length - 2);
            return value;
        }

        /// <summary>{entrance: 40, inside: 160} -> map, or null for a malformed map.</summary>
        static IReadOnlyDictionary<string, string> FlowMap(string value)
        {
            if (!value.EndsWith("}")) return null;
            // value starts with '{' (the caller checked) and ends with '}', so this drops both
            // braces.
            string inner = value.Substring(1, value.Length - 2).Trim();
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (inner.Length == 0) return map;
            // Splitting on every comma means a quoted value can't hold a comma.
            foreach (string pair in inner.Split(','))
            {
                int colon = pair.IndexOf(':');
                if (colon <= 0) return null;
                string key = Unquote(pair.Substring(0, colon).Trim());
                string val = Unquote(pair.Substring(colon + 1).Trim());
                // A duplicate key, compared case-insensitively, makes the whole map malformed
                // rather than letting the last one win.
                if (key.Length == 0 || map.ContainsKey(key)) return null;
                map[key] = val;
            }
            return map;
        }
    }
}
