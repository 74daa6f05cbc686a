/*
 * Runs a step-by-step guided tour as an overlay canvas, where each Stop pairs a control with a
 * title and description and the step index picks the one shown. ShowStep fills the card text and
 * buttons, then Reposition computes a spotlight rectangle around the target and places the card
 * beside it. SpotlightLayer reads the spotlight and connector fields to draw a dimmed scrim with a
 * hole and a connector line. Buttons, keys and clicks on the spotlight move between steps, and
 * Finish reports "completed" or "skipped" through the finish callback once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections.Generic;
using System.Linq;

namespace Delve.Desktop;

sealed partial class TutorialTour : Canvas {
    internal sealed record Stop(Control Target, string Title, string Description);

    readonly IReadOnlyList<Stop> stops;
    readonly System.Action<string> finish;
    readonly Border card;
    readonly SpotlightLayer spotlightLayer;
    readonly TextBlock progress, title, description;
    /// <summary>
    /// Spotlight rectangle and connector end point in canvas coordinates, written only by
    /// Reposition and read by SpotlightLayer.Render.
    /// </summary>
    Rect spotlight;
    Point connector;
    int step;
    bool finished;

    internal int StepIndex => step;
    internal int StepCount => stops.Count;
    internal Rect Spotlight => spotlight;
    internal Control Target => stops[step].Target;

    /// <summary>
    /// On the last stop, advancing ends the tour instead of moving past the end of stops.
    /// </summary>
    void Advance() { if(step == stops.Count - 1) Finish("completed"); else { step++; ShowStep(); } }
    /// <summary>
    /// The finished flag turns repeat calls into no-ops so the callback fires once, and detaching
    /// Reposition keeps later layout passes from moving the overlay.
    /// </summary>
    void Finish(string choice) { if(finished) return; finished = true; LayoutUpdated -= Reposition; finish(choice); }
    void ShowStep() {
        progress.Text = $"QUICK TOUR · {step + 1} OF {stops.Count}";
        title.Text = stops[step].Title;
        description.Text = stops[step].Description;
        back.IsVisible = step > 0;
        next.Content = step == stops.Count - 1 ? "Done" : "Next";
        // The target is scrolled into view before Reposition measures it, and Reposition runs at
        // once rather than waiting for the next layout pass.
        Target.BringIntoView();
        Reposition(this, System.EventArgs.Empty);
        next.Focus();
    }
    void Reposition(object sender, System.EventArgs e) {
        // Until the canvas has a size there is nothing to place against, so layout is left as it
        // is.
        if(Bounds.Width <= 0 || Bounds.Height <= 0) return;
        spotlightLayer.Width = Bounds.Width;
        spotlightLayer.Height = Bounds.Height;
        var target = Target;
        // TranslatePoint yields null when the target shares no visual tree with the canvas, and
        // the previous spotlight is then kept.
        if(target.TranslatePoint(new Point(), this) is not { } topLeft) return;
        var raw = new Rect(topLeft, target.Bounds.Size).Inflate(5);
        // The 5-pixel padded rectangle is clipped to the canvas, so a partly scrolled-off target
        // never puts the hole outside the overlay.
        var targetRect = raw.Intersect(new Rect(Bounds.Size));
        // A map target's hole is cut to at most 240 by 140 around its centre: an 800 by 600 map at
        // (0,0) gives a hole from (280,230) to (520,370).
        if(target is MapControl) targetRect = new Rect(targetRect.Center.X - System.Math.Min(240, targetRect.Width) / 2, targetRect.Center.Y - System.Math.Min(140, targetRect.Height) / 2, System.Math.Min(240, targetRect.Width), System.Math.Min(140, targetRect.Height));
        card.Measure(new Size(System.Math.Min(350, Bounds.Width - 24), double.PositiveInfinity));
        var size = card.DesiredSize;
        double left = targetRect.Right + 18, top = targetRect.Top;
        // Placement tries right of the target, then left of it, then centred below it, each with
        // an 18-pixel gap and a 12-pixel margin from the canvas edges.
        if(left + size.Width > Bounds.Width - 12) {
            left = targetRect.Left - size.Width - 18;
            if(left < 12) { left = targetRect.Center.X - size.Width / 2; top = targetRect.Bottom + 18; }
        }
        if(top + size.Height > Bounds.Height - 12) top = targetRect.Top - size.Height - 18;
        // Max(12, …) keeps the clamp range valid when the card is larger than the canvas, leaving
        // it at the 12-pixel margin.
        left = System.Math.Clamp(left, 12, System.Math.Max(12, Bounds.Width - size.Width - 12));
        top = System.Math.Clamp(top, 12, System.Math.Max(12, Bounds.Height - size.Height - 12));
        var anchor = new Point(System.Math.Clamp(targetRect.Center.X, left, left + size.Width), System.Math.Clamp(targetRect.Center.Y, top, top + size.Height));
        // This handler runs on LayoutUpdated, so setting the card position again on every pass
        // would keep triggering layout; returning when nothing changed ends that cycle.
        if(spotlight == targetRect && connector == anchor && Canvas.GetLeft(card) == left && Canvas.GetTop(card) == top) return;
        spotlight = targetRect;
        connector = anchor;
        Canvas.SetLeft(card, left); Canvas.SetTop(card, top);
        spotlightLayer.InvalidateVisual();
    }
    void skipClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Finish("skipped");
    void backClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e) { if(step > 0) { step--; ShowStep(); } }
    void nextClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e) => Advance();
    void pointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e) {
        // A left click inside the highlighted area acts like Next.
        if(e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && spotlight.Contains(e.GetPosition(this))) { Advance(); e.Handled = true; }
    }
    static void SuppressContextMenu(object sender, ContextRequestedEventArgs e) => e.Handled = true;
    /// <summary>
    /// Every key is marked handled, so none reaches the controls beneath the overlay.
    /// </summary>
    void OnKeyDown(object sender, KeyEventArgs e) {
        // Enter or Space on a focused button clicks that button; only otherwise do Right or Enter
        // advance and Left step back.
        if(e.Key == Key.Escape) Finish("skipped");
        else if((e.Key == Key.Enter || e.Key == Key.Space) && e.Source is Button button) button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else if(e.Key == Key.Right || e.Key == Key.Enter) Advance();
        else if(e.Key == Key.Left && step > 0) { step--; ShowStep(); }
        else if(e.Key == Key.Tab) {
            // Tab moves focus only among the visible tour buttons, so it stays on the card.
            var buttons = new[] { skip, back, next }.Where(b => b.IsVisible).ToArray();
            int index = System.Array.FindIndex(buttons, b => b.IsFocused);
            bool backwards = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // With nothing focused, Tab picks the first button and Shift+Tab the last; otherwise
            // adding Length-1 steps back modulo Length, e.g. three buttons, index 0, Shift+Tab
            // gives (0+2)%3 = 2.
            buttons[index < 0 ? backwards ? buttons.Length - 1 : 0 : (index + (backwards ? buttons.Length - 1 : 1)) % buttons.Length].Focus();
        }
        e.Handled = true;
    }

    /// <summary>
    /// The hole is left unpainted by filling four scrim rectangles around it; Max(0, …) keeps their
    /// sizes non-negative when the hole touches an edge.
    /// </summary>
    sealed class SpotlightLayer : Control {
        TutorialTour tour;
        public SpotlightLayer(TutorialTour tour) => this.tour = tour;
        public override void Render(DrawingContext context) {
            base.Render(context);
            var scrim = new SolidColorBrush(Color.FromArgb(175, 0, 0, 0));
            var hole = tour.spotlight;
            context.DrawRectangle(scrim, null, new Rect(0, 0, Bounds.Width, System.Math.Max(0, hole.Top))); // top
            context.DrawRectangle(scrim, null, new Rect(0, hole.Bottom, Bounds.Width, System.Math.Max(0, Bounds.Height - hole.Bottom))); // bottom
            context.DrawRectangle(scrim, null, new Rect(0, hole.Top, System.Math.Max(0, hole.Left), hole.Height)); // left
            context.DrawRectangle(scrim, null, new Rect(hole.Right, hole.Top, System.Math.Max(0, Bounds.Width - hole.Right), hole.Height)); // right
            var pen = new Pen(new SolidColorBrush(Color.Parse("#6AA7FF")), 2, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
            // The line starts at the point of the hole's border nearest the card anchor.
            var source = new Point(System.Math.Clamp(tour.connector.X, hole.Left, hole.Right), System.Math.Clamp(tour.connector.Y, hole.Top, hole.Bottom));
            context.DrawLine(pen, source, tour.connector);
            context.DrawRectangle(null, pen, hole, 6, 6);
        }
    }
}
