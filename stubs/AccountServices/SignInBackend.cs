// Stand-in for the account's sign-in backend: emailed sign-in links, Apple/Discord sign-in
// and linking, sessions, and the account's referral calls, with the accounts kept in memory.
// No email is sent: each sign-in link is printed and can be read back from GET /outbox?email=.
// Each provider has one stand-in person, signed in without a password page.
using System.Security.Cryptography;
using System.Text;

namespace Delve.StandIns;

sealed class SignInBackend
{
    sealed class User(string email)
    {
        public string Id { get; } = Guid.NewGuid().ToString();
        public string Email { get; } = email;
        public string? Name { get; init; }
        public List<string> Identities { get; } = [];
        public string? ReferralCode { get; set; }
        public string? Referrer { get; set; }
    }

    record OtpRequest(string? Email, string? CodeChallenge);
    record TokenRequest(string? AuthCode, string? CodeVerifier, string? RefreshToken);
    record EnsureRequest(string? Referrer);

    readonly object gate = new();
    readonly List<User> users = [];
    readonly Dictionary<string, (User User, string Challenge)> codes = [];
    readonly Dictionary<string, User> accessTokens = [], refreshTokens = [], linkTickets = [];
    readonly Dictionary<string, string> outbox = new(StringComparer.OrdinalIgnoreCase), invites = [];

