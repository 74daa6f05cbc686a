/*
 * Reads and writes the sidecar as JSON. Parse builds a Sidecar from text and collects problems as
 * notes, and Write serializes the collections back in a stable order. ImportRestockRegen merges a
 * RecordFile's spots and visits into the same collections. ReadOnly is set only inside Parse;
 * Write does not check it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Regrow;

namespace ZalraRia.Delve.Runtime
{
    /// <summary>
    /// What the mod keeps beside a world save (&lt;world&gt;.delve.json): the world object spots, when
    /// each zone was last visited, the kinds asked to regenerate without waiting, and whether
    /// RestockRegen's records were carried over. A file written by a newer version, or one that
    /// cannot be read, is kept read-only so it is never overwritten.
    /// </summary>
    public sealed class Sidecar
    {
        /// <summary>The layout this version writes.</summary>
        public const int Version = 1;

        public List<RecordSpot> Spots { get; } = new List<RecordSpot>();
        /// <summary>
        /// Keyed by zone coordinates (x, z), with at most one stamp per zone.
        /// </summary>
        public Dictionary<(int, int), Stamp> Visits { get; } = new Dictionary<(int, int), Stamp>();
        public HashSet<DelveKind> RegenerateNow { get; } = new HashSet<DelveKind>();
        public bool ImportedRestockRegen { get; set; }
        /// <summary>
        /// Only Parse sets this, for a newer version or an unreadable file.
        /// </summary>
        public bool ReadOnly { get; private set; }

        /// <summary>A fresh sidecar for null text; problems come back as notes, never as exceptions.</summary>
        public static Sidecar Parse(string text, out List<string> notes)
        {
            notes = new List<string>();
            var sidecar = new Sidecar();
            // Null text gives an empty, writable sidecar with no notes.
            if (text == null) return sidecar;
            try
            {
                // A root that is not a JSON object becomes a FormatException and falls to the
                // catch below.
                JsonObject root = JsonNode.Parse(text) as JsonObject ?? throw new FormatException("not a JSON object");
                // A missing version counts as 0; version 2, for example, is still read in full but
                // marked read-only.
                int version = (int?)root["version"] ?? 0;
                if (version > Version)
                {
                    sidecar.ReadOnly = true;
                    notes.Add("written by a newer version (" + version + "); it is read but never written");
                }
                sidecar.ImportedRestockRegen = (bool?)root["importedRestockRegen"] ?? false;
                // A missing or non-array field reads as empty; a kind name that does not parse is
                // noted and skipped.
                foreach (JsonNode kind in root["regenerateNow"] as JsonArray ?? new JsonArray())
                    if (Enum.TryParse((string)kind, out DelveKind parsed)) sidecar.RegenerateNow.Add(parsed);
                    else notes.Add("unknown kind " + kind?.ToJsonString() + " skipped");
                foreach (JsonNode spot in root["spots"] as JsonArray ?? new JsonArray())
                {
                    // The per-spot catch drops only the malformed spot and keeps reading the rest.
                    try { sidecar.Spots.Add(new RecordSpot((int)spot["prefab"], Vec(spot["position"]), Vec(spot["rotation"]))); }
                    catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is NullReferenceException) { notes.Add("a spot could not be read and was skipped"); }
                }
                foreach (JsonNode visit in root["visits"] as JsonArray ?? new JsonArray())
                {
                    try
                    {
                        double? day = (double?)visit["day"];
                        string utc = (string)visit["utc"];
                        // The stamp is built from whichever of day and utc is present; with
                        // neither, no visit is stored, and a zone listed twice keeps the later
                        // stamp.
                        Stamp? stamp = day.HasValue && utc != null ? Stamp.At(day.Value, Utc(utc))
                            : day.HasValue ? Stamp.DayOnly(day.Value) : utc != null ? Stamp.UtcOnly(Utc(utc)) : null;
                        if (stamp.HasValue) sidecar.Visits[((int)visit["x"], (int)visit["z"])] = stamp.Value;
                    }
                    catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is ArgumentException || e is NullReferenceException) { notes.Add("a zone visit could not be read and was skipped"); }
                }
            }
            catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException)
            {
                // A failure at this level discards everything read so far and leaves an empty,
                // read-only sidecar.
                sidecar = new Sidecar { ReadOnly = true };
                notes.Add("unreadable (" + e.Message + "); it is left as it is and nothing is saved over it");
            }
            return sidecar;
        }

        public string Write()
        {
            // The version written is always the current Version, whatever was read.
            var root = new JsonObject
            {
                ["version"] = Version,
                ["importedRestockRegen"] = ImportedRestockRegen,
                ["regenerateNow"] = new JsonArray(RegenerateNow.OrderBy(k => k).Select(k => (JsonNode)k.ToString()).ToArray()),
                ["spots"] = new JsonArray(Spots.Select(s => (JsonNode)new JsonObject
                {
                    ["prefab"] = s.Prefab, ["position"] = Array(s.Position), ["rotation"] = Array(s.Rotation)
                }).ToArray()),
                ["visits"] = new JsonArray(Visits.OrderBy(v => v.Key.Item1).ThenBy(v => v.Key.Item2).Select(v => (JsonNode)new JsonObject
                {
                    ["x"] = v.Key.Item1, ["z"] = v.Key.Item2,
                    ["day"] = v.Value.HasDay ? v.Value.Day : null,
                    ["utc"] = v.Value.HasUtc ? v.Value.Utc.ToString("o", CultureInfo.InvariantCulture) : null,
                }).ToArray()),
            };
            return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Takes RestockRegen's spots and zone visits: a spot already kept at the same place is
        /// skipped, and a zone visited here keeps its own stamp.
        /// </summary>
        public ImportCount ImportRestockRegen(RecordFile file)
        {
            // Keys combine the prefab with SpotIndex.Key of the position, so spots repeated within
            // the file are skipped as well.
            var kept = new HashSet<(int, (int, int, int))>(Spots.Select(s => (s.Prefab, SpotIndex.Key(s.Position))));
            int spots = 0, visits = 0;
            foreach (RecordSpot spot in file.Spots)
                if (kept.Add((spot.Prefab, SpotIndex.Key(spot.Position)))) { Spots.Add(spot); spots++; }
            foreach (var visit in file.Visits)
                if (!Visits.ContainsKey(visit.Key)) { Visits[visit.Key] = Stamp.DayOnly(visit.Value); visits++; }
            // Set even when nothing new was added.
            ImportedRestockRegen = true;
            return new ImportCount(spots, visits);
        }

        private static JsonArray Array(Vec3 v) => new JsonArray(v.X, v.Y, v.Z);

        /// <summary>
        /// Needs an array of at least three numbers; anything else throws, and the callers catch
        /// it.
        /// </summary>
        private static Vec3 Vec(JsonNode node) => new Vec3((float)node[0], (float)node[1], (float)node[2]);

        /// <summary>
        /// A time with no offset is taken as UTC; one with an offset is converted to UTC.
        /// </summary>
        private static DateTime Utc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }
}
