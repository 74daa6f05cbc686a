using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Styling;
using Delve.Core;

namespace Delve.Desktop;

static partial class Program
{
    [STAThread]
    public static void Main(string[] arguments)
    {
        // Elevation runs before any mode dispatch; when a relaunched elevated child takes over,
        // this process exits at once.
        var startup = AdministratorStartup.Launch(arguments);
        if (startup.Relaunched)
            return;
        // The returned arguments have any leading elevation marker stripped, so the checks below
        // see the user's own arguments.
        arguments = startup.Arguments;
        if (arguments.Contains("--smoke-test"))
        {
            Console.WriteLine("Native desktop smoke ok");
            return;
        }
        // Headless UI self-checks run inside one process after a single platform setup, in this
        // fixed order, and stop at the first check that throws.
        if (arguments.Contains("--native-ui-smoke"))
        {
            // The checks drive Avalonia's headless platform (input, render ticks, captured frames).
            var builder = BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
            NativeSmokeMode = true;
            // The lifetime ends only when App shuts it down, not when a check's own window closes.
            if (builder.SetupWithClassicDesktopLifetime(arguments, desktop => desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown).Instance is null)
                throw new InvalidOperationException("Avalonia could not initialize its native desktop platform.");
            Directory.CreateDirectory("artifacts");
            CleanupUiChecks.Run();
            ColumnChecks.Run();
            AccountUiChecks.CaptureSignedIn(new ControlChecksHost());
            // App then opens the main window and runs NativeUiChecks on it; it shuts down with 0 or 1.
            Environment.ExitCode = ((ClassicDesktopStyleApplicationLifetime)builder.Instance.ApplicationLifetime!).Start();
            return;
        }
        // Forwards a sign-in callback to an already running instance; exit code 0 only when the
        // handoff succeeds.
        if (arguments.Length >= 1 && arguments[0] == "--callback")
        {
            Callback = arguments.ElementAtOrDefault(1);
            Environment.ExitCode = AuthCallbackServer.SendToExisting(Callback) ? 0 : 1;
            return;
        }
        // The startup state the window reads: a drive or folder to scan at once (the elevated
        // relaunches pass --scan-drive or --scan-path with the path and the exclusions), the
        // updater's restart, and an elevation that was declined or failed.
        NonAdminStartupFallback = startup.NonAdminFallback;
        if (arguments.Length >= 2 && arguments[0] is "--scan-drive" or "--scan-path")
        {
            InitialDriveScan = arguments[1];
            InitialExclusions = arguments.ElementAtOrDefault(2) ?? "";
        }
        var updated = Array.IndexOf(arguments, "--updated");
        UpdateRestarted = updated >= 0;
        UpdateRestartFailed = UpdateRestarted && arguments.ElementAtOrDefault(updated + 1) == "failed";
        // Culture must be applied before the app is built so the first window loads localized
        // text.
        ApplyLanguagePreference();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(arguments);
    }

    /// <summary>
    /// Chooses the saved language if its localization is available, otherwise one derived from the
    /// system UI culture.
    /// </summary>
    private static void ApplyLanguagePreference()
    {
        try
        {
            var preference = File.Exists(SettingsStore.SettingsPath)
                ? JsonSerializer.Deserialize<Persisted>(File.ReadAllText(SettingsStore.SettingsPath))?.Interface
                : null;
            var language = preference?.Language;
            // A saved language that is blank or lacks an available localization falls back to the
            // system-based default.
            var culture = !string.IsNullOrWhiteSpace(language) && LocalizationStore.Default.Status(language).Available
                ? language
                : NativeUserInterface.DefaultLanguage(CultureInfo.CurrentUICulture.Name, LocalizationStore.Default.AvailableLanguages);
            LocalizationStore.ApplyCulture(CultureInfo.GetCultureInfo(culture));
        }
        catch
        {
            // Any failure reading or parsing settings, or an unknown culture name, falls back to
            // en-US, or de-DE when en-US is unavailable.
            LocalizationStore.ApplyCulture(CultureInfo.GetCultureInfo(
                LocalizationStore.Default.Status("en-US").Available ? "en-US" : "de-DE"));
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
