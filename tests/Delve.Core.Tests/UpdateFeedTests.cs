/*
 * Builds signed Windows update feeds with a fresh RSA key per test and checks
 * WindowsUpdateFeed.Verify and CopyVerifiedAsync against them. Feed serialises a one-package
 * manifest, signs its bytes with RSA-PSS over SHA-256 and wraps payload and signature as Base64.
 * Optional hooks sign with another key or alter the payload after signing. Verify checks against
 * this key's public PEM for an x64 install at a fixed current time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class UpdateFeedTests
{
    private const string Installer = "https://github.com/example-owner/delve-releases/releases/download/v2.1.0/Delve-Setup.exe";
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly byte[] Download = Encoding.ASCII.GetBytes("installer bytes");
    private readonly RSA key = RSA.Create(2048);

    private byte[] Feed(string version = "2.1.0", string url = Installer, int days = 30, RSA? signer = null, Func<byte[], byte[]>? tamper = null)
    {
        var manifest = new WindowsUpdateManifest(1, Now.AddDays(days),
            [new(version, "x64", url, Convert.ToHexString(SHA256.HashData(Download)), Download.Length)]);
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        var signature = (signer ?? key).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedWindowsUpdate(
            Convert.ToBase64String(tamper?.Invoke(payload) ?? payload), Convert.ToBase64String(signature)));
    }

    private WindowsUpdatePackage? Verify(byte[] feed, string current = "2.0.5") =>
        WindowsUpdateFeed.Verify(feed, key.ExportSubjectPublicKeyInfoPem(), Version.Parse(current), "x64", Now);

    [Fact]
    public void SignedNewerPackageIsOffered()
    {
        Assert.Equal(Installer, Verify(Feed())!.Url);
        // A current version of 2.1 gets no offer for 2.1.0, and an arm64 install gets none from
        // this x64-only feed even when running 1.0.
        Assert.Null(Verify(Feed(), current: "2.1"));
        Assert.Null(WindowsUpdateFeed.Verify(Feed(), key.ExportSubjectPublicKeyInfoPem(), new Version(1, 0), "arm64", Now));
    }

    [Fact]
    public void ForgedExpiredOrForeignFeedsAreRefused()
    {
        using var other = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => Verify(Feed(signer: other)));
        // Changing the version inside the signed payload breaks the signature check.
        Assert.Throws<CryptographicException>(() => Verify(Feed(tamper: payload => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(payload).Replace("2.1.0", "9.1.0")))));
        // An expiry one day before Now, an installer URL other than the release download address,
        // a four-part version and an oversized feed are each refused as invalid data.
        Assert.Throws<InvalidDataException>(() => Verify(Feed(days: -1)));
        Assert.Throws<InvalidDataException>(() => Verify(Feed(url: "https://example.com/Delve-Setup.exe")));
        Assert.Throws<InvalidDataException>(() => Verify(Feed(version: "2.1.0.7")));
        Assert.Throws<InvalidDataException>(() => Verify(new byte[WindowsUpdateFeed.MaximumFeedBytes + 1]));
    }

    [Fact]
    public async Task DownloadIsCheckedAgainstTheSignedHashAndSize()
    {
        var package = Verify(Feed())!;
        using var copy = new MemoryStream();
        await WindowsUpdateFeed.CopyVerifiedAsync(new MemoryStream(Download), copy, package, default);
        Assert.Equal(Download, copy.ToArray());

        var altered = (byte[])Download.Clone();
        altered[0] ^= 1;
        // One flipped bit fails the hash and one extra byte fails the size; Stream.Null discards
        // whatever is copied.
        await Assert.ThrowsAsync<InvalidDataException>(() => WindowsUpdateFeed.CopyVerifiedAsync(new MemoryStream(altered), Stream.Null, package, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => WindowsUpdateFeed.CopyVerifiedAsync(new MemoryStream([.. Download, 0]), Stream.Null, package, default));
    }
}
