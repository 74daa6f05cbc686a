/*
 * Drives the tutorial overlay of a smoke-mode MainWindow under the headless Avalonia platform. It
 * throws InvalidOperationException at the first broken expectation and prints PASS when all of
 * them hold. Run goes through the empty-workspace tour, the loaded demo tour with theme and resize
 * checks, skipping, reopening in other views, and Escape from the focus layout. Every state change
 * is followed by Pump so that queued jobs, layout and rendering settle before anything is
 * asserted. The application theme is global, so the one active when Run starts is restored in the
 * finally block along with closing the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Delve.Desktop;

/// <summary>
/// Walks the workspace tour through its states on a smoke-mode window.
/// </summary>
internal static class TutorialChecks
{
    internal static void Run(Window owner)
    {
        var window = new MainWindow(smokeMode: true);
        window.Show(owner);
        // The theme loop below changes the application-wide theme, so the starting one is kept for
        // the finally block.
        var initialTheme = Application.Current!.RequestedThemeVariant;
        try
        {
            window.ShowTutorial();
            Pump(window);
            // The tour without a loaded scan is expected to have exactly six steps.
            if (window.ActiveTutorial!.StepCount != 6)
                throw new InvalidOperationException("Empty workspace tour must use available navigation.");
            // Next followed by Back must land on the first step again, index 0.
            Click(window, "TutorialNext");
            Click(window, "TutorialBack");
            if (window.ActiveTutorial.StepIndex != 0)
                throw new InvalidOperationException("Tour Back did not return to the first tip.");

            // The spotlight centre is in overlay coordinates. It is translated to window
            // coordinates because the simulated mouse press takes window-relative points.
            var spotlightCenter = window.ActiveTutorial.Spotlight.Center;
            var spotlightPoint = window.ActiveTutorial.TranslatePoint(spotlightCenter, window)!.Value;
            window.MouseDown(spotlightPoint, MouseButton.Left);
            window.MouseUp(spotlightPoint, MouseButton.Left);
            Pump(window);
            if (window.ActiveTutorial.StepIndex != 1)
                throw new InvalidOperationException("Clicking a spotlight must advance the tour.");
            // F5 is raised directly on the overlay. The ScanStrip staying hidden shows the key did
            // not start a scan.
            window.ActiveTutorial.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = Key.F5,
            });
            Pump(window);
            if (window.FindControl<Border>("ScanStrip")!.IsVisible)
                throw new InvalidOperationException("Tour must block scanning shortcuts.");
            // Steps until the final Next sets ActiveTutorial to null, checking placement at every
            // step.
            while (window.ActiveTutorial is not null)
            {
                AssertSafeTutorialPlacement(window);
                Click(window, "TutorialNext");
            }
            if (window.FindControl<TextBlock>("ScopeSummary")!.Text != "No scan loaded")
                throw new InvalidOperationException("Tour must not start a scan.");

            window.LoadDemo();
            Pump(window);
            window.ShowTutorial();
            Pump(window);
            if (window.ActiveTutorial!.StepCount != 10)
                throw new InvalidOperationException("Loaded tour must explain the scan workspace.");
            // For each variant, the callout background must match the MacPanelSurface resource
            // looked up for that variant. Color values are compared, not brush objects.
            foreach (var theme in new[] { ThemeVariant.Light, ThemeVariant.Dark })
            {
                Application.Current.RequestedThemeVariant = theme;
                Pump(window);
                var callout = window.ActiveTutorial!.GetVisualDescendants()
                    .OfType<Border>()
                    .Single(b => b.Name == "TutorialCallout");
                Application.Current.TryGetResource(
                    "MacPanelSurface", theme, out var expected);
                if (callout.Background is not ISolidColorBrush actual
                    || expected is not ISolidColorBrush expectedBrush
                    || actual.Color != expectedBrush.Color)
                    throw new InvalidOperationException("Tour must follow appearance changes.");
            }
            while (window.ActiveTutorial is not null)
            {
                AssertSafeTutorialPlacement(window);
                // At step 4 the window shrinks to 1100×620 to check that placement still holds in
                // a compact layout, and a frame is captured. The window is then set to 1360×860.
                if (window.ActiveTutorial.StepIndex == 4)
                {
                    window.Width = 1100;
                    window.Height = 620;
                    Pump(window);
                    AssertSafeTutorialPlacement(window);
                    using var compact = window.CaptureRenderedFrame();
                    // CaptureRenderedFrame may return null, in which case nothing is saved.
                    compact?.Save("artifacts/tutorial-compact.png");
                    window.Width = 1360;
                    window.Height = 860;
                    Pump(window);
                }
                if (window.ActiveTutorial.StepIndex == 7)
                {
                    using var inspector = window.CaptureRenderedFrame();
                    inspector?.Save("artifacts/tutorial-inspector.png");
                }
                Click(window, "TutorialNext");
            }

            // Reopening and then pressing Skip must remove the overlay at once.
            window.ShowTutorial();
            Pump(window);
            Click(window, "TutorialSkip");
            if (window.ActiveTutorial is not null)
                throw new InvalidOperationException("Skipping must remove the overlay.");
            window.VerifyDemoInteractions();
            // Called with a null sender and empty arguments, as an event handler would be. The
            // tour is then walked over that view.
            window.ShowLargest(null, new());
            Pump(window);
            window.ShowTutorial();
            Pump(window);
            while (window.ActiveTutorial is not null)
            {
                AssertSafeTutorialPlacement(window);
                Click(window, "TutorialNext");
            }
            // Repeats the full walk in sunburst mode, then switches back.
            window.SetSunburst(true);
            Pump(window);
            window.ShowTutorial();
            Pump(window);
            while (window.ActiveTutorial is not null)
            {
                AssertSafeTutorialPlacement(window);
                Click(window, "TutorialNext");
            }
            window.SetSunburst(false);
            Pump(window);
            // Enters the focus layout first. The tour must reveal the Sidebar, and Escape must
            // both dismiss the tour and hide the Sidebar again.
            window.FindControl<Button>("FocusButton")!.RaiseEvent(new(Button.ClickEvent));
            Pump(window);
            window.ShowTutorial();
            Pump(window);
            if (!window.FindControl<Border>("Sidebar")!.IsVisible)
                throw new InvalidOperationException("Tour must make its navigation targets visible.");
            window.ActiveTutorial.RaiseEvent(new KeyEventArgs
            {
                RoutedEvent = InputElement.KeyDownEvent,
                Key = Key.Escape,
            });
            Pump(window);
            if (window.ActiveTutorial is not null
                || window.FindControl<Border>("Sidebar")!.IsVisible)
                throw new InvalidOperationException("Escape must dismiss the tour and restore focus layout.");

            Console.WriteLine("PASS: anchored workspace tour, Back/Next/Skip/reopen, resize, theme, and preserved scan navigation.");
        }
        finally
        {
            Application.Current!.RequestedThemeVariant = initialTheme;
            window.Close();
        }
    }

    /// <summary>
    /// Runs queued UI-thread jobs, forces a layout pass, then advances the headless render timer by
    /// two ticks.
    /// </summary>
    private static void Pump(MainWindow window)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick(2);
    }

    /// <summary>
    /// Searches only inside the overlay. Single throws if zero or several buttons there carry the
    /// name.
    /// </summary>
    private static void Click(MainWindow window, string name)
    {
        var button = window.ActiveTutorial!.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Name == name);
        button.RaiseEvent(new(Button.ClickEvent));
        Pump(window);
    }

    /// <summary>
    /// The target must be visible and the spotlight must have width and contain the target's
    /// centre. The callout must lie fully inside the overlay without touching the spotlight.
    /// </summary>
    private static void AssertSafeTutorialPlacement(MainWindow window)
    {
        var tour = window.ActiveTutorial!;
        // Converts the target's origin into overlay coordinates so it can be compared with the
        // Spotlight rectangle.
        var targetOrigin = tour.Target.TranslatePoint(default, tour)!.Value;
        if (!tour.Target.IsEffectivelyVisible || tour.Spotlight.Width <= 0
            || !tour.Spotlight.Contains(
                new Avalonia.Rect(targetOrigin, tour.Target.Bounds.Size).Center))
            throw new InvalidOperationException("Tour spotlight must follow a visible workspace control.");
        var callout = tour.GetVisualDescendants().OfType<Border>()
            .Single(b => b.Name == "TutorialCallout");
        // The callout's rectangle is rebuilt from its Canvas left and top values plus its rendered
        // size.
        var bounds = new Avalonia.Rect(
            new Avalonia.Point(Canvas.GetLeft(callout), Canvas.GetTop(callout)),
            callout.Bounds.Size);
        if (!new Avalonia.Rect(tour.Bounds.Size).Contains(bounds)
            || bounds.Intersects(tour.Spotlight))
            throw new InvalidOperationException(
                "Tour callout must fit the window without covering its target.");
    }
}
