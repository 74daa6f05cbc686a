using System.Net.Http;
using System.Threading.Tasks;
using Delve.Core;

namespace Delve.Desktop;

/// <summary>
/// The self-checks that run on the app's own main window in the --native-ui-smoke mode (App
/// starts them once the window opens), in this fixed order; the first check that throws stops the
/// run. Checks that need Windows skip themselves elsewhere.
/// </summary>
internal static class NativeUiChecks
{
    internal static async Task Run(MainWindow window)
    {
        // Returns to the window's Opened handler first, so the app's main loop is running by the
        // time the checks end and App shuts it down.
        await Task.Yield();
        TutorialChecks.Run(window);
        PreviewChecks.Run(window);
        MapRenderingChecks.Verify(window);
        ScanLifecycleChecks.Run();
        WorkspaceInteractionChecks.Run();
        AdministratorStartupChecks.Run();
        window.VerifyFileTypes();
        // A signed-out account window on its own in-memory secret store, never the app's.
        using (var http = new HttpClient())
        {
            var secrets = new WindowsSecretStore(true);
            var account = new AccountWindow(new VelrivelAccount(http, secrets, "fixture"), new DelveLicense(http, secrets));
            try
            {
                account.Show(window);
                account.VerifyAccountUi();
            }
            finally { account.Close(); }
        }
        await WindowsAuthBridge.VerifyWindowsPrimitivesAsync();
    }
}
