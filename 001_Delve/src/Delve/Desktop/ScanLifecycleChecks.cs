namespace Delve.Desktop;

/// <summary>
/// Exercises scan cancellation on a smoke-mode main window.
/// </summary>
internal static class ScanLifecycleChecks
{
    internal static void Run()
    {
        // Closed in the finally block so a failed check still tears down the window.
        var window = new MainWindow(smokeMode: true);
        try
        {
            window.Show();
            window.VerifyScanCancellation();
        }
        finally
        {
            window.Close();
        }
    }
}
