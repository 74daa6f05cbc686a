/*
 * Builds small icon-and-text controls from path-markup strings, with shared geometries for folders
 * and drives. ViewLabel centers a 13-pixel icon and its text as one group. Label puts the icon in
 * a fixed-width grid column, so text starts at the same offset for a given size, and trims text
 * that does not fit.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Delve.Desktop;

internal static class WorkspaceIcons
{
    /// <summary>
    /// The leading F0 selects the even-odd fill rule for this path.
    /// </summary>
    public const string Folder = "F0 M1,2 L6,2 L8,4 L15,4 L15,14 L1,14 Z M2.3,5.3 L2.3,12.7 L13.7,12.7 L13.7,5.3 Z M2.3,3.3 L2.3,4 L6.1,4 L5.4,3.3 Z";
    public const string Drive = "M2,3 L14,3 L15,12 L15,14 L1,14 L1,12 Z M1,11 L15,11 M11,12 L13,12";

    public static Control ViewLabel(string name, string geometry)
    {
        var label = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Children.Add(new PathIcon
        {
            Data = Geometry.Parse(geometry),
            Width = 13,
            Height = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        label.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
        return label;
    }

    public static Control Label(string name, string geometry, double size = 14)
    {
        // The first column is the icon size plus an 8-pixel gap, so it is 22 for the default 14,
        // and the star column takes the rest.
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions($"{size + 8},*"), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new PathIcon
        {
            Data = Geometry.Parse(geometry),
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        });
        // The ellipsis only appears when the star column is narrower than the name.
        var text = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, 1);
        panel.Children.Add(text);
        return panel;
    }
}
