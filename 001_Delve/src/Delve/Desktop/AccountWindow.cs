/*
 * Builds a settings window with General, Account and License tabs, and rebuilds it in full from
 * its own fields whenever something changes. Render clears the scrolling panel and recreates every
 * control from the current section, the busy flags, the status text and the typed email, license
 * key and referral code, so anything that must survive a rebuild is held in fields. Every account,
 * license and share action goes through Run, which refuses a second operation, shows progress,
 * turns expected failures into a status line, re-renders and raises AccountChanged. Sign-in and
 * provider linking go through SignInWithProvider, which pairs a browser or emailed link with a
 * local callback under a token linked to the window's lifetime. Closing the window cancels that
 * lifetime and stops further rendering. VerifyAccountUi and VerifyClosingDuringSignOut drive the
 * live window and throw on the first check that fails.
 */
using System.Security.Cryptography;
using System.Net.Http;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;

namespace Delve.Desktop;

/// <summary>
/// Holds one VelrivelAccount and one DelveLicense for its whole life. The mutable fields below are
/// read by Render, so to show a change, set the field and then call Render or ShowSection.
/// </summary>
internal sealed class AccountWindow : Window
{
    /// <summary>
    /// Path data that Glyph parses with Geometry.Parse. Person is used for the Account tab and as
    /// the avatar fallback, and Gift is used for the offer header and the last milestone dot.
    /// </summary>
    private const string Person = "M8,1 A3,3 0 1 1 8,7 A3,3 0 1 1 8,1 M2,15 C2,7 14,7 14,15 Z";
    private const string Gift = "M1,6 H15 V9 H1 Z M2,10 H7 V16 H2 Z M9,10 H14 V16 H9 Z M8,6 C1,6 1,0 4,1 C7,1 8,6 8,6 M8,6 C15,6 15,0 12,1 C9,1 8,6 8,6";
    /// <summary>
    /// Key is the License tab icon; the General tab's icon path is written inline in Navigation.
    /// </summary>
    private const string Key = "M6,1 A5,5 0 1 0 9.5,9.5 L12,12 L14,12 L14,14 L16,14 L16,10 L10,4 A5,5 0 0 0 6,1 M4,4 A1.5,1.5 0 1 1 4,7 A1.5,1.5 0 1 1 4,4";
    /// <summary>
    /// Drawn white on the black Sign in with Apple button in SignInControls.
    /// </summary>
    private const string Apple = "M17.1,12.4 C17.1,9.8 19.2,8.6 19.3,8.5 C18.1,6.7 16.2,6.5 15.5,6.5 C13.9,6.3 12.4,7.4 11.6,7.4 C10.8,7.4 9.6,6.5 8.3,6.6 C6.6,6.6 5,7.6 4.2,9.1 C2.4,12.1 3.7,16.6 5.4,19 C6.2,20.2 7.2,21.6 8.5,21.5 C9.8,21.5 10.2,20.7 11.8,20.7 C13.3,20.7 13.7,21.5 15.1,21.5 C16.5,21.5 17.3,20.3 18.1,19.1 C19.1,17.7 19.5,16.3 19.5,16.2 C19.5,16.2 17.1,15.3 17.1,12.4 M14.6,4.9 C15.3,4 15.8,2.9 15.7,1.8 C14.7,1.8 13.5,2.5 12.8,3.3 C12.2,4 11.6,5.2 11.8,6.3 C12.9,6.4 13.9,5.7 14.6,4.9 Z";
    private readonly VelrivelAccount account;
    private readonly DelveLicense license;
    private readonly Action? exportPoster;
    /// <summary>
    /// Emptied and refilled on every Render; the scroll viewer in row 1 of root hosts it.
    /// </summary>
    private readonly StackPanel panel = new() { Spacing = 16, Margin = new Thickness(24) };
    /// <summary>
    /// Row 0 sizes to the tab strip and row 1 takes the rest for the scrolling content.
    /// </summary>
    private readonly Grid root = new() { RowDefinitions = new RowDefinitions("Auto,*") };
    /// <summary>
    /// Its content is replaced on each Render so the highlighted tab follows section.
    /// </summary>
    private readonly ContentControl navigation = new();
    /// <summary>
    /// Cancelled once, when the window closes. Every network call gets this token or a source
    /// linked to it, so pending work ends with the window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Exists only while SignInWithProvider runs. The Cancel sign-in button and the Closed handler
    /// cancel it, and that method's finally block disposes it and sets it back to null.
    /// </summary>
    private CancellationTokenSource? signIn;
    private AccountSection section;
    /// <summary>
    /// True while Run executes an action. Run uses it to refuse a second start, and each render
    /// uses it to disable inputs.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Copied from Run's signInRequest. It adds the Cancel sign-in button and switches the sign-in
    /// caption to the waiting text.
    /// </summary>
    private bool signingIn;
    /// <summary>
    /// Set once in the Closed handler. After that, Render and RefreshPendingReferral do nothing,
    /// and Run will not start.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Shown as the last line of the current tab. Run sets it to the progress text, and actions or
    /// error handling may replace it.
    /// </summary>
    private string status = "";
    /// <summary>
    /// Mirrors the license box and email box so typed text survives Render rebuilding the form and
    /// survives tab switches.
    /// </summary>
    private string licenseKey = "";
    private string signInEmail = "";
    /// <summary>
    /// Selects the check-your-email wording in the sign-in caption. SignInWithProvider sets it
    /// after the link is sent and clears it in its finally block.
    /// </summary>
    private bool emailLinkSent;
    /// <summary>
    /// Holds "link", "message" or "code" for the share button that last copied, so that button
    /// reads Copied after the next render.
    /// </summary>
    private string? copied;
    /// <summary>
    /// Arms the two-step Space Saved reset; each click of that button flips it.
    /// </summary>
    private bool confirmingSpaceSavedReset;
    /// <summary>
    /// The referral box now on screen, or null. Render clears it before rebuilding and
    /// RenderReferrals sets it, so RefreshPendingReferral only touches a live control.
    /// </summary>
    private TextBox? pendingReferralInput;
    /// <summary>
    /// Layered above root in the constructor's host grid. It plays after a successful activation
    /// and is stopped on close.
    /// </summary>
    private readonly LicenseCelebration celebration = new();

