/*
 * Decides whether the app may run, from a trial clock kept in the caller's store and a license
 * receipt obtained by activating a key with the license service. Activate, validate and deactivate
 * each run under one semaphore and post a form through Request. On success they persist the result
 * through Save. The status properties recompute from Receipt, the trial start and the current time
 * on every read. A receipt stays valid only if a validation succeeded within the last seven days,
 * so ValidateAsync has to run periodically.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace Delve.Core;

/// <summary>Caller-supplied storage for license and trial values.</summary>
public interface ISecretStore
{
    /// <summary>Reads the value stored under a key.</summary>
    string? Read(string key);
    /// <summary>Stores a value under a key.</summary>
    void Write(string key, string? value);
}

/// <summary>
/// A 14-day trial, Lemon Squeezy activation, offline receipt, and routine validation.
/// Mutating operations are serialized by an internal gate.
/// </summary>
public sealed class DelveLicense(HttpClient http, ISecretStore store, TimeProvider? time = null)
{
    public static readonly Uri Checkout = new("https://khaosstudios.lemonsqueezy.com/checkout/buy/e9f09189-bc49-4468-ba68-a6a31fb23fbb");
    /// <summary>
    /// Loaded once at construction; an absent or malformed stored value leaves it null.
    /// </summary>
    public LicenseReceipt? Receipt { get; private set; } = Load(store);
    private DateTimeOffset Now => (time ?? TimeProvider.System).GetUtcNow();
    /// <summary>
    /// Validated 8 days ago gives false even though the receipt is still stored; a validation time
    /// later than now also gives false.
    /// </summary>
    public bool IsLicensed => Receipt is { Validated: var validated } && validated <= Now && Now - validated <= TimeSpan.FromDays(7);
    /// <summary>
    /// Whole elapsed days are subtracted from 14: 3.5 days in gives 11, 13.2 days gives 1, 20 days
    /// clamps to 0, and a start later than now gives 14.
    /// </summary>
    public int TrialDaysRemaining => Math.Clamp(14 - (int)Math.Floor(Math.Max(0, (Now - trialStart).TotalDays)), 0, 14);
    public bool IsLocked => !IsLicensed && TrialDaysRemaining == 0;
    /// <summary>
    /// With one day remaining the trial runs out within the next day, hence "ends today".
    /// </summary>
    public string StatusText => IsLicensed ? "Licensed" : TrialDaysRemaining == 0 ? "Trial expired" : TrialDaysRemaining == 1 ? "Trial ends today" : $"{TrialDaysRemaining} days left in your trial";
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly DateTimeOffset trialStart = LoadTrialStart(store, time ?? TimeProvider.System);

    private static DateTimeOffset LoadTrialStart(ISecretStore store, TimeProvider time)
    {
        // On the first run there is no stored value, so the trial starts now and is saved in
        // round-trip format.
        var saved = store.Read("trial-start");
        if (saved == null)
        {
            var now = time.GetUtcNow();
            store.Write("trial-start", now.ToString("O"));
            return now;
        }
        // An unparseable stored start falls back to the earliest possible date, so the trial reads
        // as expired rather than restarting.
        return DateTimeOffset.TryParse(saved, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : DateTimeOffset.MinValue;
    }
    private static LicenseReceipt? Load(ISecretStore store)
    {
        // Only JSON errors are swallowed; an exception from the store itself escapes the
        // constructor.
        try { var raw = store.Read("license"); return raw == null ? null : JsonSerializer.Deserialize<LicenseReceipt>(raw); }
        catch (JsonException) { return null; }
    }
    private void Save(LicenseReceipt? receipt) { store.Write("license", receipt == null ? null : JsonSerializer.Serialize(receipt)); Receipt = receipt; }

    /// <summary>
    /// The reply is accepted only when its meta object carries the expected store and product ids.
    /// </summary>
    private static bool CorrectProduct(JsonElement root) =>
        root.TryGetProperty("meta", out var meta) && meta.ValueKind == JsonValueKind.Object
        && meta.TryGetProperty("store_id", out var store) && store.GetInt32() == 300534
        && meta.TryGetProperty("product_id", out var product) && product.GetInt32() == 1175693;

    private async Task ActivateCoreAsync(string key, CancellationToken cancellation = default)
    {
        // Trimming runs before the empty check and before the key is saved.
        key = key.Trim();
        if (key.Length == 0) throw new InvalidOperationException("Enter your Delve license key.");
        using var document = await Request("activate", new() { ["license_key"] = key, ["instance_name"] = Environment.MachineName }, cancellation);
        var root = document.RootElement;
        // If either check fails, nothing is saved and any existing receipt stays.
        if (!root.TryGetProperty("activated", out var activated) || !activated.GetBoolean() || !CorrectProduct(root))
            throw new InvalidOperationException("This key could not activate Delve. Check the key and available device activations.");
        // Validate and deactivate identify this device by this instance id.
        var instance = root.GetProperty("instance").GetProperty("id").GetString();
        if (string.IsNullOrEmpty(instance)) throw new InvalidOperationException("The license service returned no activation.");
        var meta = root.GetProperty("meta");
        // Activation counts as a validation, so IsLicensed is true immediately afterwards.
        Save(new LicenseReceipt(key, instance, meta.TryGetProperty("customer_email", out var email) ? email.GetString() : null, Now));
    }

    private async Task ValidateCoreAsync(CancellationToken cancellation = default)
    {
        if (Receipt is not { } receipt) return;
        // Request throws on a transport or status failure, which leaves the receipt unchanged.
        using var document = await Request("validate", new() { ["license_key"] = receipt.Key, ["instance_id"] = receipt.Instance }, cancellation);
        var root = document.RootElement;
        // A reply that is invalid or names another product discards the receipt rather than
        // leaving it stale.
        Save(root.TryGetProperty("valid", out var valid) && valid.GetBoolean() && CorrectProduct(root)
            ? receipt with { Validated = Now }
            : null);
    }

    private async Task DeactivateCoreAsync(CancellationToken cancellation = default)
    {
        if (Receipt is not { } receipt) return;
        using var document = await Request("deactivate", new() { ["license_key"] = receipt.Key, ["instance_id"] = receipt.Instance }, cancellation);
        // Without confirmation the receipt is kept, so the user can retry.
        if (!document.RootElement.TryGetProperty("deactivated", out var deactivated) || !deactivated.GetBoolean())
            throw new InvalidOperationException("Could not deactivate this device. Please try again.");
        Save(null);
    }

    /// <summary>
    /// Each public operation goes through Serialized, so reads and writes of Receipt never
    /// interleave.
    /// </summary>
    public Task ActivateAsync(string key, CancellationToken cancellation = default) => Serialized(() => ActivateCoreAsync(key, cancellation), cancellation);
    public Task ValidateAsync(CancellationToken cancellation = default) => Serialized(() => ValidateCoreAsync(cancellation), cancellation);
    public Task DeactivateAsync(CancellationToken cancellation = default) => Serialized(() => DeactivateCoreAsync(cancellation), cancellation);

    /// <summary>Runs a license operation exclusively and always releases the gate once it was acquired.</summary>
    private async Task Serialized(Func<Task> action, CancellationToken cancellation)
    {
        // If cancellation fires during the wait, it throws before the try block, so no Release
        // runs.
        await gate.WaitAsync(cancellation);
        try { await action(); }
        finally { gate.Release(); }
    }

    /// <summary>Posts to a Lemon Squeezy license endpoint and parses the JSON response; throws on an unsuccessful status.</summary>
    private async Task<JsonDocument> Request(string action, Dictionary<string, string> values, CancellationToken cancellation)
    {
        // The action name selects the endpoint path.
        using var content = new FormUrlEncodedContent(values);
        using var request = new HttpRequestMessage(HttpMethod.Post, $"https://api.lemonsqueezy.com/v1/licenses/{action}") { Content = content };
        request.Headers.Accept.ParseAdd("application/json");
        using var response = await http.SendAsync(request, cancellation);
        // The error body is not read; callers see only this generic message.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("The license service could not complete this request. Check your connection and license key.");
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation));
    }
}
