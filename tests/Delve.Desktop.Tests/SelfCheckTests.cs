using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Delve.Desktop.Tests;

/// <summary>
/// The window's own self-checks (the ones this version holds), run headless: each throws on the
/// first rule it finds broken. Some save screenshots under artifacts/.
/// </summary>
public sealed class SelfCheckTests
{
    public SelfCheckTests() => Directory.CreateDirectory("artifacts");

    [AvaloniaFact]
    public void TheTourStepsThroughTheWorkspaceAndTheDemo()
    {
        var owner = new Window();
        owner.Show();
        TutorialChecks.Run(owner);
    }

    [AvaloniaFact]
    public void FileColumnsMoveResizeAndKeepOneLayoutPerTable() => ColumnChecks.Run();

    [AvaloniaFact]
    public void TheBrowserCapsFiltersAndWalksTheTreeByKeyboard() => WorkspaceInteractionChecks.Run();

    [AvaloniaFact]
    public void AStoppedScanLeavesTheWindowIdle() => ScanLifecycleChecks.Run();

    [AvaloniaFact]
    public void TheCollectorListsAndClearsScannedFiles() => CleanupUiChecks.Run();

    [AvaloniaFact]
    public void FileTypesSortBeforeTheCapAndFollowTheFilters()
    {
        var window = new MainWindow(smokeMode: true);
        window.Show();
        try { window.VerifyFileTypes(); }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public void StartupElevationForwardsArgumentsAndNeverLoops() => AdministratorStartupChecks.Run();

    [AvaloniaFact]
    public void TheSignedInAccountWindowShowsItsSections() => AccountUiChecks.CaptureSignedIn(new ControlChecksHost());
}