    /// <summary>
    /// Requires a signed-out, idle account. Throws InvalidOperationException at the first failed
    /// check, and restores the inputs, referral, status and width it changed before printing PASS.
    /// </summary>
    internal void VerifyAccountUi()
    {
        static void Assert(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("Account UI: " + message);
        }
        // Single throws unless exactly one control has the name, so every lookup also checks for a
        // missing or duplicated control.
        T find<T>(string name) where T : Control =>
            this.GetVisualDescendants().OfType<T>().Single(control => control.Name == name);
        // Pumps queued dispatcher jobs between two layout passes so text handlers and
        // continuations settle before bounds are read.
        void layout()
        {
            UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            UpdateLayout();
        }
        // Completes the held task and pumps the dispatcher so Run's continuation and finally block
        // run. GetResult then rethrows anything Run let escape.
        void release(TaskCompletionSource pending, Task operation)
        {
            pending.SetResult();
            Dispatcher.UIThread.RunJobs();
            Assert(operation.IsCompleted, "operation must return controls to an interactive state");
            operation.GetAwaiter().GetResult();
            layout();
        }

        Assert(!account.IsSignedIn && !busy, "signed-out fixture starts ready to sign in");
        layout();
        Assert(!this.GetVisualDescendants().Any(control => control.Name is "ReferralCard" or "ReferrerCode" or "ClaimReward"),
            "Account contains sign-in information without license rewards");
        var apple = find<Button>("AppleSignIn");
        // The Apple button sets no size itself; 300 is the fixed Width of the SignInControls
        // column.
        Assert(apple.IsEnabled && apple.Bounds.Height == 40 && apple.Bounds.Width == 300,
            "Apple control is enabled and fits the shared sign-in column");
        // The email box, send button and Discord button must each match the Apple button's size
        // and its X position relative to the window.
        foreach (var control in new Control[] { find<TextBox>("SignInEmail"), find<Button>("SendMagicLink"), find<Button>("DiscordSignIn") })
            Assert(control.Bounds.Size == apple.Bounds.Size &&
                control.TranslatePoint(new Point(), this)!.Value.X == apple.TranslatePoint(new Point(), this)!.Value.X,
                "email input and sign-in buttons share the same width, height, and left edge");
        Assert(find<Button>("DiscordSignIn").IsEnabled, "Discord is offered alongside Apple");

        var email = find<TextBox>("SignInEmail");
        // update() runs once when the form is built; with empty text NormalizeEmail rejects the
        // address, so send starts disabled.
        Assert(!find<Button>("SendMagicLink").IsEnabled, "an empty address cannot send an email");
        email.Text = "invalid";
        layout();
        Assert(!find<Button>("SendMagicLink").IsEnabled, "invalid email cannot send");
        email.Text = "alex+delve@example.com";
        layout();
        Assert(find<Button>("SendMagicLink").IsEnabled, "valid email enables passwordless login");

        // Saved so the referral typed below can be put back at the end.
        var savedReferral = account.PendingReferral;
        ShowSection(AccountSection.License);
        layout();
        Assert(this.GetVisualDescendants().Any(control => control.Name == "ReferralCard") &&
               !this.GetVisualDescendants().Any(control => control.Name == "AppleSignIn"),
            "License contains referrals and routes authentication to Account");
        // TextChanged writes each edit to PendingReferral, and the check expects the stored value
        // in upper case.
        find<TextBox>("ReferrerCode").Text = "friend42";
        layout();
        Assert(account.PendingReferral == "FRIEND42", "referral input is saved without losing focus");

        // The same TextBox instance must be found after the refresh, which shows the value was
        // filled in place rather than by rebuilding.
        var referralCode = find<TextBox>("ReferrerCode");
        referralCode.Text = "";
        account.PendingReferral = "RESOLVED42";
        RefreshPendingReferral();
        layout();
        Assert(referralCode == find<TextBox>("ReferrerCode") && referralCode.Text == "RESOLVED42",
            "deferred prefill updates the existing empty field without rebuilding the form");
        // A non-empty box is left alone, so both the text and the caret at index 3 must be
        // unchanged.
        referralCode.Text = "friend42";
        referralCode.CaretIndex = 3;
        RefreshPendingReferral();
        layout();
        Assert(referralCode.Text == "friend42" && referralCode.CaretIndex == 3 &&
               referralCode == find<TextBox>("ReferrerCode"),
            "deferred UI refresh preserves typed text and caret position");
        // Simulates a click by raising the routed Click event straight on the button.
        find<Button>("ReferralSignIn").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        layout();
        Assert(section == AccountSection.Account && find<TextBox>("SignInEmail").Text == "alex+delve@example.com" &&
               account.PendingReferral == "FRIEND42",
            "License sign-in opens Account and preserves email and referral attribution");

        // The TaskCompletionSource keeps Run in progress so the busy form can be inspected before
        // release completes it.
        var pending = new TaskCompletionSource();
        var operation = Run(() => pending.Task, "Checking your license…");
        layout();
        Assert(!find<Button>("AppleSignIn").IsEnabled, "duplicate operations cannot start");
        Assert(!find<Button>("SendMagicLink").IsEnabled && !find<Button>("DiscordSignIn").IsEnabled,
            "all login methods are disabled during account work");
        Assert(find<TextBox>("SignInEmail").Text == "alex+delve@example.com", "email survives rebuilding the form");
        // The operation was started without signInRequest, so signingIn is false and no cancel
        // button or browser caption may appear.
        Assert(!this.GetVisualDescendants().Any(control => control.Name == "CancelSignIn"),
            "license/profile work must not show browser cancellation");
        Assert(!this.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text?.Contains(
            "Complete sign-in in your browser", StringComparison.Ordinal) == true),
            "normal background work must not masquerade as browser sign-in");
        release(pending, operation);

