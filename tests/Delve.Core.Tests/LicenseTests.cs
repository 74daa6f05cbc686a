/*
 * Drives DelveLicense through a settable clock, an in-memory secret store and an HTTP client whose
 * handler refuses every key. This lets trial arithmetic, persistence of the trial start and failed
 * activation be checked with no network and no real calendar. Each test gets fresh instances of
 * all three fields, and the clock is moved between assertions on the same license object.
 */
using System.Net;
using Delve.Core;

namespace Delve.Core.Tests;

public sealed class LicenseTests
{
    /// <summary>
    /// Fixed starting instant; every trial check below is a whole number of days after it.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
    private readonly Clock clock = new() { Now = Start };
    private readonly MemorySecrets store = new();
    private readonly HttpClient refusing = new(new Refusing());

    [Fact]
    public void TrialRunsFourteenDaysFromTrialStartThenLocks()
    {
        // Constructing the license is enough to record the trial start under "trial-start", as the
        // next line reads it straight back.
        var license = new DelveLicense(refusing, store, clock);
        Assert.Equal(Start, DateTimeOffset.Parse(store.Read("trial-start")!));
        Assert.Equal((14, "14 days left in your trial", false), (license.TrialDaysRemaining, license.StatusText, license.IsLocked));

        // Thirteen days in, 14 - 13 leaves 1, which reads as ending today rather than as 1 day
        // left.
        clock.Now = Start.AddDays(13);
        Assert.Equal((1, "Trial ends today", false), (license.TrialDaysRemaining, license.StatusText, license.IsLocked));

        clock.Now = Start.AddDays(14);
        Assert.Equal((0, "Trial expired", true), (license.TrialDaysRemaining, license.StatusText, license.IsLocked));
        Assert.False(license.IsLicensed);
    }

    [Fact]
    public void TrialStartIsKeptAcrossStartsAndUnreadableValuesLock()
    {
        _ = new DelveLicense(refusing, store, clock);
        clock.Now = Start.AddDays(10);
        // A second license on the same store keeps the first start, so 10 days in leaves 14 - 10 =
        // 4.
        Assert.Equal(4, new DelveLicense(refusing, store, clock).TrialDaysRemaining);

        // A start that cannot be parsed locks the app rather than starting a new trial.
        store.Write("trial-start", "not a date");
        Assert.True(new DelveLicense(refusing, store, clock).IsLocked);
    }

    [Fact]
    public async Task ActivationNeedsAKeyTheServiceAccepts()
    {
        var license = new DelveLicense(refusing, store, clock);
        clock.Now = Start.AddDays(20);

        await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateAsync("   "));
        // A refused key also throws; the expired trial stays locked and nothing is saved under
        // "license".
        await Assert.ThrowsAsync<InvalidOperationException>(() => license.ActivateAsync("SOME-KEY"));
        Assert.True(license.IsLocked);
        Assert.Null(store.Read("license"));
    }

    /// <summary>A licence service that answers every activation with a refusal.</summary>
    private sealed class Refusing : HttpMessageHandler
    {
        /// <summary>
        /// The answer is 200 OK with an activated:false body, so the refusal has to be read from
        /// the JSON, not from the status code.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"activated":false,"error":"license_key not found"}"""),
            });
    }
}

/// <summary>
/// Time source whose current time is whatever the test last assigned to Now.
/// </summary>
internal sealed class Clock : TimeProvider
{
    public DateTimeOffset Now;
    public override DateTimeOffset GetUtcNow() => Now;
}

internal sealed class MemorySecrets : ISecretStore
{
    private readonly Dictionary<string, string> values = [];
    public string? Read(string key) => values.GetValueOrDefault(key);
    public void Write(string key, string? value)
    {
        // Writing null deletes the key, so a later Read returns null.
        if (value is null) values.Remove(key); else values[key] = value;
    }
}
