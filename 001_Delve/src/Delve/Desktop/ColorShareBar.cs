/*
 * Draws a bar: the full bounds in Tint at 14% opacity, then a left fill at Fraction of the width,
 * clamped to 0–1. For example, 0.25 across 200 fills 50.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Delve.Desktop;

public sealed class ColorShareBar : Control
{
    public double Fraction { get; init; }
    public Color Tint { get; init; }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.DrawRectangle(new SolidColorBrush(Tint, 0.14), null, bounds, 1.5, 1.5);
        var fill = new Rect(0, 0, bounds.Width * Math.Clamp(Fraction, 0, 1), bounds.Height);
        if (fill.Width > 0)
            context.DrawRectangle(new SolidColorBrush(Tint), null, fill, 1.5, 1.5);
    }
}
