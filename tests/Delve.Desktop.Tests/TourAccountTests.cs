using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;
using Delve.StandIns;

namespace Delve.Desktop.Tests;

/// <summary>
/// The main window's tour, its profile menu with the licence badge and gate, and what elevation and
/// the update check do on a system other than Windows.
/// </summary>
public sealed class TourAccountTests : ShownMainWindow
{
    // The stand-in services (stubs/AccountServices) on a free loopback port.
    static readonly Lazy<Uri> Services = StandInServices.Shared;

    /// <summary>
    /// Returns as soon as the condition holds or 30 seconds pass, then Pumps. It does not fail on a
    /// timeout itself; the next assertion does.
    /// </summary>
    private void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Pump();
    }

    private void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump();
    }

    /// <summary>
    /// Sends a press and a release through headless input, so the key reaches whatever has focus,
    /// as real typing would.
    /// </summary>
    private void Press(Key key)
    {
        window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
        window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
        Pump();
    }

    /// <summary>
    /// Single throws if the application menu lacks the header or has it twice.
    /// </summary>
    private void Menu(string header)
    {
        ((MenuFlyout)window.ApplicationMenuButton.Flyout!).Items.OfType<MenuItem>().Single(item => Equals(item.Header, header))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Pump();
    }

    private void Scan()
    {
        window.PathBox.Text = tree.Folder;
        Click(window.ScanButton);
        Until(() => window.Map.Root is not null);
    }

    // The rows of the open profile menu, by name.
    private Button ProfileRow(string name) => ((Control)window.profileFlyout.Content!).GetLogicalDescendants().OfType<Button>()
        .Single(row => row.Classes.Contains("accountRow") && AutomationProperties.GetName(row) == name);

    private AccountWindow AccountWindow => window.OwnedWindows.OfType<AccountWindow>().Single();

    [AvaloniaFact]
    public void TheTourOpensFromTheMenuStepsByButtonSpotlightAndKeysAndHoldsBackScanning()
    {
        Scan();
        // This file is added after the scan, so a rescan would count 48. The later "Scanned 47
        // files" shows that nothing in the tour rescanned.
        File.WriteAllBytes(Path.Combine(tree.Folder, "new.bin"), new byte[10]);
        Menu("Quick Tour");
        var tour = window.ActiveTutorial!;
        Button Card(string name) => tour.GetVisualDescendants().OfType<Button>().Single(button => button.Name == name);
        // The tour has ten steps and starts at step 0.
        Assert.Equal((0, 10), (tour.StepIndex, tour.StepCount));

        Press(Key.Right);
        Assert.Equal(1, tour.StepIndex);
        // Left returns to step 0, so Next brings the tour to step 1, whose target is the Scan
        // button.
        Press(Key.Left);
        Click(Card("TutorialNext"));
        Assert.Equal((1, window.ScanButton), (tour.StepIndex, tour.Target));
        // A click on the spotlit Scan button advances the tour; the overlay keeps it from scanning.
        var scan = window.ScanButton.TranslatePoint(window.ScanButton.Bounds.Center - window.ScanButton.Bounds.Position, window)!.Value;
        // A real press and release at the button centre, converted to window coordinates, goes
        // through pointer hit testing on the overlay instead of a routed Click.
        window.MouseDown(scan, MouseButton.Left);
        window.MouseUp(scan, MouseButton.Left);
        Pump();
        Assert.Equal(2, tour.StepIndex);
        Click(Card("TutorialBack"));
        // After Back returns to step 1, F5 leaves the step unchanged.
        Press(Key.F5);
        Assert.Equal(1, tour.StepIndex);
        // Tab moves from Next round to Skip, and Enter presses it.
        Press(Key.Tab);
        Assert.True(Card("TutorialSkip").IsFocused);
        Press(Key.Enter);

        // Skip closes the tour. The scan strip is hidden, and the status still shows the first
        // scan's count.
        Assert.Null(window.ActiveTutorial);
        Assert.False(window.ScanStrip.IsVisible);
        Assert.StartsWith("Scanned 47 files", window.Status.Text);
        Menu("Quick Tour");
        // Reopening gives a new tour object, so it is read again from the window.
        Click(window.ActiveTutorial!.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "TutorialSkip"));
        Assert.Null(window.ActiveTutorial);
    }

    [AvaloniaFact]
    public async Task TheProfileMenuOpensEachAccountSectionAndTheBadgeCountsTheTrialDownToTheGate()
    {
        // The Lazy starts the shared server the first time Value is read.
        Environment.SetEnvironmentVariable("DELVE_ACCOUNT_URL", Services.Value.AbsoluteUri);
        // The licence's own clock seam stands in for ten and a half days of waiting.
        var start = DateTimeOffset.UtcNow;
        var clock = new Clock(start);
        // The licence is replaced before sign-in, so the trial is counted on the test's clock.
        window.license = new DelveLicense(new HttpClient(), new WindowsSecretStore(true), clock);
        await window.account.SendMagicLinkAsync("alex@example.com", default);
        await window.account.CompleteSignInAsync(await new HttpClient().GetStringAsync(new Uri(Services.Value, "outbox?email=alex@example.com")), default);
        // At 10.5 days, the 3.5 days left before the gate at day 14 show as 4.
        clock.Now = start.AddDays(10.5);

        Click(window.AccountButton);
        Assert.True(window.profileFlyout.IsOpen);
        Assert.Contains("4 days left in your trial", ((Control)window.profileFlyout.Content!).GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));
        Click(ProfileRow("License"));
        Assert.Equal("License — Delve", AccountWindow.Title);
        Click(window.AccountButton);
        Click(ProfileRow("Account"));
        Assert.Equal("Account — Delve", AccountWindow.Title);
        Menu("Settings…");
        Assert.Equal("General — Delve", AccountWindow.Title);
        Click(window.AccountButton);
        Click(ProfileRow("Sign Out"));
        // Sign-out finishes asynchronously, so the test waits for IsSignedIn to drop.
        Until(() => !window.account.IsSignedIn);
        // Signed out, the licence badge keeps counting the same trial.
        Assert.Equal("Delve license — 4 days left in your trial", AutomationProperties.GetName(window.LicenseButton));
        Assert.Contains("4-day trial", window.LicenseButton.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));

        // At 14 days the scan is refused, the gate shows and the workspace is disabled.
        clock.Now = start.AddDays(14);
        window.PathBox.Text = tree.Folder;
        Click(window.ScanButton);
        Assert.Null(window.Map.Root);
        Assert.True(window.LicenseGate.IsVisible && !window.WorkspaceGrid.IsEnabled);
        Assert.Contains("Unlock Delve", window.LicenseButton.GetLogicalDescendants().OfType<TextBlock>().Select(text => text.Text));
        // The tour stays shut behind the gate; the account button still opens the account.
        Menu("Quick Tour");
        Assert.Null(window.ActiveTutorial);
        // Closing it leaves no owned account window, so the next lookup finds only the one the
        // button opens.
        AccountWindow.Close();
        Click(window.AccountButton);
        Assert.Equal("Account — Delve", AccountWindow.Title);
    }

    [AvaloniaFact]
    public void OffWindowsNoElevationIsOfferedAndTheStartKeepsItsArguments()
    {
        // The marker flag is removed from the returned arguments, the rest keep their order, and
        // no relaunch or fallback is reported.
        var startup = AdministratorStartup.Launch(["--admin-launch-attempted", "--scan-path", tree.Folder, "*.tmp"]);
        Assert.Equal((false, false), (startup.Relaunched, startup.NonAdminFallback));
        Assert.Equal(["--scan-path", tree.Folder, "*.tmp"], startup.Arguments);
    }

    [AvaloniaFact]
    public void OffWindowsTheUpdateCheckAsksForTheInstalledCopy()
    {
        // A regular window of its own with the browser shown, next to the base class's smoke
        // window, and closed at the end.
        var own = new MainWindow(showBrowser: true);
        own.Show();
        ((MenuFlyout)own.ApplicationMenuButton.Flyout!).Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Check for Updates…"))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The status is set by the click itself, before any Pump.
        Assert.Equal("Install Delve using the Windows installer to enable automatic updates.", own.Status.Text);
        // The status shows below the welcome page.
        Ui.Pump(own);
        var status = own.Status.TranslatePoint(own.Status.Bounds.Center - own.Status.Bounds.Position, own)!.Value;
        // The topmost visual at the status centre is the status, so nothing covers it.
        Assert.Same(own.Status, own.GetVisualsAt(status).First());
        own.Close();
    }
}
