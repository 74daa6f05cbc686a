/*
 * Shows a main window with the browser enabled, runs its browser and preferences checks, and
 * closes it even when they throw.
 */
using Avalonia.Controls;

namespace Delve.Desktop;

internal static class WorkspaceInteractionChecks
{
    internal static void Run()
    {
        var window = new MainWindow(showBrowser: true);
        try
        {
            window.Show();
            window.VerifyBrowserAndPreferences();
        }
        finally
        {
            window.Close();
        }
    }
}
