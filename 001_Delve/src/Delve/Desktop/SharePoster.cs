/*
 * Builds an Avalonia visual tree that is never shown on screen and renders it to a PNG written to
 * the given stream. The tree is a dark fixed-size canvas holding the map, a title header, three
 * statistic tiles and a list of up to six leading file types. Place positions each piece by
 * absolute pixel coordinates on the canvas. Text gives every label the same single-line Inter
 * style. The tree is wrapped in a dark theme scope, then measured, arranged and rendered at 96
 * DPI, so layout units equal output pixels.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Delve.Core;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace Delve.Desktop;

/// <summary>
/// Renders the map and its statistics to one large PNG poster.
/// </summary>
internal static class SharePoster
{
    /// <summary>
    /// A 4:3 canvas in pixels; every coordinate below is absolute within it.
    /// </summary>
    internal const int Width = 4800;
    internal const int Height = 3600;

    public static void Save(
        Stream destination, Entry root, bool sunburst, ThemeVariant theme)
    {
        var poster = new Canvas
        {
            Width = Width,
            Height = Height,
            Background = Brush("#12141A"),
        };

        // 4640 wide placed at x 80 leaves an 80-pixel margin on each side (80+4640+80=4800).
        // Placed at y 440 it ends at y 2960, above the statistics at 3110.
        var map = new MapControl
        {
            Root = root,
            Sunburst = sunburst,
            PosterStyle = true,
            Width = 4640,
            Height = 2520,
        };
        Place(poster, map, 80, 440);

        // The star column takes the title and the Auto column fits the branding. The title stack's
        // right margin of 120 keeps long names clear of the branding, and Text trims any overflow
        // with an ellipsis.
        var header = new Grid { Width = 4640, ColumnDefinitions = new("*,Auto") };
        var titleStack = new StackPanel { Spacing = 24, Margin = new(0, 0, 120, 0) };
        // A null or empty root name falls back to a fixed title.
        titleStack.Children.Add(Text(string.IsNullOrEmpty(root.Name)
            ? "Delve Disk Map" : root.Name, 130, "#F5F5F5", FontWeight.Bold));
        titleStack.Children.Add(Text(root.Path, 44, "#9E9E9E"));
        header.Children.Add(titleStack);
        var branding = new StackPanel { Spacing = 28, HorizontalAlignment = HorizontalAlignment.Right };
        var brand = Text("DELVE", 64, "#4F7DE8", FontWeight.Black);
        brand.HorizontalAlignment = HorizontalAlignment.Right;
        branding.Children.Add(brand);
        var generated = Text(DateTime.Now.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture), 36, "#8C8C8C");
        generated.HorizontalAlignment = HorizontalAlignment.Right;
        branding.Children.Add(generated);
        Grid.SetColumn(branding, 1);
        header.Children.Add(branding);
        Place(poster, header, 80, 100);

        // Materialised once so the file-type query below enumerates the tree a single time.
        var descendants = root.Descendants().ToArray();
        var stats = new Grid { Width = 2050, ColumnDefinitions = new("*,*,*") };
        var metricLabel = root.UsesAllocatedMetric ? "ON DISK" : "LOGICAL SIZE";
        // FOLDERS subtracts the files and one more item from the total, clamped at zero. For
        // example, 10 items with 7 files gives 2.
        var statValues = new (string Label, string Value)[]
        {
            (metricLabel, root.MetricSize),
            ("FILES", root.FileCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)),
            ("FOLDERS", Math.Max(0L, root.TotalItemCount - root.FileCount - 1)
                .ToString("N0", System.Globalization.CultureInfo.CurrentCulture)),
        };
        // Each tile goes into the column matching its index, so the three statistics sit side by
        // side.
        for (var i = 0; i < statValues.Length; i++)
        {
            var tile = new StackPanel { Spacing = 24, Margin = new(0, 0, 36, 0) };
            tile.Children.Add(Text(statValues[i].Label, 30, "#8C8C8C", FontWeight.SemiBold));
            tile.Children.Add(Text(statValues[i].Value, 92, "#F5F5F5", FontWeight.Bold));
            Grid.SetColumn(tile, i);
            stats.Children.Add(tile);
        }
        Place(poster, stats, 80, 3110);

        // Only files count. They are grouped by extension with metric bytes summed, and groups of
        // zero bytes are dropped. The rest are sorted by size, with an ordinal extension tiebreak
        // so ties keep a fixed order, and at most six are kept.
        var types = descendants.Where(entry => !entry.IsDirectory)
            .GroupBy(entry => entry.Extension)
            .Select(group => (Type: group.Key, Bytes: group.Sum(entry => entry.MetricBytes)))
            .Where(type => type.Bytes > 0)
            .OrderByDescending(type => type.Bytes)
            .ThenBy(type => type.Type, StringComparer.Ordinal)
            .Take(6)
            .ToArray();
        // When no type has bytes, the whole list and its heading are left out.
        if (types.Length > 0)
        {
            var list = new StackPanel { Width = 2200, Spacing = 18 };
            list.Children.Add(Text("TOP FILE TYPES", 30, "#8C8C8C", FontWeight.SemiBold));
            foreach (var type in types)
            {
                // The 56-pixel first column holds the 36-pixel colour swatch, the star column the
                // label, and the Auto column the size.
                var row = new Grid { Height = 38, ColumnDefinitions = new("56,*,Auto") };
                row.Children.Add(new Border
                {
                    Width = 36,
                    Height = 36,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background = new SolidColorBrush(MapControl.ColorFor(type.Type), 1),
                });
                // Files whose extension is empty are shown as "No extension".
                var label = Text(type.Type.Length == 0 ? "No extension" : type.Type,
                    32, "#E0E0E0", FontWeight.Medium);
                Grid.SetColumn(label, 1);
                row.Children.Add(label);
                var value = Text(Format.Bytes(type.Bytes), 32, "#B8B8B8");
                Grid.SetColumn(value, 2);
                row.Children.Add(value);
                list.Children.Add(row);
            }
            // Placed at x 2520, to the right of the statistics grid, which ends at x 2130
            // (80+2050).
            Place(poster, list, 2520, 3070);
        }

        // Forces the Dark variant for any theme resources the poster resolves, whatever the
        // application theme is.
        var host = new ThemeVariantScope
        {
            RequestedThemeVariant = ThemeVariant.Dark,
            Child = poster,
        };
        // The tree is never attached to a window, so measure and arrange must run here. Without
        // them the controls would have no bounds to render.
        host.Measure(new Size(Width, Height));
        host.Arrange(new Rect(0, 0, Width, Height));
        // The bitmap is disposed after saving. The destination stream is only written to, not
        // closed.
        using var bitmap = new RenderTargetBitmap(new(Width, Height), new(96, 96));
        bitmap.Render(host);
        bitmap.Save(destination);
    }

    private static SolidColorBrush Brush(string color)
        => new(Color.Parse(color));

    /// <summary>
    /// Labels never wrap: anything wider than the space it is given is cut with a trailing
    /// ellipsis.
    /// </summary>
    private static TextBlock Text(
        string value, double size, string color,
        FontWeight weight = FontWeight.Normal)
        => new()
        {
            Text = value,
            FontSize = size,
            FontWeight = weight,
            Foreground = Brush(color),
            FontFamily = FontFamily.Parse("avares://Avalonia.Fonts.Inter/Assets#Inter"),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

    /// <summary>
    /// The Canvas left and top attached values are set before the control joins the canvas.
    /// </summary>
    private static void Place(Canvas canvas, Control content, double left, double top)
    {
        Canvas.SetLeft(content, left);
        Canvas.SetTop(content, top);
        canvas.Children.Add(content);
    }
}
