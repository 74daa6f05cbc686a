using System;

namespace ZalraRia.Delve.Data
{
    /// <summary>
    /// A string hash with a fixed algorithm: unlike string.GetHashCode it gives
    /// the same value on every run.
    /// </summary>
    public static class StableHash
    {
        /// <summary>0x7fffffff-masked, so the id is never negative.</summary>
        public static int CustomType(string identity)
        {
            // Clearing the sign bit maps, e.g., -5 (0xFFFFFFFB) to 0x7FFFFFFB rather than to 5.
            return Of(identity) & 0x7fffffff;
        }

        public static int Of(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            int hash = 5381;
            int hash2 = 5381;
            int i = 0;
            while (i < text.Length)
            {
                // An embedded '\0' ends the hash early, so "ab\0c" hashes the same as "ab".
                if (text[i] == '\0')
                    break;

                // Shift and add bind tighter than '^', so this is (hash*33) ^ ch; the arithmetic
                // wraps silently in unchecked int.
                hash = (hash << 5) + hash ^ text[i];
                // Characters alternate between two accumulators: even indexes feed hash, odd ones
                // hash2.
                if (i == text.Length - 1 || text[i + 1] == '\0')
                    break;

                hash2 = (hash2 << 5) + hash2 ^ text[i + 1];
                i += 2;
            }
            // Wraps on overflow; the result can be negative, which CustomType masks off.
            return hash + hash2 * 1566083941;
        }
    }
}
