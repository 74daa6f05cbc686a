/*
 * Immutable records that System.Text.Json binds to snake_case JSON fields through
 * JsonPropertyName, covering a sign-in session with its user and identity providers, a profile,
 * and referral counts.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Delve.Core;

/// <summary>
/// User defaults to null, so a session payload without a user object still binds.
/// </summary>
public sealed record AccountSession(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_at")] long ExpiresAt,
    [property: JsonPropertyName("user")] AccountUser? User = null);

/// <summary>
/// Metadata stays a raw JsonElement, so user_metadata of any shape is kept unparsed.
/// </summary>
public sealed record AccountUser(
    [property: JsonPropertyName("email")] string? Email = null,
    [property: JsonPropertyName("user_metadata")] JsonElement? Metadata = null,
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("identities")] AccountIdentity[]? Identities = null);

public sealed record AccountIdentity([property: JsonPropertyName("provider")] string? Provider);

public sealed record AccountProfile(
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("referral_code")] string? ReferralCode);

public sealed record ReferralSummary(
    [property: JsonPropertyName("confirmed")] int Confirmed,
    [property: JsonPropertyName("tier_percent")] int TierPercent,
    [property: JsonPropertyName("referrals_to_next")] int ReferralsToNext);
