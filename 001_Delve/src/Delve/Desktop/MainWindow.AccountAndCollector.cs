/*
 * Keeps the account and license controls of the main window in step with the signed-in account and
 * license, and manages the Collector, a list of entries queued for the Recycle Bin.
 * UpdateAccountBadge is the single redraw point for badge, avatar, tooltips and the license lock;
 * it runs after sign-out and whenever the account window reports a change. The profile flyout and
 * the Collector panel are both rebuilt from scratch on each refresh instead of being patched.
 * Profile rows open one shared AccountWindow, which is reused until it closes. The Collector panel
 * and RecycleEntries both end in ReviewAndRecycle, each passing a CleanupCollector.
 */
using System;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Delve.Core;

namespace Delve.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefers the account display name and falls back to the receipt email only while licensed, so
    /// an unlicensed signed-out user yields null and gets the generic texts below.
    /// </summary>
    private string ProfileIdentity => account.DisplayName ?? (license.IsLicensed ? license.Receipt?.Email : null);

    /// <summary>
    /// The trial label is chosen in order: locked first, then one remaining day reads "Trial ends
    /// today", otherwise e.g. 5 days reads "5-day trial".
    /// </summary>
    private void UpdateAccountBadge()
    {
        LicenseButton.IsVisible = !license.IsLicensed;
        AutomationProperties.SetName(LicenseButton, "Delve license — " + license.StatusText);
        LicenseButton.Content = WorkspaceIcons.Label(
            license.IsLocked ? "Unlock Delve" :
            license.TrialDaysRemaining == 1 ? "Trial ends today" :
            $"{license.TrialDaysRemaining}-day trial",
            "F0 M8,0 A8,8 0 1 1 8,16 A8,8 0 1 1 8,0 Z M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 Z M7,4 L9,4 L9,9 L7,9 Z M7,11 L9,11 L9,13 L7,13 Z",
            12);
        // Reuses an existing avatar by updating its identity and only creates one the first time
        // the button has other content.
        if (AccountButton.Content is ProfileAvatar avatar) avatar.SetIdentity(ProfileIdentity);
        else AccountButton.Content = new ProfileAvatar(28, ProfileIdentity);
        string tip = account.IsSignedIn
            ? (ProfileIdentity is { } identity ? identity + " — account, license, and referrals" : "Your account, license, and referrals")
            : "Sign in to your Velrivel Studios account";
        ToolTip.SetTip(AccountButton, tip);
        AutomationProperties.SetName(AccountButton, tip);
        // An open flyout would otherwise keep showing the old name and license status, so it is
        // rebuilt in place.
        if (profileFlyout.IsOpen) profileFlyout.Content = BuildProfilePanel();
        // A locked license shows the gate, disables the workspace and the scan button, and cancels
        // any running scan through its cancellation source.
        LicenseGate.IsVisible = license.IsLocked;
        WorkspaceGrid.IsEnabled = !license.IsLocked;
        ScanButton.IsEnabled = !license.IsLocked;
        if (license.IsLocked) scanCancellation?.Cancel();
    }

    private void ShowProfileMenu(object sender, RoutedEventArgs e)
    {
        // A signed-out click skips the flyout and goes straight to the account section.
        if (!account.IsSignedIn) { OpenAccountSection(AccountSection.Account); return; }
        // A second click while open acts as a toggle and closes the flyout.
        if (profileFlyout.IsOpen) { profileFlyout.Hide(); return; }
        profileFlyout.FlyoutPresenterClasses.Add("accountFlyout");
        // Content is rebuilt on every open so it reflects the state at that moment.
        profileFlyout.Content = BuildProfilePanel();
        profileFlyout.ShowAt(AccountButton);
    }

    /// <summary>
    /// Builds a header (avatar, name or sign-in fallback, license status), a divider, then rows for
    /// Account, License and either Sign In or Sign Out.
    /// </summary>
    private Control BuildProfilePanel()
    {
        var stack = new StackPanel { Width = 248 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*"), Margin = new Thickness(12, 12, 12, 10) };
        header.Children.Add(new ProfileAvatar(40, ProfileIdentity));
        var text = new StackPanel { Spacing = 2, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = ProfileIdentity ?? (account.IsSignedIn ? "Signed in with VelrivelID" : "Not signed in"), FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = license.StatusText, FontSize = 11, Opacity = 0.65 });
        Grid.SetColumn(text, 1);
        header.Children.Add(text);
        stack.Children.Add(header);
        stack.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.Parse("#20888888")) });
        var rows = new StackPanel { Spacing = 1, Margin = new Thickness(6) };
        rows.Children.Add(ProfileRow("Account", "F0 M8,0 A8,8 0 1 1 8,16 A8,8 0 1 1 8,0 Z M8,1.5 A6.5,6.5 0 1 0 8,14.5 A6.5,6.5 0 1 0 8,1.5 Z M8,3 A2.5,2.5 0 1 1 8,8 A2.5,2.5 0 1 1 8,3 Z M3.5,12 C4,7.5 12,7.5 12.5,12 Z", () => OpenAccountSection(AccountSection.Account)));
        rows.Children.Add(ProfileRow("License", "F0 M5,1 A4,4 0 1 1 5,9 L3,9 L3,12 L1,12 L1,15 L0,15 L0,8 L2,6 A4,4 0 0 1 5,1 Z M5,3 A2,2 0 1 0 5,7 A2,2 0 1 0 5,3 Z", () => OpenAccountSection(AccountSection.License)));
        // The sign-out row is disabled while a sign-out is in progress or while the account window
        // reports itself busy, matching the guard in SignOutFromProfile.
        rows.Children.Add(!account.IsSignedIn
            ? ProfileRow("Sign In…", "M8,1 A3,3 0 1 1 8,7 A3,3 0 1 1 8,1 Z M2,15 C2,7 14,7 14,15 Z", () => OpenAccountSection(AccountSection.Account))
            : ProfileRow(signingOut ? "Signing Out…" : "Sign Out",
                "M1,1 L8,1 L8,4 L6.5,4 L6.5,2.5 L2.5,2.5 L2.5,13.5 L6.5,13.5 L6.5,12 L8,12 L8,15 L1,15 Z M10,4 L15,8 L10,12 L9,10.8 L11.8,8.8 L5,8.8 L5,7.2 L11.8,7.2 L9,5.2 Z",
                SignOutFromProfile, !signingOut && accountWindow?.IsBusy != true));
        stack.Children.Add(rows);
        return stack;
    }

    /// <summary>
    /// Each row is a button styled by the accountRow class whose accessible name is its title, and
    /// which runs the given action on click.
    /// </summary>
    private static Button ProfileRow(string title, string icon, Action action, bool enabled = true)
    {
        var row = new Button { Content = WorkspaceIcons.Label(title, icon), IsEnabled = enabled };
        row.Classes.Add("accountRow");
        AutomationProperties.SetName(row, title);
        row.Click += (_, _) => action();
        return row;
    }

    /// <summary>
    /// async void handler: the signingOut flag blocks re-entry, and only the listed exception types
    /// become a status message; cancellation from the window lifetime is ignored.
    /// </summary>
    private async void SignOutFromProfile()
    {
        if (signingOut || accountWindow?.IsBusy == true) return;
        signingOut = true;
        profileFlyout.Hide();
        try
        {
            await account.SignOutAsync(accountLifetime.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException or CryptographicException)
        {
            Status.Text = "Could not finish signing out. Please try again.";
        }
        finally
        {
            // The finally block clears the flag and redraws badge and saved-space display even
            // when sign-out failed or was cancelled.
            signingOut = false;
            UpdateAccountBadge();
            SyncSpaceSaved();
            // Any open account surface must leave the protected summary before
            // its receipt can disappear on the next redraw. No-op otherwise.
            accountWindow?.ShowSection(AccountSection.Account);
        }
        // Runs after the try block, so it is reached on success or on a caught failure; outside
        // test mode a true result refreshes the pending referral in any open account window.
        if (!testMode && await account.ResolveDeferredReferralIfNeededAsync(accountLifetime.Token))
            accountWindow?.RefreshPendingReferral();
    }

    private void ShowLicense(object sender, RoutedEventArgs e) => OpenAccountSection(AccountSection.License);

    /// <summary>
    /// At most one account window is kept: an existing one just switches section and comes to the
    /// front, and a new one is wired up and shown owned by this window.
    /// </summary>
    private void OpenAccountSection(AccountSection section)
    {
        profileFlyout.Hide();
        if (accountWindow is not null)
        {
            accountWindow.ShowSection(section);
            accountWindow.Activate();
            return;
        }
        // The account window receives a callback that exports the poster through the same handler
        // the main window uses.
        accountWindow = new AccountWindow(account, license, () => ExportPoster(null, new RoutedEventArgs()));
        accountWindow.ResolveDeferredReferrals = !testMode;
        accountWindow.Preferences = preferences;
        // Preference edits in the account window reapply appearance, save, and recompute the
        // saved-space figure here.
        accountWindow.PreferencesChanged = () =>
        {
            ApplyAppearance();
            SavePreferences();
            UpdateSpaceSaved();
        };
        accountWindow.ExportDiagnostics = ExportDiagnostics;
        // The section is set before the window is shown, so it opens on the requested section.
        accountWindow.ShowSection(section);
        accountWindow.AccountChanged += () =>
        {
            UpdateAccountBadge();
            SyncSpaceSaved();
        };
        // Clearing the field on close lets the next call build a fresh window.
        accountWindow.Closed += (_, _) => accountWindow = null;
        accountWindow.Show(this);
    }

    /// <summary>
    /// Switches the scan button between a Stop square and a Scan triangle and toggles the scanning
    /// style class, keeping tooltip and accessible name in step.
    /// </summary>
    private void SetScanAppearance(bool scanning)
    {
        ScanLabel.Text = scanning ? "Stop" : "Scan";
        ScanIcon.Data = Geometry.Parse(scanning ? "M1,1 L11,1 L11,11 L1,11 Z" : "M2,0 L12,6 L2,12 Z");
        ScanButton.Classes.Set("scanning", scanning);
        AutomationProperties.SetName(ScanButton, scanning ? "Stop scan" : "Scan");
        ToolTip.SetTip(ScanButton, scanning ? "Stop scan" : "Scan the selected folder");
    }

    /// <summary>
    /// Swaps the focus icon between its two shapes and updates tooltip and accessible name to match
    /// focusMode.
    /// </summary>
    private void UpdateFocusAppearance()
    {
        ToolTip.SetTip(FocusButton, focusMode ? "Show the sidebar and inspector" : "Focus — hide sidebar and inspector");
        AutomationProperties.SetName(FocusButton, focusMode ? "Exit focus" : "Focus visualization");
        FocusIcon.Data = Geometry.Parse(focusMode
            ? "M6.5,6.5 L.5,6.5 L.5,5 L3.9,5 L0,1.1 L1.1,0 L5,3.9 L5,.5 L6.5,.5 Z M7.5,7.5 L13.5,7.5 L13.5,9 L10.1,9 L14,12.9 L12.9,14 L9,10.1 L9,13.5 L7.5,13.5 Z"
            : "M0,0 L6,0 L6,1.5 L2.6,1.5 L6.5,5.4 L5.4,6.5 L1.5,2.6 L1.5,6 L0,6 Z M14,14 L8,14 L8,12.5 L11.4,12.5 L7.5,8.6 L8.6,7.5 L12.5,11.4 L12.5,8 L14,8 Z");
    }

    /// <summary>
    /// Adding is refused in demo mode, during cleanup, while a scan runs, or when EnsureUnlocked
    /// returns false.
    /// </summary>
    private void AddToCollector(Entry entry)
    {
        if (demo || cleanupBusy || scanCancellation is not null || !EnsureUnlocked()) return;
        // A Recycle Bin path is not collected; it opens the empty-Recycle-Bin review instead.
        if (IsRecycleBinPath(entry.Path)) { ReviewAndEmptyRecycleBin(); return; }
        // Rejections from the collector surface as the status text instead of propagating.
        try { collector.Add(entry); UpdateCollector(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            Status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Rebuilds the whole panel each time; it is hidden when the collector has no items, while the
    /// header counts only top-level items.
    /// </summary>
    private void UpdateCollector()
    {
        CollectorPanel.Children.Clear();
        CollectorPanel.IsVisible = collector.Items.Count > 0;
        if (!CollectorPanel.IsVisible) return;
        CollectorPanel.Children.Add(new TextBlock { Text = $"COLLECTOR  {collector.TopLevelItems.Count}", FontSize = 11, FontWeight = FontWeight.SemiBold });
        var rows = new StackPanel { Spacing = 2 };
        // Rows are sorted largest first, e.g. 3 GB above 200 MB.
        foreach (var item in collector.TopLevelItems.OrderByDescending(item => item.Bytes))
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*,Auto") };
            var remove = new Button { Content = "−", Padding = new Thickness(0), Width = 20, Height = 22, IsEnabled = !cleanupBusy };
            AutomationProperties.SetName(remove, "Remove " + item.Name + " from Collector");
            // Removal is by path, and the panel is rebuilt afterwards.
            remove.Click += (_, _) => { collector.Remove(item.Path); UpdateCollector(); };
            row.Children.Add(remove);
            var name = new Button
            {
                Content = new TextBlock { Text = item.Name, TextTrimming = TextTrimming.CharacterEllipsis },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(2, 3),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            name.Click += (_, _) =>
            {
                // Looks the path up case-insensitively in the current scan tree; if there is no
                // tree or the path is no longer in it, the click does nothing.
                var entry = root?.Descendants().FirstOrDefault(entry => entry.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
                if (entry is not null) Select(entry);
            };
            ToolTip.SetTip(name, item.Path);
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var bytes = new TextBlock { Text = Format.Bytes(item.Bytes), FontSize = 11, Opacity = 0.65, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(bytes, 2);
            row.Children.Add(bytes);
            rows.Children.Add(row);
        }
        CollectorPanel.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 150 });
        CollectorPanel.Children.Add(new TextBlock { Text = "Selected size: " + Format.Bytes(collector.TotalBytes), FontWeight = FontWeight.SemiBold });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var clear = new Button { Content = "Clear", IsEnabled = !cleanupBusy };
        clear.Click += (_, _) => { collector.Clear(); UpdateCollector(); };
        actions.Children.Add(clear);
        // Recycling is disabled during cleanup or a scan, the same conditions that block adding.
        var move = new Button { Content = "Move to Recycle Bin…", IsEnabled = !cleanupBusy && scanCancellation is null };
        move.Click += async (_, _) => await ReviewAndRecycle(collector);
        actions.Children.Add(move);
        CollectorPanel.Children.Add(actions);
    }

    /// <summary>
    /// Builds a separate CleanupCollector for the given entries so this batch is reviewed without
    /// changing the user's Collector.
    /// </summary>
    private async void RecycleEntries(System.Collections.Generic.IEnumerable<Entry> entries)
    {
        if (demo || cleanupBusy || scanCancellation is not null || !EnsureUnlocked()) return;
        var batch = new CleanupCollector();
        foreach (var entry in entries) batch.Add(entry);
        await ReviewAndRecycle(batch);
    }
}
