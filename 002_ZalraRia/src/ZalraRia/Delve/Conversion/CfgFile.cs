/*
 * Parses ini-style text once into a map keyed by section and key, then answers lookups from it,
 * and Parse is the only way to build one. Text is the base lookup, and Bool, Int and Float parse
 * its result, so a missing key and an unparsable value both come back as null. SectionOf scans
 * every key to find which section holds a name.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Delve.Conversion
{
    /// <summary>
    /// An ini-style .cfg file: [section] headers over key=value lines,
    /// '#' and ';' starting comments (only at a line's start), CRLF or LF.
    /// </summary>
    public sealed class CfgFile
    {
        /// <summary>
        /// The tuple keys compare strings ordinally, so section and key names are case-sensitive.
        /// </summary>
        readonly Dictionary<(string Section, string Key), string> values;

        CfgFile(Dictionary<(string Section, string Key), string> values) { this.values = values; }

        public IEnumerable<(string Section, string Key, string Text)> Entries
        {
            get { foreach (KeyValuePair<(string Section, string Key), string> pair in values) yield return (pair.Key.Section, pair.Key.Key, pair.Value); }
        }

        public static CfgFile Parse(string text)
        {
            Dictionary<(string, string), string> map = new Dictionary<(string, string), string>();
            // Lines before the first header belong to section "", and a "[]" header also switches
            // back to it.
            string section = "";
            foreach (string raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                // The line is split at the first '=', so "a=b=c" gives key a and value "b=c". A
                // line with no '=', or one that starts with '=', is dropped without notice, and a
                // key repeated within one section keeps its last value.
                int equals = line.IndexOf('=');
                if (equals > 0)
                    map[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            return new CfgFile(map);
        }

        /// <summary>Null when the setting is absent, so a caller can tell "off" from "not set".</summary>
        public string Text(string section, string key)
        {
            return values.TryGetValue((section, key), out string value) ? value : null;
        }

        public bool? Bool(string section, string key)
        {
            // bool.TryParse accepts only true or false, in any letter case, so "1" or "yes" gives
            // null.
            return bool.TryParse(Text(section, key), out bool parsed) ? parsed : null;
        }

        public int? Int(string section, string key)
        {
            return int.TryParse(Text(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : null;
        }

        public float? Float(string section, string key)
        {
            // NaN and infinity come back as null, the same as an unparsable string.
            return float.TryParse(Text(section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                && !float.IsNaN(parsed) && !float.IsInfinity(parsed) ? parsed : null;
        }

        /// <summary>The section holding entry `key`, for an unscoped lookup; null when absent or when a name is ambiguous.</summary>
        public string SectionOf(string key)
        {
            // found starts as null, and section "" is not null, so a key from before any header
            // still counts as a match.
            string found = null;
            foreach ((string section, string name) in values.Keys)
                if (name == key)
                {
                    if (found != null) return null;
                    found = section;
                }
            return found;
        }
    }
}
