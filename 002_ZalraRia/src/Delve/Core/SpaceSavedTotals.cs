/*
 * Keeps running totals of bytes and items saved, where changes are applied on top of a stored
 * snapshot, and checks a signed update feed before streaming an installer. Apply folds one change
 * into the totals and uses the generation to drop changes stamped before a reset. Visible replays
 * pending changes over a copy. Verify checks the RSA-PSS signature before parsing the manifest,
 * picks the one package for the architecture and returns it only if it is newer. CopyVerifiedAsync
 * then copies the download while checking its size and SHA-256.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Delve.Core;

public sealed class SpaceSavedTotals
{
    [JsonPropertyName("bytes")] public long Bytes { get; set; }
    [JsonPropertyName("items")] public int Items { get; set; }
    [JsonPropertyName("since")] public double? Since { get; set; }
    [JsonPropertyName("generation")] public long Generation { get; set; }

    public SpaceSavedTotals Copy() => new()
    {
        Bytes = Bytes,
        Items = Items,
        Since = Since,
        Generation = Generation,
    };

    public void Apply(SpaceSavedChange change)
    {
        // A change with a generation applies only while that generation matches, and a change with
        // no generation always applies. For example, after a reset moves Generation from 3 to 4,
        // changes stamped 3 are ignored.
        if (change.Generation is { } generation && generation != Generation) return;

        switch (change.Kind)
        {
            case "reset":
                Bytes = 0;
                Items = 0;
                Since = null;
                Generation++;
                break;
            case "record":
                // Saturating add: Bytes of long.MaxValue - 5 plus 10 gives long.MaxValue instead
                // of wrapping to a negative value.
                Bytes = change.Bytes > long.MaxValue - Bytes ? long.MaxValue : Bytes + change.Bytes;
                // Widening to long before adding keeps the sum from overflowing, and the result is
                // then clamped to int.MaxValue.
                Items = (int)Math.Min(int.MaxValue, (long)Items + change.Items);
                // Keeps the earliest value. A current value of 100 and an incoming 50 give 50. A
                // null incoming value keeps the current one, and a null current value takes the
                // incoming one.
                Since = Since is double current ? Math.Min(current, change.Since ?? current) : change.Since;
                break;
            case "revert":
                // Revert clamps at zero and leaves Since and Generation unchanged.
                Bytes = Math.Max(0, Bytes - change.Bytes);
                Items = Math.Max(0, Items - change.Items);
                break;
        }
    }
}

public sealed class SpaceSavedBucket
{
    public SpaceSavedTotals Totals { get; set; } = new();
    public bool Known { get; set; }
    public int Reset { get; set; }
    public List<SpaceSavedChange> Pending { get; set; } = [];

    public SpaceSavedTotals Visible()
    {
        // Working on a copy leaves the stored Totals untouched. A pending reset raises the copy's
        // generation, so later pending changes stamped with the old generation drop out.
        var result = Totals.Copy();
        foreach (var change in Pending) result.Apply(change);
        return result;
    }
}

public static class WindowsUpdateFeed
{
    public const int MaximumFeedBytes = 64 * 1024;
    public const long MaximumInstallerBytes = 512L * 1024 * 1024;

    public static WindowsUpdatePackage? Verify(byte[] feed, string publicKey, Version current, string architecture, DateTimeOffset now)
    {
        if (feed.Length > MaximumFeedBytes) throw new InvalidDataException("Update feed is too large.");
        var envelope = JsonSerializer.Deserialize<SignedWindowsUpdate>(feed) ?? throw new InvalidDataException("Missing update feed.");
        // The signature is checked over these exact bytes before the manifest is parsed from them.
        var payload = Convert.FromBase64String(envelope.Payload);
        using var key = System.Security.Cryptography.RSA.Create();
        key.ImportFromPem(publicKey);
        if (!key.VerifyData(payload, Convert.FromBase64String(envelope.Signature), System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pss))
        {
            throw new System.Security.Cryptography.CryptographicException("Update signature is invalid.");
        }

        var manifest = JsonSerializer.Deserialize<WindowsUpdateManifest>(payload) ?? throw new InvalidDataException("Missing update manifest.");
        if (manifest.Schema != 1 || manifest.Expires <= now || manifest.Packages is null) throw new InvalidDataException("Unsupported or expired update feed.");
        if (manifest.Packages.Any(package => package is null)) throw new InvalidDataException("Missing update package.");
        var matches = manifest.Packages.Where(package => package.Architecture == architecture).ToArray();
        if (matches.Length > 1) throw new InvalidDataException("Duplicate update architecture.");
        if (matches.Length == 0) return null;
        var package = matches[0];
        if (!Version.TryParse(package.Version, out var version) || version.Build < 0 || version.Revision > 0 ||
            package.Size is <= 0 or > MaximumInstallerBytes || package.Sha256 is not { Length: 64 } ||
            !package.Sha256.All(Uri.IsHexDigit) || !AllowedInstaller(package.Url))
        {
            throw new InvalidDataException("Invalid update package.");
        }
        var comparable = new Version(version.Major, version.Minor, version.Build);
        // Both sides compare on three parts, and a two-part current version has Build -1, which is
        // clamped to 0. With current 1.2 and package 1.2.0, the package is not newer, so null is
        // returned.
        return comparable > new Version(current.Major, current.Minor, Math.Max(0, current.Build)) ? package : null;
    }

    public static bool AllowedInstaller(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && uri.Host == "github.com" && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
        uri.Query.Length == 0 && uri.Fragment.Length == 0 &&
        uri.AbsolutePath.StartsWith("/example-owner/delve-releases/releases/download/", StringComparison.Ordinal) &&
        uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    public static async Task CopyVerifiedAsync(Stream source, Stream destination, WindowsUpdatePackage package, CancellationToken cancellationToken)
    {
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        var buffer = new byte[80 * 1024];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) != 0)
        {
            total += read;
            // Checking each chunk stops an oversized stream before more than the declared size is
            // written.
            if (total > package.Size || total > MaximumInstallerBytes) throw new InvalidDataException("Update download is too large.");
            hash.AppendData(buffer, 0, read);
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
        // The bytes have already been written to the destination when this check fails.
        if (total != package.Size || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            hash.GetHashAndReset(), Convert.FromHexString(package.Sha256!)))
        {
            throw new InvalidDataException("Update download verification failed.");
        }
    }
}
