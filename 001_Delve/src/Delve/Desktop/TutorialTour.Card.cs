using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Delve.Desktop;

/// <summary>The tour's overlay: the dimmed layer with its spotlight, and the callout card with its buttons.</summary>
sealed partial class TutorialTour
{
    readonly Button skip = new() { Name = "TutorialSkip", Content = "Skip Tour" },
        back = new() { Name = "TutorialBack", Content = "Back" },
        next = new() { Name = "TutorialNext", Content = "Next", Classes = { "accent" } };

    public TutorialTour(IReadOnlyList<Stop> stops, System.Action<string> finish)
    {
        this.stops = stops;
        this.finish = finish;
        // A transparent background takes every click, so the workspace beneath is unreachable
        // while the tour runs; Focusable lets the tour take the keys as well.
        Background = Brushes.Transparent;
        Focusable = true;
        spotlightLayer = new SpotlightLayer(this);
        progress = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, Opacity = 0.65 };
        title = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        description = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 18 };
        var buttons = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(next, Dock.Right);
        DockPanel.SetDock(back, Dock.Right);
        back.Margin = new Thickness(0, 0, 6, 0);
        buttons.Children.Add(skip);
        buttons.Children.Add(next);
        buttons.Children.Add(back);
        card = new Border
        {
            Name = "TutorialCallout",
            Width = 350,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16),
            Child = new StackPanel { Spacing = 8, Children = { progress, title, description, buttons } }
        };
        // Resource references keep the card in step with the light and dark appearance.
        card.Bind(Border.BackgroundProperty, new DynamicResourceExtension("MacPanelSurface"));
        card.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("MacSeparator"));
        Children.Add(spotlightLayer);
        Children.Add(card);
        skip.Click += skipClicked;
        back.Click += backClicked;
        next.Click += nextClicked;
        PointerPressed += pointerPressed;
        AddHandler(ContextRequestedEvent, SuppressContextMenu);
        KeyDown += OnKeyDown;
        LayoutUpdated += Reposition;
        ShowStep();
    }
}
