using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;
using Delve.StandIns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Delve.Desktop.Tests;

// The stand-in services (stubs/AccountServices) on a free loopback port.
static class StandInServices
{
    // One instance for the tests that only need the services to answer.
    public static readonly Lazy<Uri> Shared = new(() => Task.Run(Start).GetAwaiter().GetResult().Address);

    public static async Task<(WebApplication App, Uri Address)> Start()
    {
        var app = AccountServices.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return (app, new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/"));
    }
}

// A clock the licence's own time seam reads.
sealed class Clock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

// A smoke-mode main window, shown, beside a folder the test scans.
public abstract class ShownMainWindow : IDisposable
{
    protected readonly ScannedTree tree = new();
    protected readonly MainWindow window = new(smokeMode: true);

    protected ShownMainWindow() => window.Show();

    public void Dispose()
    {
        window.Close();
        tree.Dispose();
    }

    protected void Pump() => Ui.Pump(window);
}

static class Ui
{
    // Runs the queued UI work, lays the window out and renders, so a test sees the current state.
    public static void Pump(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick(2);
        Dispatcher.UIThread.RunJobs();
    }
}
