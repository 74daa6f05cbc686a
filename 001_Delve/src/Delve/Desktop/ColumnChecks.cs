/*
 * Shows a MainWindow, runs its file-column customization check, and closes the window even if the
 * check throws.
 */
using Avalonia.Threading;

namespace Delve.Desktop;

internal static class ColumnChecks
{
    internal static void Run()
    {
        var window = new MainWindow(enableElevation: true);
        try
        {
            window.Show();
            window.VerifyFileColumnCustomization();
        }
        finally
        {
            window.Close();
        }
    }
}