        pending = new TaskCompletionSource();
        // Set by hand because SignInWithProvider is not involved here; it selects the email
        // wording of the caption.
        emailLinkSent = true;
        operation = Run(() => pending.Task, signInRequest: true);
        layout();
        Assert(find<Button>("CancelSignIn").IsEnabled,
            "waiting for an email link remains cancellable");
        Assert(this.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text?.Contains(
            "Check your email", StringComparison.Ordinal) == true),
            "email wait explains which computer to use");
        release(pending, operation);
        emailLinkSent = false;

        pending = new TaskCompletionSource();
        operation = Run(() => pending.Task, signInRequest: true);
        layout();
        Assert(find<Button>("CancelSignIn").IsEnabled,
            "browser sign-in remains cancellable while other controls are disabled");
        release(pending, operation);

        // The license key box is typed into, then survives a Run re-render and a round trip
        // through the Account tab, because both rebuild from licenseKey.
        ShowSection(AccountSection.License);
        layout();
        find<TextBox>("LicenseKey").Text = "fixture-license-key";
        layout();
        pending = new TaskCompletionSource();
        operation = Run(() => pending.Task, "Checking your license…");
        layout();
        Assert(find<TextBox>("LicenseKey").Text == "fixture-license-key",
            "starting an action retains the license input");
        release(pending, operation);
        ShowSection(AccountSection.Account);
        layout();
        ShowSection(AccountSection.License);
        layout();
        Assert(find<TextBox>("LicenseKey").Text == "fixture-license-key",
            "switching settings tabs retains the license input");
        // Restores the fields this check changed so the window returns to its starting state.
        licenseKey = "";
        signInEmail = "";
        account.PendingReferral = savedReferral;
        status = "";
        ShowSection(AccountSection.Account);
        layout();
        var originalWidth = Width;
        // MinWidth is 460, so this checks the most compact layout the window allows.
        Width = MinWidth;
        layout();
        apple = find<Button>("AppleSignIn");
        var appleOrigin = apple.TranslatePoint(new Point(), this)!.Value;
        // The Apple button must keep at least the panel's 24-pixel margin from both edges of the
        // client area.
        Assert(appleOrigin.X >= 24 && appleOrigin.X + apple.Bounds.Width <= ClientSize.Width - 24,
            "Apple button remains inside the panel at minimum width");
        ShowSection(AccountSection.License);
        layout();
        Assert(find<Border>("ReferralCard").Bounds.Width >= 300 && find<Grid>("RewardLadder").Bounds.Width > 0,
            "license referral card and milestone track fit at minimum width");
        Width = originalWidth;
        ShowSection(AccountSection.Account);
        layout();
        Console.WriteLine("PASS: account input persistence, operation states, cancellation, and compact layout.");
    }

    /// <summary>
    /// Runs a caller-held task as a sign-in request, so busy and cancel states can be checked while
    /// it waits.
    /// </summary>
    internal Task VerifyConnectionBusyState(Task pending) =>
        Run(() => pending, signInRequest: true);

    /// <summary>
    /// Starts a sign-out that must stay pending, closes the window, then pumps the dispatcher up to
    /// 1000 times with 1 ms sleeps until Run completes.
    /// </summary>
    internal void VerifyClosingDuringSignOut()
    {
        if (!account.IsSignedIn || busy)
            throw new InvalidOperationException("Account close fixture must start signed in and idle.");
        var identityChanges = 0;
        // Run's finally block raises AccountChanged once per started operation, so exactly one
        // raise is expected.
        AccountChanged += () => identityChanges++;

        var pending = Run(() => account.SignOutAsync(lifetime.Token));
        if (pending.IsCompleted || !busy)
            throw new InvalidOperationException("Account close fixture must hold the logout request pending.");
        // Close raises Closed, which cancels lifetime, the token passed to SignOutAsync.
        Close();
        for (var pass = 0; pass < 1000 && !pending.IsCompleted; pass++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(1);
        }
        if (!pending.IsCompleted)
            throw new InvalidOperationException("Closing account settings did not cancel the pending logout.");
        pending.GetAwaiter().GetResult();
        // After cancellation the account must be signed out with no profile, busy must be cleared,
        // and the owner must have been told once.
        if (account.IsSignedIn || account.Profile is not null || identityChanges != 1 || busy)
            throw new InvalidOperationException("Closing during sign-out must clear the identity and notify the owner exactly once.");
        Console.WriteLine("PASS: closing during delayed sign-out clears identity and refreshes the owner avatar.");
    }

    internal bool IsBusy => busy;

    /// <summary>
    /// Read and written by the General tab. While it is null, the appearance buttons do nothing and
    /// Space Saved shows an empty tally.
    /// </summary>
    internal WorkspacePreferences? Preferences { get; set; }
    /// <summary>
    /// Invoked after an appearance choice or a confirmed Space Saved reset, so the owner can apply
    /// and persist Preferences.
    /// </summary>
    internal Action? PreferencesChanged { get; set; }
    internal Action? ExportDiagnostics { get; set; }
    public event Action? AccountChanged;
    /// <summary>
    /// When true, an action that signs the account out is followed by a deferred referral lookup in
    /// Run.
    /// </summary>
    internal bool ResolveDeferredReferrals { get; set; }

    /// <summary>
    /// Publishes a startup resolution unless the visible form already holds a
    /// typed or pasted code.
    /// </summary>
    internal void RefreshPendingReferral()
    {
        // While signed in, RenderReferrals creates no box, so there is nothing to fill.
        if (closed || account.IsSignedIn) return;
        var input = pendingReferralInput;
        // Only an empty or whitespace box is replaced, which keeps typed text and caret. Assigning
        // Text fires the box's TextChanged, which writes the same value back to PendingReferral.
        if (input is not null && string.IsNullOrWhiteSpace(input.Text))
            input.Text = account.PendingReferral;
    }

    /// <summary>
    /// When exportPoster is given, the License tab gains a poster export block that calls it.
    /// </summary>
    public AccountWindow(VelrivelAccount account, DelveLicense license, Action? exportPoster = null)
    {
        this.account = account;
        this.license = license;
        this.exportPoster = exportPoster;
        Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Delve/Assets/Delve.png")));
        Width = 460;
        Height = 550;
        // MinWidth equals the starting Width, so the window can grow wider than 460 but never
        // narrower.
        MinWidth = 460;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        root.Children.Add(navigation);
        // Horizontal scrolling is off so wrapped text measures against the window width instead of
        // growing sideways.
        var scroll = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        // Layer the celebration over the settings instead of replacing them.
        var host = new Grid();
        host.Children.Add(root);
        host.Children.Add(celebration);
        Content = host;
        // Brushes are resolved for ActualThemeVariant when controls are built, so a theme change
        // needs a full rebuild.
        ActualThemeVariantChanged += (_, _) => Render();
        // closed is set before the tokens are cancelled, so a Run that finishes because of the
        // cancellation skips its Render.
        Closed += (_, _) =>
        {
            celebration.Stop();
            closed = true;
            lifetime.Cancel();
            signIn?.Cancel();
            account.CancelSignIn();
        };
        // Builds the first content before the window opens, so it never shows empty.
        Render();
        // On open, a signed-in account refreshes its profile and sign-in methods, and any existing
        // receipt is revalidated. With neither, nothing runs.
        Opened += async (_, _) =>
        {
            if (account.IsSignedIn || license.Receipt is not null)
                await Run(async () =>
                {
                    if (account.IsSignedIn)
                    {
                        await account.RefreshProfileAsync(lifetime.Token);
                        await account.RefreshSignInMethodsAsync(lifetime.Token);
                    }
                    await license.ValidateAsync(lifetime.Token);
                },
                    "Refreshing your account…");
        };
    }

    /// <summary>
    /// Every tab switch rebuilds through Render; typed inputs come back from their mirror fields.
    /// </summary>
    internal void ShowSection(AccountSection value) { section = value; Render(); }

    /// <summary>
    /// Refreshes the General tab's Space Saved readout when it is the one on
    /// screen, so a deletion committed after the window opened (the Delete key
    /// can run while it is already shown) is reflected without the user having
    /// to reopen or switch tabs. Everything else re-renders on its own, and a
    /// local busy or signing-in operation also re-renders its feedback.
    /// </summary>
    internal void RefreshSpaceSaved()
    {
        if (!closed && !busy && section == AccountSection.General) Render();
    }

    /// <summary>
    /// Looks up a theme resource for the current variant. Any missing or non-brush resource falls
    /// back to gray.
    /// </summary>
    private IBrush Brush(string name) => Application.Current!.TryGetResource(name, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;
    /// <summary>
    /// The MacBrand color, used for tints, the card gradient and the activation celebration.
    /// </summary>
    private Color Brand => ((SolidColorBrush)Brush("MacBrand")).Color;
    private IBrush Tint(double opacity) => new SolidColorBrush(Brand, opacity);
    /// <summary>
    /// Text factory: wrapped text whose foreground is the supporting-text brush when secondary and
    /// MacPaper otherwise.
    /// </summary>
    private TextBlock Text(string value, double size = 12, bool secondary = false, FontWeight weight = FontWeight.Normal) => new()
    {
        Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Foreground = Brush(secondary ? "MacSupportingText" : "MacPaper"), FontWeight = weight,
    };

    private PathIcon Glyph(string path, double size, IBrush? color = null) => new()
    {
        Data = Geometry.Parse(path), Width = size, Height = size,
        Foreground = color ?? Brush("MacPaper"), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// Disabled while busy at build time. Because Render runs again when busy changes, the enabled
    /// state follows Run. A click goes through Run, so the work shares the single-operation guard,
    /// progress text and error handling.
    /// </summary>
    private Button ActionButton(string title, Func<Task> action, bool prominent = false,
        string? operation = null) =>
        new Button { Content = title, IsEnabled = !busy, MinHeight = 28, FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Left, HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(10, 5) }
            .Also(button =>
            {
                if (prominent) button.Classes.Add("accent");
                button.Click += async (_, _) => await Run(action, operation);
            });

    private Border Separator() => new() { Height = 1, Background = Brush("MacSeparator") };

    /// <summary>
    /// The one entry point for account and license work; each button, the Enter key and the Opened
    /// handler call it.
    /// </summary>
    private async Task Run(Func<Task> action, string? operation = null, bool signInRequest = false)
    {
        // A call while another is running, or after close, returns at once without running the
        // action.
        if (busy || closed) return;
        // Remembered so that a sign-out performed by this action can be detected after it
        // finishes.
        var wasSignedIn = account.IsSignedIn;
        busy = true;
        signingIn = signInRequest;
        status = operation ?? "";
        // Renders before awaiting so the disabled controls and progress text appear at once.
        Render();
        try
        {
            await action();
            // Clears the progress text only if the action left it unchanged, so a message the
            // action wrote itself is kept. With operation null the status starts empty and never
            // equals null, so the action's message stays.
            if (status == operation) status = "";
        }
        catch (OperationCanceledException)
        {
            // Covers both the Cancel sign-in button and the lifetime token cancelled on close.
            status = signInRequest ? "Sign-in cancelled. You can try again." : "The action was cancelled. Please try again.";
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException
            or PlatformNotSupportedException or System.Text.Json.JsonException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception or CryptographicException or System.Security.SecurityException)
        {
            // HTTP, invalid-operation and platform errors show their own message, for example
            // Copy's "Clipboard is unavailable."; the other listed types get a generic line.
            status = exception is HttpRequestException or InvalidOperationException or PlatformNotSupportedException
                ? exception.Message : "Could not complete this action. Please try again.";
        }
        finally
        {
            // Runs on success and on failure: clears both flags, re-renders unless closed, and
            // raises AccountChanged once per started operation, even after close.
            busy = false;
            signingIn = false;
            if (!closed) Render();
            AccountChanged?.Invoke();
        }
        // Only when this action signed the account out and ResolveDeferredReferrals is set: asks
        // the account for a deferred referral, and if it reports one, fills the referral box that
        // is now visible.
        if (!closed && wasSignedIn && !account.IsSignedIn && ResolveDeferredReferrals &&
            await account.ResolveDeferredReferralIfNeededAsync(lifetime.Token))
            RefreshPendingReferral();
    }

    /// <summary>
    /// Rebuilds the title, background, tab strip and chosen section, then adds the status line and
    /// cancel button at the bottom. The previous controls are discarded, so handlers must keep
    /// their input in fields.
    /// </summary>
    private void Render()
    {
        if (closed) return;
        // Uses the enum name, for example "License — Delve".
        Title = section + " — Delve";
        Background = Brush("MacWorkspace");
        panel.Children.Clear();
        // Cleared here so that only a fresh RenderReferrals call can point it at a live box.
        pendingReferralInput = null;
        navigation.Content = Navigation();
        // Any section other than Account or License falls through to General.
        if (section == AccountSection.Account) RenderAccount();
        else if (section == AccountSection.License) RenderLicense();
        else RenderGeneral();
        if (!string.IsNullOrWhiteSpace(status))
        {
            var message = Text(status, 11, true);
            message.Name = "AccountFeedback";
            // A polite live region, so assistive technology announces each new status without
            // interrupting.
            AutomationProperties.SetLiveSetting(message, AutomationLiveSetting.Polite);
            panel.Children.Add(message);
        }
        if (signingIn)
        {
            var cancel = new Button { Name = "CancelSignIn", Content = "Cancel sign-in", HorizontalAlignment = HorizontalAlignment.Center };
            // Cancels only the linked sign-in source; signIn is null outside SignInWithProvider,
            // so a late click does nothing.
            cancel.Click += (_, _) => signIn?.Cancel();
            panel.Children.Add(cancel);
        }
    }

    /// <summary>
    /// Builds three fixed-size tab buttons. The selected tab gets the selection background and a
    /// brand-colored icon, and each click switches through ShowSection.
    /// </summary>
    private Control Navigation()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var item in new[] { AccountSection.General, AccountSection.Account, AccountSection.License })
        {
            bool selected = section == item;
            var content = new StackPanel { Spacing = 4 };
            content.Children.Add(Glyph(item == AccountSection.General
                ? "F0 M8,0 L10,0 L10,3 L13,1 L15,3 L13,6 L16,6 L16,10 L13,10 L15,13 L13,15 L10,13 L10,16 L6,16 L6,13 L3,15 L1,13 L3,10 L0,10 L0,6 L3,6 L1,3 L3,1 L6,3 L6,0 Z M8,5 A3,3 0 1 0 8,11 A3,3 0 1 0 8,5 Z"
                : item == AccountSection.Account ? Person : Key, 19, selected ? Brush("MacBrand") : Brush("MacSupportingText")));
            content.Children.Add(Text(item.ToString(), 11).Also(text => text.HorizontalAlignment = HorizontalAlignment.Center));
            var button = new Button
            {
                Name = item + "Tab",
                Content = content,
                Width = 78,
                Height = 57,
                Padding = new Thickness(10, 7),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                CornerRadius = new CornerRadius(7),
                Background = selected ? Brush("MacSelection") : Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            AutomationProperties.SetName(button, item.ToString());
            // foreach gives each iteration its own item, so each button switches to its own
            // section.
            button.Click += (_, _) => ShowSection(item);
            stack.Children.Add(button);
        }
        return new Border { Padding = new Thickness(12, 9), Background = Brush("MacChrome"),
            BorderBrush = Brush("MacSeparator"), BorderThickness = new Thickness(0, 0, 0, 1), Child = stack };
    }

    /// <summary>
    /// When signed in, shows identity, connected methods and a refresh button. Otherwise it shows
    /// only the sign-in column.
    /// </summary>
    private void RenderAccount()
    {
        if (account.IsSignedIn)
        {
            panel.Children.Add(IdentityRow());
            var methods = new StackPanel { Spacing = 6 };
            methods.Children.Add(Text("Sign-in methods", 13, weight: FontWeight.SemiBold));
            methods.Children.Add(Text("Connect another method to this Velrivel Studios account, even if its email is different.", 11, true));
            // An email sign-in method is shown as text only; no connect button is offered for it.
            if (account.HasSignInMethod("email"))
                methods.Children.Add(Text("Email link · Connected", 11, true));
            var providers = new WrapPanel();
            // Each provider shows either a Connected label or a Connect button that runs
            // SignInWithProvider in link mode as a cancellable sign-in.
            foreach (var provider in new[] { AccountProvider.Apple, AccountProvider.Discord })
            {
                if (account.IsProviderConnected(provider))
                {
                    var connected = Text(provider + " · Connected", 11, true);
                    connected.Name = "Connected" + provider;
                    connected.Margin = new Thickness(0, 6, 12, 0);
                    providers.Children.Add(connected);
                }
                else
                {
                    var connect = new Button { Name = "Connect" + provider, Content = "Connect " + provider,
                        IsEnabled = !busy, Margin = new Thickness(0, 0, 6, 0) };
                    connect.Click += async (_, _) => await Run(
                        () => SignInWithProvider(provider, link: true), signInRequest: true);
                    providers.Children.Add(connect);
                }
            }
            methods.Children.Add(providers);
            panel.Children.Add(methods);
        }
        if (!account.IsSignedIn)
            panel.Children.Add(SignInControls());
        else
            panel.Children.Add(ActionButton(
                "Refresh account",
                async () =>
                {
                    await account.RefreshProfileAsync(lifetime.Token);
                    await account.RefreshSignInMethodsAsync(lifetime.Token);
                },
                operation: "Refreshing your account…").Also(button => button.Name = "RefreshAccount"));
    }

    /// <summary>
    /// A fixed 300-wide column, which the width checks in VerifyAccountUi depend on.
    /// </summary>
    private Control SignInControls()
    {
        var stack = new StackPanel { Width = 300, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(Text("Your Velrivel Studios account", 12, weight: FontWeight.Medium));

        // Filled from signInEmail so the address survives a rebuild.
        var email = new TextBox
        {
            Name = "SignInEmail", Watermark = "Email address", Text = signInEmail, Height = 40,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(12, 0), CornerRadius = new CornerRadius(8), FontSize = 13, IsEnabled = !busy,
        };
        AutomationProperties.SetName(email, "Email address");
        var send = new Button { Name = "SendMagicLink", Content = "Email me a sign-in link" }
            .Also(button => button.Classes.Add("signIn"))
            .Also(button => button.Classes.Add("accent"));
        void update()
        {
            signInEmail = email.Text ?? "";
            try
            {
                VelrivelAccount.NormalizeEmail(signInEmail);
                send.IsEnabled = !busy;
            }
            catch (InvalidOperationException)
            {
                send.IsEnabled = false;
            }
        }
        email.TextChanged += (_, _) => update();
        // Run once at build to set the initial enabled state from the restored text.
        update();
        send.Click += async (_, _) => await Run(() => SignInWithProvider(email: true), signInRequest: true);
        email.KeyDown += async (_, args) =>
        {
            // Enter uses send.IsEnabled, so it follows the same validation and busy rules as the
            // button.
            if (args.Key == Avalonia.Input.Key.Return && send.IsEnabled)
            {
                args.Handled = true;
                await Run(() => SignInWithProvider(email: true), signInRequest: true);
            }
        };
        stack.Children.Add(email);
        stack.Children.Add(send);

        var secondary = Text("No password needed. Or continue with", 11, true)
            .Also(text => text.TextAlignment = TextAlignment.Center)
            .Also(text => text.Margin = new Thickness(0, 4));
        stack.Children.Add(secondary);

        var apple = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        apple.Children.Add(Glyph(Apple, 18, Brushes.White));
        apple.Children.Add(new TextBlock { Text = "Sign in with Apple", FontSize = 13, FontWeight = FontWeight.Medium,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        var appleButton = new Button { Name = "AppleSignIn", Content = apple, IsEnabled = !busy,
            Background = Brushes.Black, Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Colors.White, 0.18),
            HorizontalContentAlignment = HorizontalAlignment.Center }
            .Also(button => button.Classes.Add("signIn")).Also(button => button.Classes.Add("apple"));
        AutomationProperties.SetName(appleButton, "Sign in with Apple");
        appleButton.Click += async (_, _) => await Run(() => SignInWithProvider(AccountProvider.Apple), signInRequest: true);
        stack.Children.Add(appleButton);

        var discord = new Button { Name = "DiscordSignIn", Content = "Continue with Discord", IsEnabled = !busy }
            .Also(button => button.Classes.Add("signIn")).Also(button => button.Classes.Add("discord"));
        discord.Click += async (_, _) => await Run(() => SignInWithProvider(AccountProvider.Discord), signInRequest: true);
        stack.Children.Add(discord);
        // While signing in, the caption names where to finish: the emailed link or the browser.
        var caption = Text(signingIn
            ? (emailLinkSent
                ? "Check your email and open the link on this computer. Keep Delve open."
                : "Complete sign-in in your browser, then return to Delve.")
            : "One account across Velrivel Studios apps. Already have one? Use your existing sign-in, then connect another method in Account.", 11, true)
            .Also(text => text.TextAlignment = TextAlignment.Center)
            .Also(text => text.Margin = new Thickness(0, 4, 0, 0));
        stack.Children.Add(caption);

        return stack;
    }

    /// <summary>
    /// Always shows the referral card. Signed out, it adds a code box and returns; signed in, it
    /// adds a rewards refresh button.
    /// </summary>
    private void RenderReferrals()
    {
        panel.Children.Add(ReferralCard());

        if (!account.IsSignedIn)
        {
            var stack = new StackPanel { Spacing = 6 };
            stack.Children.Add(Text("Were you referred?", 12, weight: FontWeight.Medium));
            var code = new TextBox { Name = "ReferrerCode", Watermark = "Their referral code",
                Text = account.PendingReferral, Width = 200, MinHeight = 30,
                HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = !busy };
            // Remembered so that RefreshPendingReferral can fill this exact box later.
            pendingReferralInput = code;
            AutomationProperties.SetName(code, "Their referral code (optional)");
            // Each edit is written to PendingReferral at once, so the code survives rebuilds, tab
            // switches and the later sign-in.
            code.TextChanged += (_, _) => account.PendingReferral = code.Text;
            stack.Children.Add(code);
            stack.Children.Add(Text("We’ll apply it automatically when you sign in.", 11, true));
            panel.Children.Add(stack);
            return;
        }
        var refresh = ActionButton(
            "Refresh rewards",
            async () => await account.RefreshProfileAsync(lifetime.Token),
            operation: "Refreshing your rewards…").Also(button => button.Name = "RefreshReferrals");
        panel.Children.Add(refresh);
    }

    /// <summary>
    /// Builds a row with the avatar, name and Sign Out button.
    /// </summary>
    private Control IdentityRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("30,*,Auto") };
        var name = account.DisplayName;
        // First letter in the display name. A null name gives null, and a name with no letter
        // gives '\0'; both fall back to the Person glyph.
        var initial = name?.FirstOrDefault(char.IsLetter);
        // For example, a display name of "42 alex" shows "A".
        Control avatar = initial is { } letter and not '\0'
            ? new TextBlock { Text = char.ToUpperInvariant(letter).ToString(), FontSize = 13,
                FontWeight = FontWeight.SemiBold, Foreground = Brush("MacBrand"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            : Glyph(Person, 15, Brush("MacBrand"));
        grid.Children.Add(new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = Tint(0.16), BorderBrush = Tint(0.34), BorderThickness = new Thickness(1),
            Child = avatar,
        });
        var details = new StackPanel { Margin = new Thickness(10, 0), Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(Text(name ?? "Signed in", 13, weight: FontWeight.Medium).Also(text =>
        {
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }));
        details.Children.Add(Text("Velrivel Studios account", 11, true));
        Grid.SetColumn(details, 1);
        grid.Children.Add(details);
        // No operation text is passed, so no progress line appears while signing out.
        var signOut = ActionButton("Sign Out", () => account.SignOutAsync(lifetime.Token));
        signOut.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(signOut, 2);
        grid.Children.Add(signOut);
        return grid;
    }

    /// <summary>
    /// Builds the referral offer card from the account summary: headline, progress ladder, share or
    /// sign-in buttons and, when a reward is available, a claim line.
    /// </summary>
    private Control ReferralCard()
    {
        // A missing summary counts as 0, and negative counts are clamped to 0.
        var confirmed = Math.Max(0, account.Summary?.Confirmed ?? 0);
        var tier = account.Summary?.TierPercent ?? 0;
        var claimable = account.IsSignedIn && confirmed > 0 && tier > 0;

        var stack = new StackPanel { Spacing = 14 };
        // For example, 2 confirmed with a 50 tier reads "50% off unlocked"; 4 or more read "Delve
        // is free for you".
        var headline = confirmed == 0 ? "Refer 4 friends, get Delve free"
            : (confirmed < 4 ? $"{tier}% off unlocked" : "Delve is free for you");
        // For example, 2 confirmed while signed in gives "2 of 4 friends confirmed — 1 more for
        // 75% off.", and 3 confirmed names Delve free instead of a percentage.
        var subtitle = !account.IsSignedIn
            ? "Each friend who uses your invite link, installs Delve, and signs in earns you 25% off. Four confirmed friends earn you a free key."
            : (confirmed == 0 ? "Your first confirmed referral takes 25% off. Each friend after that adds another 25%."
            : confirmed < 4 ? $"{confirmed} of 4 friends confirmed — 1 more for {(confirmed == 3 ? "Delve free" : $"{(confirmed + 1) * 25}% off")}."
            : "All 4 referrals confirmed. Claim your free license below.");

        // The count is passed only when signed in, so the n/4 badge is hidden for signed-out
        // users.
        stack.Children.Add(OfferHeader(headline, subtitle, claimable,
            account.IsSignedIn ? confirmed : null));
        stack.Children.Add(RewardLadder(confirmed));

        if (!account.IsSignedIn)
        {
            var signIn = new Button { Name = "ReferralSignIn", Content = "Sign in to get your invite link",
                IsEnabled = !busy };
            // Only switches tabs; the typed email and referral code live in fields and carry over.
            signIn.Click += (_, _) => ShowSection(AccountSection.Account);
            stack.Children.Add(signIn);
        }
        else if (account.ReferralLink is { } link)
        {
            var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
            // The invite button is prominent only when there is no claim button, so just one
            // accent action shows at a time.
            buttons.Children.Add(ActionButton(copied == "link" ? "Copied" : "Copy invite link", () => Copy(link, "link"), prominent: !claimable)
                .Also(button => button.Margin = new Thickness(0, 0, 8, 0)));
            buttons.Children.Add(ActionButton(copied == "message" ? "Copied" : "Copy message", () => Copy(
                "Explore your storage with Delve. Grab it with my invite link — your referral is applied automatically: " + link, "message")));
            stack.Children.Add(buttons);

            var codeLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var codeLabel = Text("Or share your code", 11, true);
            codeLabel.VerticalAlignment = VerticalAlignment.Center;
            codeLine.Children.Add(codeLabel);
            // Assumes a profile is present whenever a referral link exists.
            var codeButton = ActionButton(
                copied == "code" ? "Copied" : account.Profile!.ReferralCode, () => Copy(account.Profile!.ReferralCode, "code"));
            codeButton.FontFamily = FontFamily.Parse("Cascadia Mono, Consolas, monospace");
            codeButton.FontSize = 11;
            AutomationProperties.SetName(codeButton, "Copy referral code");
            codeLine.Children.Add(codeButton);
            stack.Children.Add(codeLine);
        }

        if (account.IsSignedIn && license.IsLicensed)
            stack.Children.Add(Text("Already bought Delve? Reaching four confirmed referrals earns a free key to gift.", 11, true));

        if (claimable)
        {
            stack.Children.Add(Separator());
            var claimLine = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var labels = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // A tier of 100 or more is shown as a free license and not as a percentage.
            labels.Children.Add(Text(tier >= 100 ? "Your free license is ready" : $"Your {tier}% discount is ready", 12, weight: FontWeight.SemiBold));
            labels.Children.Add(Text("Opens checkout with it applied.", 11, true));
            claimLine.Children.Add(labels);
            // Gets a checkout URL for the reward, opens it, then refreshes the profile so the card
            // shows the updated state.
            var claim = ActionButton(tier >= 100 ? "Get Delve free" : $"Claim {tier}% off", async () =>
            {
                var url = await account.ClaimRewardAsync(lifetime.Token);
                WindowsAuthBridge.Open(url);
                await account.RefreshProfileAsync(lifetime.Token);
            }, prominent: true, operation: "Preparing your reward…").Also(button => button.Name = "ClaimReward");
            claim.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(claim, 1);
            claimLine.Children.Add(claim);
            stack.Children.Add(claimLine);
        }

        var card = new Border { Name = "ReferralCard", Padding = new Thickness(16), CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1), BorderBrush = Tint(0.2) };
        // Brand color at alpha 33 in the top-left corner, fading to 12 in the bottom-right, out of
        // 255.
        card.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(Color.FromArgb(33, Brand.R, Brand.G, Brand.B), 0),
                new GradientStop(Color.FromArgb(12, Brand.R, Brand.G, Brand.B), 1),
            },
        };
        card.Child = stack;
        return card;
    }

    private Control OfferHeader(string headline, string subtitle, bool claimable, int? confirmed)
    {
        // A fixed accent color replaces the brand color while a reward can be claimed.
        var accent = claimable ? Color.Parse("#36A766") : Brand;
        var accentBrush = new SolidColorBrush(accent, 1);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*,Auto") };

        grid.Children.Add(new Border
        {
            Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(17),
            Background = new SolidColorBrush(accent, 0.16),
            BorderBrush = new SolidColorBrush(accent, 0.32), BorderThickness = new Thickness(1),
            Child = Glyph(Gift, 16, accentBrush),
        });

        // The right margin is kept only when a progress badge takes the third column.
        var titles = new StackPanel { Spacing = 3, Margin = new Thickness(11, 0, confirmed is null ? 0 : 8, 0) };
        titles.Children.Add(Text(headline, 14, weight: FontWeight.SemiBold).Also(text => text.Foreground = accentBrush));
        titles.Children.Add(Text(subtitle, 12, true));
        Grid.SetColumn(titles, 1);
        grid.Children.Add(titles);

        // For example, a count of 2 shows "2/4" and is announced as "2 of 4 friends confirmed".
        if (confirmed is { } count)
        {
            var progress = Text($"{count}/4", 11, weight: FontWeight.SemiBold).Also(text => text.Foreground = accentBrush);
            var progressBadge = new Border { Padding = new Thickness(7, 3), CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(accent, 0.14), BorderBrush = new SolidColorBrush(accent, 0.26),
                BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top,
                Child = progress };
            AutomationProperties.SetName(progressBadge, $"{count} of 4 friends confirmed");
            Grid.SetColumn(progressBadge, 2);
            grid.Children.Add(progressBadge);
        }
        return grid;
    }

    /// <summary>
    /// Four equal columns, each holding a rail with a centred dot and a label.
    /// </summary>
    private Control RewardLadder(int confirmed)
    {
        var track = new Grid { Name = "RewardLadder", ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
        AutomationProperties.SetName(track,
            $"Referral rewards: {confirmed} of 4 friends confirmed. 25%, 50%, 75% off, then Delve free.");
        for (var milestone = 1; milestone <= 4; milestone++)
        {
            // For example, with 2 confirmed, milestones 1 and 2 are reached, 3 is awaiting, and 4
            // is neither.
            var reached = confirmed >= milestone;
            var awaiting = confirmed + 1 == milestone;
            var stack = new StackPanel { Spacing = 7 };
            var rail = new Grid { ColumnDefinitions = new ColumnDefinitions("*,18,*"), Height = 18 };
            // The leading half is colored when its milestone is reached, and hidden for the first
            // milestone.
            rail.Children.Add(new Border
            {
                Height = 4, VerticalAlignment = VerticalAlignment.Center,
                Background = reached ? Brush("MacBrand") : Brush("MacSeparator"),
                Opacity = milestone == 1 ? 0 : 1,
            });
            Control? iconContent = null;
            // Reached milestones show a check mark, except the fourth, which shows the gift; an
            // unreached fourth shows a gift tinted by whether it is next.
            if (reached)
                iconContent = milestone != 4
                    ? new TextBlock { Text = "✓", FontSize = 10, FontWeight = FontWeight.Bold,
                        Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center }
                    : Glyph(Gift, 8, Brushes.White);
            else if (milestone == 4)
                iconContent = Glyph(Gift, 8, awaiting ? Brush("MacBrand") : Brush("MacSupportingText"));
            var dot = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = reached ? Brush("MacBrand") : Brush("MacCardSurface"),
                BorderBrush = awaiting ? Tint(0.6) : Brush("MacSeparator"),
                BorderThickness = new Thickness(awaiting ? 1.5 : 1),
                Child = iconContent,
            };
            Grid.SetColumn(dot, 1);
            rail.Children.Add(dot);
            // The trailing half is colored only once confirmed passes this milestone, which
            // matches the next milestone's leading half. It is hidden for the last milestone.
            var trailing = new Border
            {
                Height = 4, VerticalAlignment = VerticalAlignment.Center,
                Background = confirmed > milestone ? Brush("MacBrand") : Brush("MacSeparator"),
                Opacity = milestone == 4 ? 0 : 1,
            };
            Grid.SetColumn(trailing, 2);
            rail.Children.Add(trailing);
            stack.Children.Add(rail);
            // Milestones 1 to 3 read 25, 50 and 75 percent off; the fourth reads Free.
            var label = Text(milestone == 4 ? "Free" : (milestone * 25) + "% off", 10, secondary: !reached && !awaiting,
                weight: reached || awaiting ? FontWeight.SemiBold : FontWeight.Normal);
            if (reached) label.Foreground = Brush("MacBrand");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(label);
            Grid.SetColumn(stack, milestone - 1);
            track.Children.Add(stack);
        }
        return track;
    }

    /// <summary>
    /// A stored receipt switches between verify and deactivate controls and a key entry form.
    /// Referrals and the optional poster export follow either way.
    /// </summary>
    private void RenderLicense()
    {
        var stack = new StackPanel { Spacing = 5 };
        stack.Children.Add(Text(license.IsLicensed ? "Delve is licensed" : "Delve for Windows", 18, weight: FontWeight.SemiBold));
        // Without a receipt, shows the license status. A licensed receipt shows its email or an
        // activated note; an unlicensed receipt asks to reconnect.
        stack.Children.Add(Text(license.Receipt is null ? license.StatusText
            : license.IsLicensed ? license.Receipt.Email ?? "Activated on this device"
            : "Reconnect to verify your license. " + license.StatusText, 12, true));
        panel.Children.Add(stack);
        panel.Children.Add(Separator());
        if (license.Receipt is not null)
        {
            var actions = new WrapPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(ActionButton(
                "Verify license",
                () => license.ValidateAsync(lifetime.Token),
                operation: "Checking your license…").Also(button => button.Margin = new Thickness(0, 0, 8, 0)));
            // Deactivating frees an activation so the key works on another
            // device.
            actions.Children.Add(ActionButton(
                "Deactivate This PC",
                () => license.DeactivateAsync(lifetime.Token),
                operation: "Deactivating this device…"));
            panel.Children.Add(actions);
            panel.Children.Add(Text("Deactivating frees up an activation so you can use this license on another computer.", 11, true));
        }
        else
        {
            var key = new StackPanel { Spacing = 8 };
            key.Children.Add(Text("Already have a license key?", 13, weight: FontWeight.SemiBold));
            // Restored from licenseKey and masked with PasswordChar.
            var input = new TextBox { Name = "LicenseKey", Watermark = "Enter your license key", Text = licenseKey,
                PasswordChar = '●',
                MinHeight = 32, IsEnabled = !busy };
            AutomationProperties.SetName(input, "Delve license key");
            input.TextChanged += (_, _) => licenseKey = input.Text ?? "";
            key.Children.Add(input);
            var activationOptions = new WrapPanel { Orientation = Orientation.Horizontal };
            var activate = ActionButton(
                "Activate license",
                async () =>
                {
                    // The key is cleared only after ActivateAsync returns; a failure leaves it in
                    // the box for another try.
                    await license.ActivateAsync(licenseKey, lifetime.Token);
                    licenseKey = "";
                    // The celebration plays only if activation produced a license and the window
                    // is still open.
                    if (!closed && license.IsLicensed) celebration.Play(Brand);
                },
                prominent: true,
                operation: "Activating your license…")
                .Also(button => button.Name = "ActivateLicense");
            activate.Margin = new Thickness(0, 0, 8, 0);
            activationOptions.Children.Add(activate);
            activationOptions.Children.Add(ActionButton("Buy Delve…",
                () => { WindowsAuthBridge.Open(DelveLicense.Checkout); return Task.CompletedTask; }));
            key.Children.Add(activationOptions);
            panel.Children.Add(key);
        }
        panel.Children.Add(Separator());
        RenderReferrals();
        // This block is added only when the owner supplied a poster export callback.
        if (exportPoster is not null)
        {
            panel.Children.Add(Separator());
            var share = new StackPanel { Spacing = 7 };
            share.Children.Add(Text("Share your disk visualization", 13, weight: FontWeight.SemiBold));
            share.Children.Add(Text("Create a poster of the current scan.", 11, true));
            share.Children.Add(ActionButton("Export Disk Poster…", () => { exportPoster(); return Task.CompletedTask; }));
            panel.Children.Add(share);
        }
    }

    /// <summary>
    /// Opens a sign-in, email link or provider link and waits for the callback. On success the
    /// account completes sign-in; in every case the sign-in source is torn down.
    /// </summary>
    private async Task SignInWithProvider(AccountProvider provider = AccountProvider.Apple,
        bool email = false, bool link = false)
    {
        // The protocol is registered before listening so the browser or emailed link can reach
        // this app.
        WindowsAuthBridge.RegisterProtocol();
        // Linked to lifetime so closing the window also cancels the wait.
        signIn = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        // An emailed link may wait up to one hour; browser flows time out after five minutes.
        signIn.CancelAfter(email ? TimeSpan.FromHours(1) : TimeSpan.FromMinutes(5));
        Task<string>? callback = null;
        try
        {
            // Listening starts before anything is sent or opened, so an early callback is not
            // missed.
            callback = WindowsAuthBridge.ReceiveAsync(signIn.Token);
            // If the listener has already finished, awaiting it here surfaces its result or error
            // before any request is made.
            if (callback.IsCompleted) await callback;
            Uri browser;
            if (email)
            {
                await account.SendMagicLinkAsync(signInEmail, signIn.Token);
                emailLinkSent = true;
                status = "Check your email for a sign-in link. If it doesn’t arrive, check spam or cancel to resend.";
                Render();
            }
            else
            {
                if (link)
                {
                    status = "Finish connecting " + provider + " in your browser, then return to Delve.";
                    Render();
                }
                // Link mode asks the account for a connect URL; otherwise a sign-in URL is built
                // for the provider.
                browser = link ? await account.BeginLinkIdentityAsync(provider, signIn.Token)
                    : account.BeginSignIn(provider);
                WindowsAuthBridge.Open(browser);
            }
            // Blocks until the callback delivers its value, or until the token is cancelled or
            // times out.
            var returned = await callback;
            await account.CompleteSignInAsync(returned, signIn.Token);
            status = link ? provider + " connected to your Velrivel Studios account." : "";
            // The email is cleared only after a successful email sign-in; a failure keeps it for a
            // retry.
            if (email) signInEmail = "";
        }
        finally
        {
            // Cancelling first stops the listener, so the await below cannot hang. Cancellation
            // and IO errors from the listener are swallowed; other errors still propagate.
            signIn.Cancel();
            account.CancelSignIn();
            if (callback is not null) try { await callback; } catch (OperationCanceledException) { } catch (IOException) { }
            signIn.Dispose();
            signIn = null;
            emailLinkSent = false;
        }
    }

    /// <summary>
    /// Shows appearance buttons, the Space Saved tally and its reset, and diagnostics export.
    /// </summary>
    private void RenderGeneral()
    {
        panel.Children.Add(Text("Appearance", 13, weight: FontWeight.SemiBold));
        var appearance = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var option in new[] { "System", "Light", "Dark" })
        {
            // With no preferences, System is highlighted.
            var button = new Button { Content = option, Background = (Preferences?.Appearance ?? "System") == option ? Brush("MacSelection") : Brushes.Transparent };
            button.Click += (_, _) =>
            {
                if (Preferences is null) return;
                Preferences.Appearance = option;
                PreferencesChanged?.Invoke();
                Render();
            };
            appearance.Children.Add(button);
        }
        panel.Children.Add(appearance);
        panel.Children.Add(Text("System follows your Windows appearance. Light and Dark keep Delve in the appearance you choose.", 12, true));

        panel.Children.Add(Separator());
        // Without preferences, an empty tally is shown.
        var saved = Preferences?.SpaceSaved ?? new SpaceSavedTally();
        panel.Children.Add(Text("Space saved", 13, weight: FontWeight.SemiBold));
        // The noun is singular only for exactly 1 item, for example "1 item" or "3 items".
        panel.Children.Add(Text($"{Format.Bytes(saved.Bytes)} · {saved.Items:N0} item{(saved.Items == 1 ? "" : "s")}", 12));
        panel.Children.Add(Text(saved.Since is { } since
            ? $"Reclaimed since {since.LocalDateTime:d} by moving items to the Recycle Bin from Delve. Space is freed when the Recycle Bin is emptied."
            : "Total reclaimed by moving items to the Recycle Bin from Delve.", 12, true));
        panel.Children.Add(Text(saved.SyncMessage, 12, true));
        if (saved.Owner is not null)
            panel.Children.Add(Text("Reset clears your account total across devices when synced. Files in the Recycle Bin are not affected.", 12, true));
        // The reset button appears only when the tally has items or bytes.
        if (saved.Items > 0 || saved.Bytes > 0)
        {
            // The first click arms the reset, and the second clears the tally and disarms. Run's
            // re-render swaps the label between Reset… and Confirm Reset.
            panel.Children.Add(ActionButton(confirmingSpaceSavedReset ? "Confirm Reset" : "Reset…", () =>
            {
                if (confirmingSpaceSavedReset && Preferences is not null)
                {
                    Preferences.SpaceSaved.Reset();
                    PreferencesChanged?.Invoke();
                }
                confirmingSpaceSavedReset = !confirmingSpaceSavedReset;
                return Task.CompletedTask;
            }));
        }

        panel.Children.Add(Separator());
        // Opens the shared diagnostics export, which leaves out scanned
        // filenames and paths.
        panel.Children.Add(ActionButton("Export Diagnostics…", () =>
        {
            ExportDiagnostics?.Invoke();
            return Task.CompletedTask;
        }));
        panel.Children.Add(Text("Save app and scan diagnostics for support. Scanned filenames and paths are not included.", 12, true));
    }

    /// <summary>
    /// A missing clipboard throws InvalidOperationException, which Run shows as the status. On
    /// success it marks which button reads Copied.
    /// </summary>
    private async Task Copy(string value, string target)
    {
        if (Clipboard is null) throw new InvalidOperationException("Clipboard is unavailable.");
        await Clipboard.SetTextAsync(value);
        copied = target;
        status = "Copied to clipboard.";
    }
}

/// <summary>
/// Also runs an action on a value and returns the same value, so controls can be adjusted inside
/// one expression.
/// </summary>
file static class WindowExtensions
{
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}
