/*
 * Copies a bundled PowerShell helper script into the given directory and starts it hidden, passing
 * the installer, the app's install directory, this process's id and a ready-file path. It then
 * waits for the helper to create that file. If the helper exits early, never signals, or the wait
 * is cancelled, a still-running helper is killed and the error rethrown.
 */
using System.Diagnostics;
using Avalonia.Platform;

namespace Delve.Desktop;

public partial class MainWindow
{
    private async Task StartStagedUpdateAsync(string directory, string installer)
    {
        var helperPath = Path.Combine(directory, "update-helper.ps1");
        var readyPath = Path.Combine(directory, "ready");
        using (var asset = AssetLoader.Open(new Uri("avares://Delve/Assets/update-helper.ps1")))
        {
            // File.Create overwrites any earlier helper, and the using block closes the file
            // before PowerShell reads it.
            await using var helperFile = File.Create(helperPath);
            await asset.CopyToAsync(helperFile, updateLifetime.Token);
        }

        var startInfo = new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each entry separately, so paths with spaces survive; the install
        // directory loses its trailing separator.
        foreach (var argument in new[]
                 {
                     "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                     "-File", helperPath,
                     "-Installer", installer,
                     "-InstallDirectory", AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar),
                     "-ParentProcessId", Environment.ProcessId.ToString(),
                     "-ReadyFile", readyPath
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var helper = Process.Start(startInfo)
            ?? throw new IOException("The update helper could not start.");
        try
        {
            // 100 polls at 100 ms allow roughly ten seconds for the helper to signal.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                if (helper.HasExited)
                    throw new IOException("The update helper exited before it was ready.");
                if (File.Exists(readyPath)) return;
                await Task.Delay(100, updateLifetime.Token);
            }
            throw new IOException("The update helper did not become ready.");
        }
        catch
        {
            // A helper that already exited cannot be killed, so it is checked first; the original
            // exception then propagates.
            if (!helper.HasExited) helper.Kill();
            throw;
        }
    }
}
