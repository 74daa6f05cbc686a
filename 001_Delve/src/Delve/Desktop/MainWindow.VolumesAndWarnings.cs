/*
 * Lists the machine's drives as scan buttons, asks once before scanning a very large network
 * volume, starts scans of special folders, and shows the last scan's warnings with a rescan
 * option. RefreshVolumesAsync reads drive snapshots off the UI thread and stores them in volumes.
 * AcknowledgeNetworkScanAsync uses that cached array to match a path to its volume before
 * prompting. Every scan entry point checks the shared scanCancellation and cleanupBusy flags so it
 * does not start while another scan or a cleanup is running. On Windows without elevation, the
 * warnings rescan relaunches the app as administrator.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Delve.Core;
using System;
using System.Buffers;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Delve.Desktop;

public partial class MainWindow : Window
{
    private async Task RefreshVolumesAsync()
    {
        // Guards against overlapping refreshes: while one call is suspended at the await, a second
        // call returns at once, and the finally block clears the flag.
        if (refreshingVolumes) return;
        refreshingVolumes = true;
        try
        {
            // ReadVolume can yield null for a drive it cannot describe, and OfType drops those
            // entries, so next holds only readable volumes.
            var next = await Task.Run(() => DriveInfo.GetDrives()
                .Select(ReadVolume).OfType<VolumeSnapshot>().ToArray());
            // Leaves the panel untouched when the window's account lifetime has ended or the new
            // snapshots compare equal, element by element and in order, to the cached ones.
            if (accountLifetime.IsCancellationRequested || volumes.SequenceEqual(next)) return;
            volumes = next;
            VolumePanel.Children.Clear();
            foreach (var drive in next)
            {
                var row = new StackPanel { Spacing = 4 };
                var labels = new Grid { ColumnDefinitions = new( "*,Auto" ) };
                labels.Children.Add( new TextBlock { Text = drive.Name, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis } );
                var freeLabel = new TextBlock { Text = Format.Bytes( drive.Free ) + " free", FontSize = 10, Opacity = 0.65 };
                Grid.SetColumn( freeLabel, 1 );
                labels.Children.Add( freeLabel );
                row.Children.Add( labels );
                // Used fraction is (Total − Free) / Total. Max(1, Total) avoids dividing by zero
                // on a zero-capacity drive, and Clamp keeps the bar within 0..1. For example,
                // Total 500 and Free 125 give 375/500 = 0.75.
                row.Children.Add( new ColorShareBar {
                    Fraction = Math.Clamp( (double)(drive.Total - drive.Free) / Math.Max(1, drive.Total), 0, 1 ),
                    Height = 3, Tint = Color.Parse( "#007AFF" ) } );
                var button = new Button { Content = row, HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
                button.Classes.Add("nav");
                AutomationProperties.SetName( button, $"Scan {drive.Name}, {freeLabel.Text}" );
                ToolTip.SetTip( button, drive.Path );
                button.Click += async (_, _) =>
                {
                    // Rechecks state when clicked, because the button lives until the next rebuild
                    // and a scan, a cleanup or a lock may have begun since it was created.
                    if (scanCancellation != null || cleanupBusy || !EnsureUnlocked()) return;
                    await BeginScan( drive.Path );
                };
                VolumePanel.Children.Add(button);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException) { /* A transient drive-info failure should not interrupt the user's current view. */ }
        finally
        {
           // Cleared even after a caught drive error, so later refreshes are not blocked forever.
           refreshingVolumes = false;
        }
    }

    /// <summary>
    /// Returns true when the scan may go ahead and false when the user declines or the account
    /// lifetime has ended. It throws if the token is cancelled, so callers can tell a cancellation
    /// apart from a decline.
    /// </summary>
    private async Task<bool> AcknowledgeNetworkScanAsync(
        string path, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        // Picks the matching cached volume with the longest path, so the most specific mount wins
        // when several volume paths prefix the scanned path.
        var volume = volumes
            .Where( volume => volume.Network && full.Equals( volume.Path, StringComparison.OrdinalIgnoreCase )
                || full.StartsWith( volume.Path + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase )
                || full.StartsWith( volume.Path + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
            .MaxBy( volume => volume.Path.Length );
        // On Windows, when no cached volume matched, reads the drive for the path's root directly;
        // for a UNC path such as \\server\share\dir the root is \\server\share. Read failures give
        // null, which lets the scan go ahead without a prompt.
        if (volume == null && OperatingSystem.IsWindows()
            && Path.GetPathRoot( full ) is { } rootPath)
        {
            // WaitAsync lets cancellation stop the wait even if the drive query is still blocked.
            volume = await Task.Run( () => { try { return ReadVolume( new DriveInfo( rootPath ) ); } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; } catch (System.Security.SecurityException) { return null; } } ).WaitAsync( cancellation );
        }
        cancellation.ThrowIfCancellationRequested();
        if (accountLifetime.IsCancellationRequested)
            return false;
        // Skips the prompt for unknown or local volumes, for capacities up to 5,000,000,000,000
        // bytes, and for volumes already confirmed in this window. A 4 TB share goes straight
        // through, while an 8 TB share prompts.
        if (volume == null || !volume.Network || volume.Total <= 5_000_000_000_000 || acknowledgedNetworks.Contains( volume.Path ))
            return true;

        var dialog = new Window {
            Title = "Scan network storage — Delve",
            Width = 460, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness( 24 ), Spacing = 16 };
        panel.Children.Add( new TextBlock { Text = "Scan this large network volume?",
            FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap } );
        panel.Children.Add( new TextBlock {
            Text = volume.Name + " has " + Format.Bytes( volume.Total )
                + " of capacity. Scanning a specific folder reduces network traffic. "
                + "You can stop a scan at any point.",
            TextWrapping = TextWrapping.Wrap } );
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        // Cancel is both the default and the cancel button, so Enter and Escape both decline.
        var cancel = new Button { Content = "Cancel", IsCancel = true, IsDefault = true };
        cancel.Click += ( _, _ ) => dialog.Close( false );
        actions.Children.Add( cancel );
        var scan = new Button { Content = "Scan" };
        scan.Click += ( _, _ ) => dialog.Close( true );
        actions.Children.Add( scan );
        panel.Children.Add( actions );
        dialog.Content = panel;
        // Cancellation closes the dialog without a result, which ShowDialog<bool> reports as
        // false. The check that follows then throws instead of returning a plain decline.
        using var registration = cancellation.Register( () => dialog.Close() );
        if (!await dialog.ShowDialog<bool>( this ))
        {
            cancellation.ThrowIfCancellationRequested();
            return false;
        }

        cancellation.ThrowIfCancellationRequested();
        // Remembers the confirmation so later scans under the same volume path skip the prompt.
        acknowledgedNetworks.Add( volume.Path );
        return true;
    }

    private async void OnSpecialFolderClick(object sender, RoutedEventArgs args)
    {
        // The button's Tag must hold an Environment.SpecialFolder member name; an untagged button
        // or an unparsable name is ignored.
        if (sender is not Button button
            || button.Tag is not string tag
            || !Enum.TryParse<Environment.SpecialFolder>( tag, out var folder )) return;
        await BeginScan( Environment.GetFolderPath( folder ), false );
    }

    private async void OnScanWarningsClick(object sender, RoutedEventArgs args)
    {
        // Does nothing in demo mode, when there are no warnings, or while a scan or cleanup is
        // running.
        if (demo || scanWarnings.Count == 0 || scanCancellation != null
            || cleanupBusy) return;
        // Captures the scan's path and exclusions before the dialog's await, so the rescan uses
        // the values read when the dialog opened.
        var path = warningScanPath;
        var exclusions = warningScanExclusions;
        var dialog = new Window {
            Title = "Scan warnings — Delve",
            Width = 760, Height = 540, MinWidth = 480, MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new Grid {
            Margin = new Thickness( 24 ), RowDefinitions = new( "Auto,Auto,*,Auto" ) };
        panel.Children.Add( new TextBlock { Text = $"{scanWarnings.Count:N0} scan warnings",
            FontSize = 20, FontWeight = FontWeight.SemiBold } );
        var summary = new TextBlock {
            Text = "These files or folders could not be fully read, or were skipped. Administrator access may help with protected paths. Links, unavailable files, and other errors may still remain.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness( 0, 12, 0, 16 ) };
        Grid.SetRow( summary, 1 );
        panel.Children.Add( summary );
        var warningList = new ListBox {
            ItemsSource = scanWarnings,
            ItemTemplate = new FuncDataTemplate<string>( ( warning, _ ) =>
                new SelectableTextBlock { Text = warning, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness( 4, 8 ) } ) };
        AutomationProperties.SetName( warningList, "Files, folders, and scan warning reasons" );
        Grid.SetRow( warningList, 2 );
        panel.Children.Add( warningList );
        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new Thickness( 0, 16, 0, 0 ) };
        // The rescan button shows only on Windows, and its label depends on whether the process is
        // already elevated.
        bool elevated = IsAdministrator();
        var rescan = new Button {
            Content = elevated ? "Rescan" : "Rescan as administrator",
            IsVisible = OperatingSystem.IsWindows() };
        rescan.Click += ( _, _ ) => dialog.Close( true );
        actions.Children.Add( rescan );
        var close = new Button { Content = "Close", IsCancel = true, IsDefault = true };
        close.Click += ( _, _ ) => dialog.Close( false );
        actions.Children.Add( close );
        Grid.SetRow( actions, 3 );
        panel.Children.Add( actions );
        dialog.Content = panel;
        // State is checked again after the dialog closes, since a scan or cleanup may have started
        // while it was open.
        if (!await dialog.ShowDialog<bool>( this ) || scanCancellation != null
            || cleanupBusy || !EnsureUnlocked()) return;
        if (elevated)
        {
            // When already elevated, the original exclusions are restored into ExcludeBox and the
            // rescan runs in this process.
            ExcludeBox.Text = exclusions;
            await BeginScan( path, false );
            return;
        }
        try
        {
            // Otherwise the app relaunches through the shell with the runas verb, which asks
            // Windows for elevation.
            var start = new ProcessStartInfo( Environment.ProcessPath
                ?? throw new IOException( "Delve's application path is unavailable." ) )
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            // Under the dotnet host, ProcessPath names dotnet itself, so the app's assembly path
            // must be passed as the first argument.
            if (Path.GetFileNameWithoutExtension( start.FileName ).Equals(
                "dotnet", StringComparison.OrdinalIgnoreCase ))
                start.ArgumentList.Add( typeof(Program).Assembly.Location );
            // The new instance gets --scan-path, then the path, then the exclusions, with the
            // exclusions passed as one argument even when empty.
            start.ArgumentList.Add( "--scan-path" );
            start.ArgumentList.Add( path );
            start.ArgumentList.Add( exclusions );
            using var process = Process.Start( start );
            CompleteAdministratorRelaunch(
                process != null, "Could not open administrator rescan." );
        }
        catch (Win32Exception exception)
        {
            // Win32 error 1223 means the user refused the elevation prompt; the current results
            // stay in place.
            Status.Text = exception.NativeErrorCode == 1223
                ? "Administrator rescan cancelled · Previous results retained"
                : $"Could not open administrator rescan: {exception.Message}";
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException)
        {
            Status.Text = $"Could not open administrator rescan: {exception.Message}";
        }
    }
}
