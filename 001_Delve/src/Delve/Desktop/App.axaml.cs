/*
 * Creates the desktop main window once the framework is ready and hooks work onto its Opened
 * event. In normal runs it starts background analytics, which is cancelled on exit. In smoke mode
 * it runs the native UI and trash checks, then shuts down with code 0, or 1 on any exception. A
 * given initial drive scan also starts on open.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace Delve.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow(Program.NativeSmokeMode);
            desktop.MainWindow = window;

            if (!Program.NativeSmokeMode)
            {
                var analyticsLifetime = new CancellationTokenSource();
                // Task.Run keeps the analytics loop off the UI thread; the discarded task can only
                // be stopped through this token.
                window.Opened += (_, _) => _ = Task.Run(() => WindowsAnalytics.RunAsync(analyticsLifetime.Token));
                desktop.Exit += (_, _) => analyticsLifetime.Cancel();
            }

            if (Program.InitialDriveScan is { } initialDrive)
            {
                window.Opened += async (_, _) => await window.StartDriveScan(initialDrive, Program.InitialExclusions);
            }

            if (Program.NativeSmokeMode)
            {
                window.Opened += async (_, _) =>
                {
                    try
                    {
                        await NativeUiChecks.Run(window);
                        // Without a platform handle, 0 is passed.
                        await NativeTrashChecks.RunAsync(window.TryGetPlatformHandle()?.Handle ?? 0);
                        desktop.Shutdown(0);
                    }
                    catch (Exception error)
                    {
                        Console.Error.WriteLine(error);
                        desktop.Shutdown(1);
                    }
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
