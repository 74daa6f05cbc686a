/*
 * Exercises VelrivelAccount, DelveLicense and AccountWindow against locally running test services
 * reached through one shared base address. Sign-in follows one path: a request starts it, and the
 * test fetches the resulting callback, from the outbox for e-mail or from a redirect's Location
 * for providers. The test then hands that callback to CompleteSignInAsync. Window tests show an
 * AccountWindow, raise clicks directly and wait for IsBusy to clear before reading the visual
 * tree. Tests read the secret store back to check what sign-in, sign-out and activation persist.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;
using Delve.StandIns;

namespace Delve.Desktop.Tests;

// Account and licence jobs against the stand-in services (stubs/AccountServices), started once on
// a free loopback port.
public sealed class AccountTests
{
    /// <summary>
    /// Read through Lazy, so the address is resolved on first use and shared by every test.
    /// </summary>
    static readonly Lazy<Uri> Services = StandInServices.Shared;
    /// <summary>
    /// Redirects are not followed, so Return can read the Location header itself.
    /// </summary>
    static readonly HttpClient Browser = new(new HttpClientHandler { AllowAutoRedirect = false });

    static VelrivelAccount Account(ISecretStore store) =>
        new(new HttpClient { BaseAddress = Services.Value }, store, "anon-key");

    // The stand-in's printed sign-in link for an address.
    static Task<string> Mail(string email) => Browser.GetStringAsync(new Uri(Services.Value, "outbox?email=" + email));

    static async Task<VelrivelAccount> SignInByEmail(string email, VelrivelAccount? account = null)
    {
        // Uses a fresh account with its own store unless the caller supplies one.
        account ??= Account(new WindowsSecretStore(true));
        await account.SendMagicLinkAsync(email, default);
        // The mail is looked up under the normalized address, so padded or mixed-case input still
        // finds its link.
        await account.CompleteSignInAsync(await Mail(VelrivelAccount.NormalizeEmail(email)), default);
        return account;
    }

    // Follows a browser address to the delve:// return it redirects to.
    static async Task<string> Return(Uri page)
    {
        using var response = await Browser.GetAsync(page);
        return response.Headers.Location!.OriginalString;
    }

    static T Find<T>(Window window, Func<T, bool> match) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Single(match);

    /// <summary>
    /// Polls up to 1000 times at 5 ms, about five seconds, then runs queued UI jobs so the window
    /// reflects the finished work before the assertion.
    /// </summary>
    static async Task Idle(AccountWindow window)
    {
        for (var pass = 0; pass < 1000 && window.IsBusy; pass++) await Task.Delay(5);
        Dispatcher.UIThread.RunJobs();
        Assert.False(window.IsBusy);
    }

    static AccountWindow Show(VelrivelAccount account, DelveLicense license)
    {
        // The brand brush comes with the app's theme; the test app lacks it.
        if (!Application.Current!.TryGetResource("MacBrand", null, out _))
            Application.Current.Resources["MacBrand"] = new SolidColorBrush(Color.Parse("#2870E0"));
        var window = new AccountWindow(account, license);
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public async Task MagicLinkSignsInAndTheWindowSignsOut()
    {
        var store = new WindowsSecretStore(true);
        var account = await SignInByEmail(" Alex@Example.com", Account(store));
        Assert.True(account.IsSignedIn && account.HasSignInMethod("email"));
        Assert.NotNull(store.Read("session"));
        // The persisted profile is JSON that matches the in-memory one.
        Assert.Equal(account.Profile!.ReferralCode, JsonSerializer.Deserialize<AccountProfile>(store.Read("profile")!)!.ReferralCode);

        var window = Show(account, new DelveLicense(new HttpClient(), store));
        window.ShowSection(AccountSection.Account);
        await Idle(window);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "alex@example.com");
        window.ShowSection(AccountSection.License);
        Assert.Single(window.GetVisualDescendants().OfType<Button>(), button => button.Content as string == account.Profile.ReferralCode);
        Assert.Single(window.GetVisualDescendants().OfType<Button>(), button => button.Content as string == "Copy invite link");
        Assert.Equal("Refer 4 friends, get Delve free", Find<TextBlock>(window, text => text.Text?.StartsWith("Refer 4") == true).Text);

        window.ShowSection(AccountSection.Account);
        // The click is raised as a routed event, so the handler runs without pointer input.
        Find<Button>(window, button => button.Content as string == "Sign Out").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Idle(window);
        Assert.False(account.IsSignedIn);
        // Sign-out removes both session and profile, and the window returns to the e-mail sign-in
        // form.
        Assert.Null(store.Read("session"));
        Assert.Null(store.Read("profile"));
        Assert.NotNull(Find<Button>(window, button => button.Name == "SendMagicLink"));
        window.Close();
    }

    [Fact]
    public async Task ProviderSignInAndLinkingReturnThroughTheCallback()
    {
        var account = Account(new WindowsSecretStore(true));
        await account.CompleteSignInAsync(await Return(account.BeginSignIn(AccountProvider.Discord)), default);
        Assert.True(account.IsProviderConnected(AccountProvider.Discord) && !account.IsProviderConnected(AccountProvider.Apple));
        Assert.Equal("Discord User", account.DisplayName);

        // Linking Apple to an existing Discord sign-in also returns through the callback;
        // refreshing sign-in methods then shows both providers.
        var link = await account.BeginLinkIdentityAsync(AccountProvider.Apple, default);
        await account.CompleteSignInAsync(await Return(link), default);
        await account.RefreshSignInMethodsAsync(default);
        Assert.True(account.IsProviderConnected(AccountProvider.Apple) && account.IsProviderConnected(AccountProvider.Discord));
    }

    [Fact]
    public async Task InviteLinkResolvesAsADeferredReferralUntilSignIn()
    {
        var referrer = await SignInByEmail("referrer@example.com");
        // After the referrer's link is visited, a new account resolves that referral before
        // signing in. It resolves once, then reports false, and signing in clears it.
        await Browser.GetStringAsync(referrer.ReferralLink);

        var friend = Account(new WindowsSecretStore(true));
        Assert.True(await friend.ResolveDeferredReferralIfNeededAsync(default));
        Assert.Equal(referrer.Profile!.ReferralCode, friend.PendingReferral);
        Assert.False(await friend.ResolveDeferredReferralIfNeededAsync(default));
        await SignInByEmail("friend@example.com", friend);
        Assert.Null(friend.PendingReferral);
    }

    [Fact]
    public async Task CallbacksNeedTheirOwnPendingSignIn()
    {
        var account = Account(new WindowsSecretStore(true));
        await account.SendMagicLinkAsync("late@example.com", default);
        var callback = await Mail("late@example.com");
        // Cancelling drops the pending request, so the callback mailed for it is refused
        // afterwards.
        account.CancelSignIn();
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.CompleteSignInAsync(callback, default));
        Assert.Equal("Access denied", (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            account.CompleteSignInAsync("delve://auth-callback?error_description=Access+denied", default))).Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.CompleteSignInAsync("https://example.com/?code=1", default));
        // With no running instance to take it, the --callback handoff reports failure.
        Assert.False(AuthCallbackServer.SendToExisting(callback));

        // A code from another device's request fails its verifier.
        account.BeginSignIn(AccountProvider.Apple);
        // With an Apple request pending, an altered code comes back as an HTTP error, and the
        // account stays signed out.
        await Assert.ThrowsAsync<HttpRequestException>(() => account.CompleteSignInAsync(callback.Replace("code=", "code=x"), default));
        Assert.False(account.IsSignedIn);
    }

    [Theory]
    [InlineData(" Alex+Delve@Example.com ", "alex+delve@example.com")]
    [InlineData("invalid", null)]
    [InlineData("", null)]
    [InlineData("a@b", null)]
    [InlineData("a@@b.com", null)]
    [InlineData("a b@c.com", null)]
    [InlineData("a@b.com.", null)]
    public void NormalizeEmailAcceptsAddressesOnly(string email, string? normalized)
    {
        // Accepted addresses are trimmed and lower-cased; anything else throws rather than
        // returning null.
        if (normalized is null) Assert.Throws<InvalidOperationException>(() => VelrivelAccount.NormalizeEmail(email));
        else Assert.Equal(normalized, VelrivelAccount.NormalizeEmail(email));
    }

    [Fact]
    public async Task ExpiringSessionIsRenewedAndSignOutClearsEvenWhenCancelled()
    {
        var store = new WindowsSecretStore(true);
        var first = await SignInByEmail("renew@example.com", Account(store));
        var stale = JsonSerializer.Deserialize<AccountSession>(store.Read("session")!)!;
        // Rewrites the saved session to expire 30 seconds from now, so the next refresh renews it,
        // as the token comparison checks.
        store.Write("session", JsonSerializer.Serialize(stale with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(30).ToUnixTimeSeconds() }));

        // A new account on the same store restores the saved profile.
        var restarted = Account(store);
        Assert.Equal(first.Profile, restarted.Profile);
        await restarted.RefreshSignInMethodsAsync(default);
        var renewed = JsonSerializer.Deserialize<AccountSession>(store.Read("session")!)!;
        Assert.NotEqual(stale.AccessToken, renewed.AccessToken);

        // Sign-out with an already cancelled token throws, yet the account and store are still
        // cleared.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => restarted.SignOutAsync(new CancellationToken(true)));
        Assert.False(restarted.IsSignedIn);
        Assert.Null(restarted.Profile);
        Assert.Null(store.Read("session") ?? store.Read("profile"));
    }

    [AvaloniaFact]
    public async Task RefusedActivationLeavesTheAppOnItsTrial()
    {
        var store = new WindowsSecretStore(true);
        // A fresh store means the trial has just started, so after the refusal there are 14 days
        // left and the app is not locked.
        var license = new DelveLicense(new HttpClient(new ToStandIn()), store);
        var window = Show(Account(store), license);
        window.ShowSection(AccountSection.License);
        Find<TextBox>(window, box => box.Name == "LicenseKey").Text = "ANY-KEY-1234";
        Dispatcher.UIThread.RunJobs();
        Find<Button>(window, button => button.Name == "ActivateLicense").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Idle(window);

        // The refusal appears in the feedback text, and the typed key stays in the box.
        Assert.StartsWith("This key could not activate Delve", Find<TextBlock>(window, text => text.Name == "AccountFeedback").Text);
        Assert.Equal("ANY-KEY-1234", Find<TextBox>(window, box => box.Name == "LicenseKey").Text);
        Assert.True(license.Receipt is null && !license.IsLicensed && !license.IsLocked);
        Assert.Equal(14, license.TrialDaysRemaining);
        Assert.Null(store.Read("license"));
        // The celebration control exists but stays hidden.
        Assert.False(window.GetVisualDescendants().OfType<LicenseCelebration>().Single().IsVisible);
        window.Close();
    }

    // Sends each of the licence client's requests to the licence stand-in instead of the service it names.
    sealed class ToStandIn() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Only scheme, host and port change; path and query reach the local service unchanged.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = Services.Value.Scheme, Host = Services.Value.Host, Port = Services.Value.Port }.Uri;
            return base.SendAsync(request, cancellation);
        }
    }
}
