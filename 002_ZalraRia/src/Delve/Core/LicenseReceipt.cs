/*
 * Immutable record holding a license key, instance, optional email and validation timestamp.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Delve.Core;

public sealed record LicenseReceipt(
    string Key,
    string Instance,
    string? Email,
    DateTimeOffset Validated);
