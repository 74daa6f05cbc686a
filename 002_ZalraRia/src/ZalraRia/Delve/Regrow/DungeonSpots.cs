/*
 * Recorded spots (a prefab hash with position and rotation) move in two forms. RecordFile reads
 * and writes them as lines of text, alongside the day each zone was last visited. DungeonSpots
 * packs them into bytes and reads them back. Parse keeps reading past bad lines and gathers them
 * in Errors instead of throwing. Decode checks the version and the length before reading any spot,
 * so bytes that do not fit give an empty list.
 */
using System.Collections.Generic;
using System.IO;

namespace ZalraRia.Delve.Regrow
{
    /// <summary>One recorded spot: a prefab hash with its position and rotation. Read and written as text by <see cref="RecordFile"/> and as bytes by <see cref="DungeonSpots"/>.</summary>
    public readonly struct RecordSpot
    {
        public RecordSpot(int prefab, Engine.Vec3 position, Engine.Vec3 rotation)
        {
            this.Prefab = prefab;
            this.Position = position;
            this.Rotation = rotation;
        }

        public int Prefab { get; }
        public Engine.Vec3 Position { get; }
        public Engine.Vec3 Rotation { get; }
    }

    /// <summary>A read of the recorder's text file: its spots, the day each zone was last visited, and the lines that could not be read.</summary>
    public sealed class RecordFile
    {
        private RecordFile(IReadOnlyList<RecordSpot> spots, IReadOnlyDictionary<(int, int), int> visits, IReadOnlyList<string> errors)
        {
            this.Spots = spots;
            this.Visits = visits;
            this.Errors = errors;
        }

        public IReadOnlyList<RecordSpot> Spots { get; }
        public IReadOnlyDictionary<(int, int), int> Visits { get; }
        public IReadOnlyList<string> Errors { get; }

        public static RecordFile Parse(string text)
        {
            var spots = new List<RecordSpot>();
            var visits = new Dictionary<(int, int), int>();
            var errors = new List<string>();
            var c = System.Globalization.CultureInfo.InvariantCulture;
            // Null text reads as empty. Changing CRLF to LF keeps a stray \r off the last field.
            // The empty line left after a final newline is skipped below.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                // Splitting on single spaces means a doubled space makes an empty part, which
                // fails the count check or the parse and ends up in errors.
                string[] parts = line.Split(' ');
                try
                {
                    // A spot line needs eight parts: the tag, the prefab, three position values
                    // and three rotation values.
                    if (parts[0] == "S" && parts.Length == 8)
                    {
                        spots.Add(new RecordSpot(
                            int.Parse(parts[1], c),
                            new Engine.Vec3(float.Parse(parts[2], c), float.Parse(parts[3], c), float.Parse(parts[4], c)),
                            new Engine.Vec3(float.Parse(parts[5], c), float.Parse(parts[6], c), float.Parse(parts[7], c))));
                    }
                    else if (parts[0] == "V" && parts.Length == 4)
                    {
                        // When a zone appears twice, the later line's day wins.
                        visits[(int.Parse(parts[1], c), int.Parse(parts[2], c))] = int.Parse(parts[3], c);
                    }
                    else
                    {
                        // Unknown tags and wrong part counts are recorded, not thrown. Line
                        // numbers in the message count from 1.
                        errors.Add("line " + (i + 1) + ": skipped: " + line);
                    }
                }
                catch (System.FormatException)
                {
                    // Only format and overflow failures are caught here, so any other exception
                    // still leaves Parse.
                    errors.Add("line " + (i + 1) + ": skipped: " + line);
                }
                catch (System.OverflowException)
                {
                    errors.Add("line " + (i + 1) + ": skipped: " + line);
                }
            }

            return new RecordFile(spots, visits, errors);
        }

        /// <summary>The file as the recorder writes it: a header comment, then the spots, then the visits ordered by zone.</summary>
        public static string Write(IEnumerable<RecordSpot> spots, IReadOnlyDictionary<(int, int), int> visits)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var o = new System.Text.StringBuilder("# Delve regrow records. S = spot (prefab x y z rx ry rz), V = zone last visited (zone x, zone y, day).\n");
            foreach (RecordSpot s in spots)
            {
                // The invariant culture keeps '.' as the decimal point, and "R" writes each float
                // so that Parse reads back the same value.
                o.Append(string.Format(c, "S {0} {1:R} {2:R} {3:R} {4:R} {5:R} {6:R}\n",
                    s.Prefab, s.Position.X, s.Position.Y, s.Position.Z, s.Rotation.X, s.Rotation.Y, s.Rotation.Z));
            }

            // Sorting by zone x, then zone y, makes the output the same whatever order the
            // dictionary holds its entries in.
            foreach (var v in visits.OrderBy(k => k.Key.Item1).ThenBy(k => k.Key.Item2))
            {
                o.Append(string.Format(c, "V {0} {1} {2}\n", v.Key.Item1, v.Key.Item2, v.Value));
            }

            return o.ToString();
        }
    }

    /// <summary>The recorded spots as bytes for a room's ZDO: a version, a count, then each spot.</summary>
    public static class DungeonSpots
    {
        private const int Version = 1;

        public static byte[] Encode(IReadOnlyCollection<RecordSpot> spots)
        {
            if (spots == null)
            {
                throw new System.ArgumentNullException(nameof(spots));
            }

            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Layout: an Int32 version and an Int32 count, then for each spot an Int32 prefab
                // and six singles, 28 bytes per spot. Decode reads in this exact order.
                w.Write(Version);
                w.Write(spots.Count);
                foreach (RecordSpot s in spots)
                {
                    w.Write(s.Prefab);
                    Write(w, s.Position);
                    Write(w, s.Rotation);
                }

                // Flushing first makes sure any buffered writes reach the stream before ToArray
                // copies it.
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>The spots here, and none when the bytes are not this format's. A newer server's bytes decode to nothing rather than to a mangled set of places to build.</summary>
        public static IReadOnlyList<RecordSpot> Decode(byte[] data)
        {
            var spots = new List<RecordSpot>();
            // Fewer than 8 bytes cannot hold both the version and the count.
            if (data == null || data.Length < 8)
            {
                return spots;
            }

            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadInt32() != Version)
                {
                    return spots;
                }

                int count = r.ReadInt32();
                // The size check uses long arithmetic so a huge count cannot overflow. For
                // example, a count of 2 needs at least 8 + 56 = 64 bytes. Any extra bytes after
                // the last spot are ignored.
                if (count < 0 || data.Length < 8L + (count * 28L))
                {
                    return new List<RecordSpot>();
                }

                for (int k = 0; k < count; k++)
                {
                    // C# evaluates arguments left to right, so this reads the prefab, then the
                    // position, then the rotation, matching Encode.
                    spots.Add(new RecordSpot(r.ReadInt32(), Read(r), Read(r)));
                }
            }

            return spots;
        }

        /// <summary>
        /// Writes X, then Y, then Z, the order Read expects.
        /// </summary>
        private static void Write(BinaryWriter w, Engine.Vec3 v)
        {
            w.Write(v.X);
            w.Write(v.Y);
            w.Write(v.Z);
        }

        private static Engine.Vec3 Read(BinaryReader r)
        {
            return new Engine.Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }
    }
}