    public void Map(WebApplication app)
    {
        app.MapPost("/auth/v1/otp", (HttpRequest request, OtpRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Email) || string.IsNullOrEmpty(body.CodeChallenge)) return Error("An email and a code challenge are required.");
            var email = body.Email.Trim().ToLowerInvariant();
            lock (gate)
            {
                var user = users.FirstOrDefault(user => user.Email == email) ?? Add(new User(email));
                if (!user.Identities.Contains("email")) user.Identities.Add("email");
                var link = Return(request.Query["redirect_to"], Code(user, body.CodeChallenge));
                outbox[email] = link;
                Console.WriteLine($"Sign-in link for {email}: {link}");
            }
            return Results.Json(new { });
        });
        app.MapGet("/outbox", (string email) => { lock (gate) return outbox.TryGetValue(email, out var link) ? Results.Text(link) : Results.NotFound(); });
        app.MapGet("/auth/v1/authorize", (string provider, string redirect_to, string code_challenge, string? link) =>
        {
            if (provider is not ("apple" or "discord")) return Results.Redirect(redirect_to + "?error_description=" + Uri.EscapeDataString("Unsupported provider."));
            lock (gate)
            {
                var owner = users.FirstOrDefault(user => user.Identities.Contains(provider));
                User user;
                if (link is not null)
                {
                    if (!linkTickets.Remove(link, out var linking)) return Results.Redirect(redirect_to + "?error_description=" + Uri.EscapeDataString("This link request expired."));
                    if (owner is not null && owner != linking)
                        return Results.Redirect(redirect_to + "?error_description=" + Uri.EscapeDataString($"This {provider} sign-in belongs to another account."));
                    if (!linking.Identities.Contains(provider)) linking.Identities.Add(provider);
                    user = linking;
                }
                else user = owner ?? Add(new User(provider + ".user@example.com") { Name = char.ToUpperInvariant(provider[0]) + provider[1..] + " User", Identities = { provider } });
                var callback = Return(redirect_to, Code(user, code_challenge));
                Console.WriteLine($"{provider} sign-in for {user.Email}: {callback}");
                return Results.Redirect(callback);
            }
        });
        app.MapGet("/auth/v1/user/identities/authorize", (HttpRequest request, string provider, string redirect_to, string code_challenge) =>
            Signed(request, user =>
            {
                var ticket = Token();
                linkTickets[ticket] = user;
                return Results.Json(new { Url = $"{Base(request)}auth/v1/authorize?provider={Uri.EscapeDataString(provider)}&redirect_to={Uri.EscapeDataString(redirect_to)}&code_challenge={Uri.EscapeDataString(code_challenge)}&link={ticket}" });
            }));
        app.MapPost("/auth/v1/token", (string grant_type, TokenRequest body) =>
        {
            lock (gate)
            {
                if (grant_type == "pkce")
                {
                    if (body.AuthCode is null || !codes.Remove(body.AuthCode, out var pending) ||
                        Challenge(body.CodeVerifier ?? "") != pending.Challenge) return Error("This sign-in link is invalid or was already used.");
                    return Session(pending.User);
                }
                if (grant_type == "refresh_token" && body.RefreshToken is not null && refreshTokens.Remove(body.RefreshToken, out var owner))
                    return Session(owner);
                return Error("Invalid grant.");
            }
        });
        app.MapGet("/auth/v1/user", (HttpRequest request) => Signed(request, user => Results.Json(Describe(user))));
        app.MapPost("/auth/v1/logout", (HttpRequest request) => Signed(request, _ =>
        {
            accessTokens.Remove(Bearer(request)!);
            return Results.NoContent();
        }));
        app.MapPost("/rest/v1/rpc/delve_ensure_account", (HttpRequest request, EnsureRequest body) => Signed(request, user =>
        {
            user.ReferralCode ??= Token()[..8].ToUpperInvariant();
            var referrer = body.Referrer?.Trim().ToUpperInvariant();
            if (user.Referrer is null && referrer is not null && referrer != user.ReferralCode && users.Any(other => other.ReferralCode == referrer))
                user.Referrer = referrer;
            return Results.Json(new { user.Email, user.ReferralCode });
        }));
        app.MapPost("/rest/v1/rpc/delve_referral_summary", (HttpRequest request) => Signed(request, user =>
        {
            var confirmed = Confirmed(user);
            return Results.Json(new { Confirmed = confirmed, TierPercent = Math.Min(confirmed, 4) * 25, ReferralsToNext = confirmed >= 4 ? 0 : 1 });
        }));
        // Billing is not rebuilt: the checkout page only names the discount and sells nothing.
        app.MapPost("/rest/v1/rpc/delve_claim_reward", (HttpRequest request) => Signed(request, user =>
            Confirmed(user) is var confirmed and > 0
                ? Results.Json(new { Url = $"{Base(request)}checkout?discount={Math.Min(confirmed, 4) * 25}" })
                : Error("No referral reward has been earned yet.")));
        app.MapGet("/checkout", (int discount) => Results.Text($"Stand-in checkout: {discount}% off. Nothing is sold here and no licence key is issued."));
        // An invite link remembers the visitor's address, so an install there resolves the referral later.
        app.MapGet("/r/{code}", (HttpContext context, string code) =>
        {
            lock (gate) invites[context.Connection.RemoteIpAddress?.ToString() ?? ""] = code.ToUpperInvariant();
            return Results.Text($"You were invited to Delve with code {code.ToUpperInvariant()}. Install Delve and sign in to apply it.");
        });
        app.MapPost("/rest/v1/rpc/delve_deferred_referral", (HttpContext context) =>
        {
            lock (gate) return Results.Json(new { ReferralCode = invites.GetValueOrDefault(context.Connection.RemoteIpAddress?.ToString() ?? "") });
        });
    }

    User Add(User user) { users.Add(user); return user; }
    int Confirmed(User user) => users.Count(other => other.Referrer == user.ReferralCode);

    string Code(User user, string challenge)
    {
        var code = Token();
        codes[code] = (user, challenge);
        return code;
    }

    IResult Session(User user)
    {
        var access = Token();
        var refresh = Token();
        accessTokens[access] = user;
        refreshTokens[refresh] = user;
        return Results.Json(new { AccessToken = access, RefreshToken = refresh, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), User = Describe(user) });
    }

    static object Describe(User user) => new
    {
        user.Id, user.Email,
        UserMetadata = user.Name is null ? new Dictionary<string, string>() : new() { ["full_name"] = user.Name },
        Identities = user.Identities.Select(provider => new { Provider = provider }),
    };

    IResult Signed(HttpRequest request, Func<User, IResult> action)
    {
        lock (gate)
            return Bearer(request) is { } token && accessTokens.TryGetValue(token, out var user)
                ? action(user)
                : Results.Json(new { Message = "Sign in again." }, statusCode: 401);
    }

    static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;
    static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}/";
    static string Return(string? redirect, string code) => (redirect ?? "delve://auth-callback") + "?code=" + code;
    static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static IResult Error(string message) => Results.Json(new { Message = message }, statusCode: 400);
}
