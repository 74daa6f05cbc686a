/*
 * Self-checks for the desktop app that throw InvalidOperationException on the first failed
 * expectation. The cleanup check opens a real MainWindow and runs its verification. The
 * administrator startup check drives the testable Launch overload with an injected delegate, so no
 * process is started. The account check seeds a secret store and answers HTTP calls from a handler
 * with canned JSON. It then walks the account window through its sections, saving PNG frames under
 * "artifacts" along the way. These checks expect Avalonia's platform to be initialised and the
 * artifacts folder to exist beforehand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Avalonia.Headless;
using Avalonia.Threading;
using System;
using System.Security.Principal;
using Avalonia.Controls.Shapes;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Delve.Core;

namespace Delve.Desktop;

internal static class CleanupUiChecks
{
    internal static void Run()
    {
        var window = new MainWindow(enableElevation: true);
        try
        {
            window.Show();
            window.VerifyCleanupUi();
        }
        finally
        {
            // Closing in finally keeps a failed verification from leaving the window open for
            // later checks.
            window.Close();
        }
    }
}

internal static class AdministratorStartupChecks
{
    /// <summary>
    /// The steps share captured and calls, so their order matters: later steps reuse the start info
    /// captured by the first launch.
    /// </summary>
    internal static void Run()
    {
        ProcessStartInfo? captured = null;
        var calls = 0;
        // The third argument holds spaces, a slash and the marker text, which proves it travels as
        // one argument and is not read as the marker.
        var arguments = new[] { "--scan-drive", "C:\\", "*.log folder with spaces/ --admin-launch-attempted" };
        var successful = AdministratorStartup.Launch(arguments, true, false, @"C:\Program Files\Delve\Delve.exe", "Delve.dll", value =>
        {
            captured = value;
            return true;
        });
        // Skip(1) drops the marker, because a non-dotnet executable gets no assembly argument
        // before it.
        Require(successful.Relaunched && !successful.NonAdminFallback && captured != null &&
            captured.UseShellExecute && captured.Verb == "runas" &&
            captured.ArgumentList.Skip(1).SequenceEqual(arguments),
            "successful elevation forwards the scan and exclusions exactly and exits the parent");

        // From here the counter must stay at zero, since none of the following launches may reach
        // the delegate.
        calls = 0;
        // Replays the child's forwarded arguments as an administrator: only the leading marker is
        // removed.
        var elevatedChild = AdministratorStartup.Launch([.. captured!.ArgumentList], true, true, "Delve.exe", "Delve.dll", _ =>
        {
            calls++;
            return true;
        });
        Require(!elevatedChild.Relaunched && !elevatedChild.NonAdminFallback &&
            elevatedChild.Arguments.SequenceEqual(arguments),
            "elevated child removes only its marker");

        // The same arguments without administrator rights hit the marker guard and fall back.
        var loopGuard = AdministratorStartup.Launch([.. captured.ArgumentList], true, false, "Delve.exe", "Delve.dll", _ =>
        {
            calls++;
            return true;
        });
        Require(loopGuard.NonAdminFallback && !loopGuard.Relaunched,
            "unelevated child cannot enter a relaunch loop");

        // Smoke flags match anywhere in the arguments, while benchmark and callback flags count
        // only in first position, as in these sets.
        foreach (var preserved in new[]
        {
            new[] { "--smoke-test" },
            new[] { "--native-ui-smoke" },
            new[] { "--benchmark-drive-ui", "C:\\", "report.json" },
            new[] { "--callback", "delve://auth-callback?code=fixture" }
        })
            Require(!AdministratorStartup.Launch(preserved, true, false, "Delve.exe", "Delve.dll", _ =>
            {
                calls++;
                return true;
            }).Relaunched, "tests, benchmarks and sign-in callbacks do not prompt for elevation");

        // Both launches return before building a start info: the first because the process is
        // already an administrator, the second because the platform is not Windows.
        AdministratorStartup.Launch(Array.Empty<string>(), true, true, "Delve.exe", "Delve.dll", _ =>
        {
            calls++;
            return true;
        });
        AdministratorStartup.Launch(Array.Empty<string>(), false, false, "Delve", "Delve.dll", _ =>
        {
            calls++;
            return true;
        });
        Require(calls == 0, "already-admin/non-Windows/bypass launches never invoke the shell");

        // Each exception is thrown by the delegate itself and must be caught inside Launch, which
        // then returns the fallback with the arguments unchanged.
        foreach (var failure in new Exception[]
        {
            new System.ComponentModel.Win32Exception(1223),
            new System.ComponentModel.Win32Exception(5),
            new IOException(),
            new InvalidOperationException()
        })
        {
            var failed = AdministratorStartup.Launch(arguments, true, false, "Delve.exe", "Delve.dll", _ => throw failure);
            Require(!failed.Relaunched && failed.NonAdminFallback && failed.Arguments.SequenceEqual(arguments),
                "declined or unavailable elevation keeps the original non-admin session and launch arguments");
        }
        // A launcher that returns false reaches the final fallback return without any exception.
        var missingProcess = AdministratorStartup.Launch(Array.Empty<string>(), true, false, "Delve.exe", "Delve.dll", _ => false);
        Require(missingProcess.NonAdminFallback, "a missing child process continues without administrator access");
        // Here "dotnet.exe" loses its extension and matches "dotnet", so the expected list is the
        // assembly path, then the marker, then "--updated".
        AdministratorStartup.Launch(["--updated"], true, false, "dotnet.exe", @"C:\source with spaces\Delve.dll", value =>
        {
            captured = value;
            return true;
        });
        Require(captured!.ArgumentList.SequenceEqual([@"C:\source with spaces\Delve.dll", "--admin-launch-attempted", "--updated"]),
            "dotnet-hosted launches preserve the assembly path and updater restart state");
        Console.WriteLine("PASS: admin-first startup, exact argument forwarding, declined/failed elevation fallback, no relaunch loops, and callback/test bypasses (mock launcher).");
    }

    internal static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException($"Administrator startup: {message}");
    }
}

internal static class AccountUiChecks
{
    /// <summary>
    /// Writes session, profile and license entries before opening the window. The session expires
    /// one hour after now, so the window starts signed in.
    /// </summary>
    internal static void CaptureSignedIn(Window owner)
    {
        var startupSecrets = new WindowsSecretStore(true);
        startupSecrets.Write("session", JsonSerializer.Serialize(new AccountSession("fixture", "fixture",
            DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(), new AccountUser("alex@example.com", null,
                "5e91f5bc-6b58-4cf3-83e1-0971619188cb", [new AccountIdentity("apple")]))));
        startupSecrets.Write("profile", JsonSerializer.Serialize(new AccountProfile(
            "alex.morgan.with.a.long.address@example.com", "FRIEND42")));
        startupSecrets.Write("license", JsonSerializer.Serialize(new LicenseReceipt(
            "fixture", "fixture", "alex@example.com", DateTimeOffset.UtcNow)));
        using var http = new HttpClient(new FixtureHandler());
        var window = new AccountWindow(new VelrivelAccount(http, startupSecrets, "fixture"), new DelveLicense(http, startupSecrets), null);
        // Runs pending UI jobs, lays out and forces two render ticks so the captured frame shows
        // the latest state.
        void Capture(string name)
        {
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick(2);
            using var frame = window.CaptureRenderedFrame() ?? throw new InvalidOperationException("No account fixture frame.");
            frame.Save($"artifacts/{name}.png");
        }

        window.Show(owner);
        Capture("account-signed-in-dark");
        // The signed-in Account section must show no referral controls; those belong to the
        // License section.
        if (window.GetVisualDescendants().Any(control => control.Name is "ReferralCard" or "ClaimReward"))
            throw new InvalidOperationException("Signed-in Account must contain identity and sign-in methods only.");
        if (!window.GetVisualDescendants().Any(control => control.Name == "ConnectedApple") ||
            window.GetVisualDescendants().Any(control => control.Name == "ConnectApple") ||
            !window.GetVisualDescendants().OfType<Button>().Any(control => control.Name == "ConnectDiscord" && control.IsEnabled))
            throw new InvalidOperationException("Connected Apple must be shown while Discord remains available to connect.");
        // While this task is pending, the link counts as in progress: Discord must be disabled and
        // cancellation enabled.
        var awaitedLink = new TaskCompletionSource();
        var verification = window.VerifyConnectionBusyState(awaitedLink.Task);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        if (window.GetVisualDescendants().OfType<Button>().Single(control => control.Name == "ConnectDiscord").IsEnabled ||
            !window.GetVisualDescendants().OfType<Button>().Single(control => control.Name == "CancelSignIn").IsEnabled)
            throw new InvalidOperationException("Linking must disable duplicate connections and keep cancellation available.");
        awaitedLink.SetResult();
        Dispatcher.UIThread.RunJobs();
        // GetResult rethrows any failure raised inside the window's busy-state verification.
        verification.GetAwaiter().GetResult();
        window.ShowSection(AccountSection.License);
        Capture("account-license-rewards-dark");
        // The reward comes from the referral summary the handler returns, so the License section
        // must offer a claim.
        if (!window.GetVisualDescendants().Any(control => control.Name == "ClaimReward"))
            throw new InvalidOperationException("Earned referral reward is missing.");
        window.ShowSection(AccountSection.Account);
        // Shrinking to MinWidth captures the compact layout of the Account section.
        window.Width = window.MinWidth;
        Capture("account-signed-in-compact");
        window.ShowSection(AccountSection.License);
        Capture("account-license-dark");
        // Logout never answers on its own, so the session and profile must already be cleared when
        // the window closes mid sign-out.
        window.VerifyClosingDuringSignOut();
        if (startupSecrets.Read("session") != null || startupSecrets.Read("profile") != null)
            throw new InvalidOperationException("Closing during sign-out left cached credentials behind.");
    }

    /// <summary>
    /// Routes each request by its path alone, ignoring method and body.
    /// </summary>
    sealed class FixtureHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.AbsolutePath == "/auth/v1/logout")
                return PendingLogout(cancellationToken);
            // Any path not listed throws, so an unexpected request fails the check.
            var body = request.RequestUri.AbsolutePath switch
            {
                "/auth/v1/user" => "{\"id\":\"5e91f5bc-6b58-4cf3-83e1-0971619188cb\",\"email\":\"alex@example.com\",\"identities\":[{\"provider\":\"apple\"}]}",
                "/rest/v1/rpc/delve_ensure_account" => "{\"email\":\"alex.morgan.with.a.long.address@example.com\",\"referral_code\":\"FRIEND42\"}",
                "/rest/v1/rpc/delve_referral_summary" => "{\"confirmed\":3,\"tier_percent\":75,\"referrals_to_next\":1}",
                "/v1/licenses/validate" => "{\"valid\":true,\"meta\":{\"store_id\":300534,\"product_id\":1175693}}",
                _ => throw new InvalidOperationException($"Unexpected account fixture request: {request.RequestUri.AbsolutePath}")
            };
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body) });
        }

        static async Task<HttpResponseMessage> PendingLogout(CancellationToken cancellationToken)
        {
            // An infinite delay ends only when the token is cancelled, which surfaces as a
            // cancellation exception to the caller.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException("The delayed logout fixture must be cancelled by closing its window.");
        }
    }
}
