using System.Diagnostics;

namespace Delve.Desktop.Tests;

/// <summary>The app's own --native-ui-smoke mode, run as a process the way a user starts it.</summary>
public sealed class NativeUiSmokeTests
{
    [Fact]
    public async Task TheNativeUiSmokeModeRunsEveryCheckAndExitsZero()
    {
        // The app's build sits beside the tests (project reference); the run writes its
        // screenshots under artifacts/ in a folder of its own.
        var folder = Directory.CreateTempSubdirectory("delve-smoke-");
        try
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                WorkingDirectory = folder.FullName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Delve.dll"));
            start.ArgumentList.Add("--native-ui-smoke");
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var log = await output + await errors;
            Assert.True(process.ExitCode == 0, log);
            // The last of the checks App runs on the main window.
            Assert.Contains("PASS: account input persistence", log);
        }
        finally { folder.Delete(true); }
    }
}
