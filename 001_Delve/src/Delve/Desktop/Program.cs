using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Styling;
using Delve.Core;

namespace Delve.Desktop;

sealed partial class Program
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
            var builder = BuildAvaloniaApp();
            if (builder.SetupWithoutStarting().Instance is null)
                throw new InvalidOperationException("Avalonia could not initialize its native desktop platform.");
            MainWindow.VerifyOpenContinuationUi();
            NotificationUiChecks.Run();
            ThemeFontUiChecks.Run();
            RuleUiChecks.Run();
            BulkRenameUiChecks.Run();
            AllocationUiChecks.Run();
            TimeColumnUiChecks.Run();
            CleanupUiChecks.Run();
            SettingsUiChecks.Run();
            ContextMenuLabelChecks.Run();
            ColumnChecks.Run();
            LocalizationChecks.Run();
            SelectionCommandUi.Verify();
            AccountUiChecks.CaptureSignedIn(new ControlChecksHost());
            DuplicateUiChecks.Run();
            return;
        }
        // Needs the mode flag plus three values; with fewer it falls through to a normal launch.
        if (arguments.Length >= 4 && arguments[0] == "--benchmark-drive-ui")
        {
            var builder = BuildAvaloniaApp();
            if (builder.SetupWithoutStarting().Instance is null)
                throw new InvalidOperationException("Avalonia could not initialize its native desktop platform.");
            DriveBenchmarkUiChecks.Run(arguments[1], arguments[2], arguments[3]);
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
