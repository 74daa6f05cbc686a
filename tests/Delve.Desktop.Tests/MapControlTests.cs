using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Delve.Core;

namespace Delve.Desktop.Tests;

public sealed class MapControlTests : IDisposable
{
    private readonly ScannedTree tree = new();
    private MapControl map = null!;
    private Window window = null!;

    public void Dispose()
    {
        window?.Close();
        tree.Dispose();
    }

    // A 600 by 400 map: the sunburst's outer radius is 188, its hub 33.84 and each of its eight rings 19.27 wide.
    private void Show(bool sunburst)
    {
        map = new MapControl { Root = tree.Root, Sunburst = sunburst };
        window = new Window { Width = 600, Height = 400, Content = map, SystemDecorations = SystemDecorations.None };
        window.Show();
        Pump();
    }

    private void Pump()
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick(2);
    }

    private void Click(Point point, MouseButton button = MouseButton.Left)
    {
        window.MouseDown(point, button);
        window.MouseUp(point, button);
    }

    private Tile TileOf(Func<Tile, bool> which) => Layout.Treemap(tree.Root, new Box(0, 0, 600, 400)).Single(which);

    private static Point Middle(Tile tile) => new(tile.Bounds.X + (tile.Bounds.Width / 2), tile.Bounds.Y + (tile.Bounds.Height / 2));

    // The middle of a ring, at an angle clockwise from twelve o'clock.
    private static Point Ring(int ring, double degrees)
    {
        var radius = 33.84 + (19.27 * (ring - 0.5));
        var angle = degrees * Math.PI / 180;
        return new Point(300 + (Math.Sin(angle) * radius), 200 - (Math.Cos(angle) * radius));
    }

    [AvaloniaFact]
    public void ClickSelectsTheTileUnderThePointerAndKeepsFocus()
    {
        Show(sunburst: false);
        Entry? reported = null;
        map.SelectionChanged += entry => reported = entry;

        Click(Middle(TileOf(tile => tile.Entry.Name == "notes.txt")));

        Assert.Same(tree.Find("notes.txt"), reported);
        Assert.Same(reported, map.Selected);
        Assert.True(map.IsKeyboardFocusWithin);
    }

    [AvaloniaFact]
    public void HubGoesUpAndAFolderWedgeOpensOnOneClick()
    {
        Show(sunburst: true);
        var ups = 0;
        Entry? opened = null;
        map.NavigateUpRequested += () => ups++;
        map.FolderOpened += entry => opened = entry;

        Click(new Point(300, 200));
        Click(Ring(1, 250));

        Assert.True(map.IsHub(new Point(300, 200)) && map.Hit(new Point(300, 200)) is null);
        Assert.Equal(1, ups);
        Assert.Same(tree.Find("docs"), opened);
    }

    [AvaloniaFact]
    public void SunburstShowsEachLevelOnItsOwnRing()
    {
        Show(sunburst: true);

        // Clockwise from twelve: movie.mp4, docs, then src, whose app folder ends in deep/util.cs near 340°.
        Assert.Equal(["src", "app", "deep", "util.cs", null], Enumerable.Range(1, 5).Select(ring => map.Hit(Ring(ring, 340))?.Name));
        Assert.Same(tree.Find("movie.mp4"), map.Hit(Ring(1, 90)));
    }

    [AvaloniaFact]
    public void ZoomFollowsTheWheelWithinOneToSixAndEscapeFits()
    {
        Show(sunburst: true);

        window.MouseWheel(Ring(1, 90), new Vector(0, 1));
        var wheeled = map.ZoomScale;
        map.Focus();
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        var fitted = map.ZoomScale;
        map.SetZoom(100);
        var most = map.ZoomScale;
        map.SetZoom(0.5);

        Assert.True(wheeled > 1);
        Assert.Equal((1, 6, 1), (fitted, most, map.ZoomScale));
        // At twice the size the first ring's middle falls inside the hub.
        map.SetZoom(2);
        Assert.True(map.IsHub(Ring(1, 90)));
    }
}
