/*
 * Keeps a running tally of bytes and items saved, split into per-owner buckets where the guest
 * bucket changes in place and a signed-in account's changes queue as pending until SyncAsync
 * uploads them. Callers take a SpaceSavedContext from Record or Context and pass it back to Revert
 * so an undo reaches the bucket and reset epoch it was recorded in. BindAccount switches owners
 * and moves any guest total onto the new account. Every change ends in Refresh, which copies the
 * current owner's visible totals into the public Bytes, Items and Since properties.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Delve.Core;

public sealed class SpaceSavedTally
{
    /// <summary>
    /// Guards SyncAsync so a second call made during an upload returns at once instead of sending
    /// the same pending changes twice.
    /// </summary>
    private bool syncing;

    public long Bytes { get; set; }
    public int Items { get; set; }
    public DateTimeOffset? Since { get; set; }
    public Dictionary<string, SpaceSavedBucket> Accounts { get; set; } = new();
    /// <summary>
    /// Maps a retired guest Reset value to the account context that took over its totals, so
    /// reverts using an older guest context are redirected to that account.
    /// </summary>
    public Dictionary<int, SpaceSavedContext> GuestClaims { get; set; } = new();

    [JsonIgnore]
    public string? Owner { get; private set; }

    [JsonIgnore]
    public string SyncMessage { get; private set; } = "Sign in to back up your total.";

    public event Action? Changed;

    private static string Key(string? owner) => owner ?? "guest";

    private SpaceSavedBucket Bucket(string? owner)
    {
        // Normalize runs first so a deserialized tally with a null or empty Accounts still gets a
        // guest bucket.
        Normalize();
        var key = Key(owner);
        if (!Accounts.TryGetValue(key, out var bucket)) Accounts[key] = bucket = new();
        return bucket;
    }

    [JsonIgnore]
    public SpaceSavedContext Context => new(Owner, Bucket(Owner).Reset);

    public void BindAccount(string? owner)
    {
        if (owner == Owner)
        {
            Refresh();
            return;
        }

        // Only when signing into an account with a nonzero guest total is that total queued as a
        // single record change; the guest bucket then restarts with Reset one higher, and the old
        // value is kept in GuestClaims.
        var guest = Bucket(null);
        var local = guest.Visible();
        Owner = owner;
        if (owner is not null && (local.Bytes > 0 || local.Items > 0))
        {
            var account = Bucket(owner);
            account.Pending.Add(new()
            {
                Kind = "record", Bytes = local.Bytes, Items = local.Items, Since = local.Since ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                Generation = account.Known ? account.Visible().Generation : null
            });
            GuestClaims[guest.Reset] = new(owner, account.Reset);
            Accounts["guest"] = new() { Reset = guest.Reset + 1 };
        }
        SyncMessage = owner is null ? "Sign in to back up your total." : "Waiting to sync your account total.";
        Refresh();
    }

    public SpaceSavedContext Record(long bytes, int items, DateTimeOffset now)
    {
        var context = Context;
        Mutate("record", bytes, items, now, context);
        return context;
    }

    public void Revert(long bytes, int items, SpaceSavedContext? context = null) => Mutate("revert", bytes, items, DateTimeOffset.UtcNow, context ?? Context);

    public void Reset() => Mutate("reset", 0, 0, DateTimeOffset.UtcNow, Context);

    private void Mutate(string kind, long bytes, int items, DateTimeOffset now, SpaceSavedContext context)
    {
        // A record or revert with nothing positive to apply is dropped; a reset always goes ahead.
        if (kind != "reset" && bytes <= 0 && items <= 0) return;
        if (context.Account is null && GuestClaims.TryGetValue(context.Reset, out var moved)) context = moved;
        var bucket = Bucket(context.Account);
        // Stale contexts are ignored, e.g. a revert for a record made at Reset 2 does nothing once
        // the bucket is at Reset 3.
        if (context.Reset != bucket.Reset) return;
        var totals = bucket.Visible();
        // Inputs below zero become 0, and a revert is capped at the visible total: reverting 500
        // bytes from 300 removes 300. Since is kept as fractional Unix seconds, so 1,500 ms
        // becomes 1.5.
        var change = new SpaceSavedChange
        {
            Kind = kind, Bytes = kind == "revert" ? Math.Min(totals.Bytes, Math.Max(0, bytes)) : Math.Max(0, bytes),
            Items = kind == "revert" ? Math.Min(totals.Items, Math.Max(0, items)) : Math.Max(0, items),
            Since = kind == "record" ? now.ToUnixTimeMilliseconds() / 1_000.0 : null,
            Generation = bucket.Known ? totals.Generation : null
        };
        if (kind == "reset") bucket.Reset++;
        // Guest changes land in the totals at once; account changes wait in Pending for SyncAsync.
        if (context.Account is null) bucket.Totals.Apply(change);
        else bucket.Pending.Add(change);
        if (Owner is not null) SyncMessage = "Changes saved on this device; waiting to sync.";
        Refresh();
        Changed?.Invoke();
    }

    public async Task SyncAsync(Func<string, IReadOnlyList<SpaceSavedChange>, Task<SpaceSavedTotals>> upload)
    {
        if (syncing || Owner is not { } owner) return;
        syncing = true;
        try
        {
            do
            {
                // Uploads at most 100 changes per round and loops until Pending is empty.
                var batch = Bucket(owner).Pending.Take(100).ToArray();
                var totals = await upload(owner, batch);
                // If the owner changed during the upload, the result is dropped and the finally
                // block clears the flag.
                if (Owner != owner) return;
                var bucket = Bucket(owner);
                var ids = batch.Select(change => change.Id).ToHashSet();
                // Removes by Id, so changes queued during the await stay for the next round.
                bucket.Pending.RemoveAll(change => ids.Contains(change.Id));
                // A newer server generation that no reset in this batch explains still bumps
                // Reset, so contexts captured earlier stop applying.
                if (bucket.Known && totals.Generation > bucket.Totals.Generation
                    && !batch.Any(change => change.Kind == "reset"))
                    bucket.Reset++;
                bucket.Totals = totals; bucket.Known = true;
                Refresh(); Synced?.Invoke();
            } while (Bucket(owner).Pending.Count > 0);
            SyncMessage = "Backed up to your account.";
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or IOException
            or InvalidOperationException or JsonException or UnauthorizedAccessException or CryptographicException)
        {
            if (Owner == owner) SyncMessage = "Saved on this device. Account sync will retry.";
        }
        finally { syncing = false; }
    }

    public event Action? Synced;

    private void Refresh()
    {
        var totals = Bucket(Owner).Visible();
        Bytes = totals.Bytes;
        Items = totals.Items;
        // Converts the stored fractional seconds back to milliseconds, e.g. 1.5 becomes 1,500 ms.
        Since = totals.Since is { } time ? DateTimeOffset.FromUnixTimeMilliseconds((long)(time * 1000)) : null;
    }

    internal void Normalize()
    {
        Bytes = Math.Max(0, Bytes);
        Items = Math.Max(0, Items);
        GuestClaims ??= new();
        // Covers both null and empty; the flat Bytes, Items and Since become the guest bucket's
        // totals.
        if (Accounts is not { Count: > 0 }) Accounts = new()
        {
            ["guest"] = new SpaceSavedBucket { Totals = new()
            { Bytes = Bytes, Items = Items, Since = Since?.ToUnixTimeMilliseconds() / 1_000.0 } }
        };
    }
}

/// <summary>
/// Plain data records for an update manifest and a payload paired with its signature; nothing in
/// this tally uses them.
/// </summary>
public sealed record WindowsUpdateManifest(int Schema, DateTimeOffset Expires, WindowsUpdatePackage[] Packages);
public sealed record WindowsUpdatePackage(string Version, string Architecture, string Url, string Sha256, long Size);
public sealed record SignedWindowsUpdate(string Payload, string Signature);
