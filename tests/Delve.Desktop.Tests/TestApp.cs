using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Delve.Desktop.Tests.TestApp))]

namespace Delve.Desktop.Tests;

// Starts the app itself headless (App.axaml: Fluent, the app's brushes and styles); without a
// desktop lifetime App opens no window of its own, so each test opens the windows it needs.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
