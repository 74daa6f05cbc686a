using System;
using System.Collections.Generic;

namespace ZalraRia.Delve.Chests
{
    // The excluded prefabs, parsed from their one-line, comma-separated setting.
    public sealed class ChestExclusions
    {
        public int Count => excluded.Count;

        // True when the text changed.
        public bool Update(string value)
        {
            // The same text again leaves the set untouched, so callers can call Update on every
            // settings change and rebuild only on a real change.
            if (string.Equals(current, value, StringComparison.Ordinal)) return false;
            excluded.Clear();
            // Pieces are trimmed and empty ones dropped, so "a, ,b," gives two entries; matching
            // stays case-sensitive.
            foreach (var piece in value.Split(',')) if (piece.Trim().Length > 0) excluded.Add(piece.Trim());
            current = value;
            return true;
        }

        // False when the prefab is on the list.
        public bool Allows(string prefab) => !excluded.Contains(prefab);

        /// <summary>
        /// Forgetting the text makes the next Update rebuild even when it is given the same value.
        /// </summary>
        public void Clear()
        {
            excluded.Clear();
            current = null;
        }

        private readonly HashSet<string> excluded = new HashSet<string>(StringComparer.Ordinal);
        private string current;
    }
}
