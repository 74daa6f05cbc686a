using System.Text.Json.Serialization;

namespace Delve.Core;

/// <summary>One record, revert or reset of the space-saved total, as it is queued and uploaded.</summary>
public sealed class SpaceSavedChange
{
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("items")] public int Items { get; set; }
    [JsonPropertyName("since")] public double? Since { get; set; }
    [JsonPropertyName("generation")] public long? Generation { get; set; }
}

/// <summary>The account (null for the guest) and reset number a change was made under.</summary>
public sealed record SpaceSavedContext(string? Account, int Reset);
