/*
 * Runs an end-to-end check of the map control on Avalonia's headless platform. Verify builds small
 * in-memory Entry trees and shows a borderless 600 by 600 window owned by the caller. It then
 * drives that window with simulated pointer, wheel and key input. After each input or property
 * change, the local Pump flushes queued dispatcher work, forces layout and ticks the render timer,
 * and only then are hit targets, selection, zoom and the SceneRenderVersion and
 * RadialLayoutVersion counters compared. All fixtures share one MapControl, so mode, handlers and
 * selection carry from one check into the next. Require turns any failed expectation into an
 * exception, and a few rendered frames are saved as PNG files.
 */
namespace Delve.Desktop;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Delve.Core;

/// <summary>Exercises the displayed map with real layout and input events. Throws on the first failed check.</summary>
internal static class MapRenderingChecks
{
    /// <summary>
    /// Creates and shows its own window, runs the checks in a fixed order, and closes the window in
    /// a finally block. The cached-pixel check after that block runs only if every earlier check
    /// passed.
    /// </summary>
    internal static void Verify(Window owner)
    {
        // The root's AllocatedBytes of 120 is larger than its children's total of 10 + 90 = 100.
        // This overhead is what the later sunburst check about children filling the parent angle
        // relies on.
        var root = new Entry("Fixture", "Fixture", true, null) { Bytes = 1000, AllocatedBytes = 120 };
        // By logical size this file dominates (900 of 1000), but by allocated size it is small
        // (10). Because the metrics disagree, the hit tests can show which metric the map draws.
        var logical = new Entry("Logical giant.pdf", "Fixture/giant.pdf", false, root) { Bytes = 900, AllocatedBytes = 10, FileCount = 1 };
        var large = new Entry("Allocated giant.zip", "Fixture/giant.zip", false, root) { Bytes = 100, AllocatedBytes = 90, FileCount = 1 };
        root.Children.AddRange([logical, large]);
        root.FileCount = 2;
        var map = new MapControl { Root = root };
        var window = new Window { Width = 600, Height = 600, Content = map, SystemDecorations = SystemDecorations.None };
        window.Show(owner);
        // Each check has to call Pump after input or a property change, because events, layout and
        // rendering are only processed when the jobs and the timer tick run here.
        void Pump()
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick(2);
        }
        try
        {
            Pump();
            // Recomputes the expected tiles with the same Layout.Treemap call over the map's full
            // bounds. With allocated sizes, the "large" file gets 90 of the 100 units, so the
            // centre of its tile must hit it.
            var treemapTile = Layout.Treemap(root, new(0, 0, map.Bounds.Width, map.Bounds.Height), allocated: true).Single(item => item.Entry == large);
            var treemapPoint = new Point(treemapTile.Bounds.X + (treemapTile.Bounds.Width / 2), treemapTile.Bounds.Y + (treemapTile.Bounds.Height / 2));
            Require(map.Hit(treemapPoint) == large, "hit-testing must resolve the displayed allocated-size layout");

            Entry? selected = null;
            // This handler stays attached for the rest of Verify, so selected keeps following
            // every later selection change.
            map.SelectionChanged += entry => selected = entry;
            // Exercise the real Avalonia pointer path: right-clicking selects
            // the tile that will receive the context actions.
            window.MouseDown(treemapPoint, MouseButton.Right);
            window.MouseUp(treemapPoint, MouseButton.Right);
            Require(ReferenceEquals(selected, large) && ReferenceEquals(map.Selected, large), "right-click selects the pointer target before actions run");
            Pump();
            // Snapshot of the scene counter. Hover and selection below must leave it unchanged,
            // because they only repaint the overlay.
            var version = map.SceneRenderVersion;
            // Pointer movement is feedback. It must repaint the overlay without
            // redrawing the retained scene.
            window.MouseMove(treemapPoint);
            Pump();
            Require(map.SceneRenderVersion == version, "treemap hover retains the map scene");
            map.Selected = logical;
            Pump();
            Require(map.SceneRenderVersion == version, "treemap selection redraws only feedback");

            // In sunburst mode the rest of the test computes ring radii itself. It leaves a
            // 12-pixel margin, uses 18% of the radius for the hub, and splits the remainder into
            // eight equal rings. For a 600 by 600 map that gives outer 288, inner 51.84 and band
            // 29.52, so inner + band / 2 (about 66.6) is the middle of the first ring.
            map.Sunburst = true;
            Pump();
            var center = new Point(map.Bounds.Width / 2, map.Bounds.Height / 2);
            var outer = (Math.Min(map.Bounds.Width, map.Bounds.Height) / 2) - 12;
            var inner = outer * 0.18;
            var band = (outer - inner) / 8;
            Require(map.IsHub(center) && map.Hit(center) is null, "sunburst center is a navigation target rather than a file");
            // Wedge converts polar coordinates around the chart centre into a pointer position.
            // The angle is in radians and follows Math.Cos/Math.Sin, so 0 points right and
            // positive angles go down on screen.
            Point Wedge(double radius, double angle) => center + new Avalonia.Vector(Math.Cos(angle) * radius, Math.Sin(angle) * radius);
            Require(ReferenceEquals(map.Hit(Wedge(inner + (band / 2), -System.Math.PI * 0.4)), logical), "sunburst uses the selected allocated metric");
            // An angle of 1.45π is the same direction as -0.55π, so the two probes sit close
            // together on either side of a wedge boundary. The child weights 10 and 90 must split
            // the full circle between them, without leaving a gap for the parent's 20 bytes of
            // overhead.
            Require(ReferenceEquals(map.Hit(Wedge(inner + (band / 2), System.Math.PI * 1.45)), large), "child weights fill the parent angle even when the parent has allocation overhead");
            var layoutVersion = map.RadialLayoutVersion;
            var sceneVersion = map.SceneRenderVersion;
            // Pointer hover must repaint the overlay, never the retained vector scene.
            window.MouseMove(Wedge(inner + (band / 2), -System.Math.PI * 0.4));
            Pump();
            Require(map.SceneRenderVersion == sceneVersion, "sunburst hover retains the map scene");
            map.Selected = large;
            Pump();
            Require(map.SceneRenderVersion == sceneVersion, "sunburst selection redraws only feedback");
            // Setting the filter marks the retained scene dirty, so the next frame draws it again.
            map.EntryMatches = _ => false;
            map.InvalidateVisual();
            Pump();
            Require(map.SceneRenderVersion > sceneVersion, "filter changes redraw the retained scene");
            // But selection/filter changes reuse the cached radial geometry
            // and still have consistent pointer targets afterwards.
            Require(map.RadialLayoutVersion == layoutVersion && ReferenceEquals(map.Hit(Wedge(inner + (band / 2), -System.Math.PI * 0.4)), logical), "selection/filter redraws reuse vector geometry and preserve hit targets");
            // The filter is removed again before the hub click, so later fixtures are drawn
            // unfiltered.
            map.EntryMatches = null;
            var navigations = 0;
            map.NavigateUpRequested += () => navigations++;
            // Release without movement is a click.
            window.MouseDown(center, MouseButton.Left);
            window.MouseUp(center, MouseButton.Left);
            Require(navigations == 1, "clicking the hub navigates up");
            // At zoom 2 every radius doubles. The old first-ring midpoint (about 66.6 at 600
            // pixels) now lies inside the hub, which is about 103.7. The logical wedge moves out
            // to twice that midpoint distance.
            map.SetZoom(2);
            Pump();
            Require(map.RadialLayoutVersion > layoutVersion, "zoom invalidates cached radial geometry");
            Require(map.IsHub(Wedge(inner + (band / 2), -System.Math.PI * 0.4)) && ReferenceEquals(map.Hit(Wedge((inner + (band / 2)) * 2, -System.Math.PI * 0.4)), logical), "magnification updates hit-testing with the displayed vector geometry");
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            window.KeyReleaseQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            Pump();
            Require(map.ZoomScale == 1, "Escape resets magnification to fit");
            // A wheel delta of (0, 1) over the first ring at angle 0 must leave the zoom above 1.
            // The check tests only the direction of the change, not the size of the step.
            window.MouseWheel(Wedge(inner + (band / 2), 0), new(0, 1));
            Pump();
            Require(map.ZoomScale > 1, "scroll wheel magnifies the radial chart");
            // SetZoom clamps to the range 1 to 6. Both out-of-range calls are checked right away,
            // without a Pump, so the clamp has to apply inside SetZoom itself.
            map.SetZoom(100);
            Require(map.ZoomScale == 6, "magnification clamps at six times");
            map.SetZoom(-1);
            Require(map.ZoomScale == 1, "magnification cannot shrink below fit");

            var deep = new Entry("Deep", "Deep", true) { Bytes = 100 };
            var parent = deep;
            Entry? eighth = null;
            // This builds nine nested levels below Deep. Only level 9 is a file, because depth < 9
            // marks the others as directories. The variable eighth holds the level-8 entry.
            for (var depth = 1; depth <= 9; depth++)
            {
                var child = new Entry("Level " + depth, "Deep/" + depth, depth < 9, parent) { Bytes = 100 };
                parent.Children.Add(child);
                parent = child;
                if (depth == 8) eighth = child;
            }
            map.Root = deep;
            Pump();
            // Midpoints at band * 7.5 and band * 8.5 are the eighth ring and a point beyond the
            // outer edge. The ninth-level file therefore must not be drawn or hit.
            Require(ReferenceEquals(map.Hit(Wedge(inner + (band * 7.5), 0)), eighth), "the eighth level remains visible");
            Require(map.Hit(Wedge(inner + (band * 8.5), 0)) is null, "the chart bounds its depth at eight rings");
            Entry? opened = null;
            map.FolderOpened += entry => opened = entry;
            // Sunburst wedges are directories, so one click opens the selected
            // folder rather than merely changing the radial root.
            window.MouseDown(Wedge(inner + (band / 2), 0), MouseButton.Left);
            window.MouseUp(Wedge(inner + (band / 2), 0), MouseButton.Left);
            Require(opened == deep.Children[0], "a sunburst folder opens on a single click");

            map.Sunburst = false;
            Pump();
            opened = null;
            var file = Layout.Treemap(deep, new(0, 0, map.Bounds.Width, map.Bounds.Height), allocated: true).Single(item => !item.Entry.IsDirectory);
            var filePoint = new Point(file.Bounds.X + (file.Bounds.Width / 2), file.Bounds.Y + (file.Bounds.Height / 2));
            // Two press-and-release pairs at the same point, with no Pump in between, form the
            // double-click. The map must open the file's parent folder rather than the file.
            window.MouseDown(filePoint, MouseButton.Left);
            window.MouseUp(filePoint, MouseButton.Left);
            window.MouseDown(filePoint, MouseButton.Left);
            window.MouseUp(filePoint, MouseButton.Left);
            Require(opened == file.Entry.Parent, "double-clicking a treemap file opens its containing folder");

            // The root's 1,001,000 bytes are the large file plus 1000 one-byte files. The layout
            // is expected to produce exactly one aggregate tile for the tiny files.
            var many = new Entry("Dense", "Dense", true) { Bytes = 1001000 };
            many.Children.Add(new("Large.bin", "Dense/Large.bin", false, many) { Bytes = 1000000 });
            for (var index = 0; index < 1000; index++) many.Children.Add(new("Tiny " + index, "Dense/" + index, false, many) { Bytes = 1 });
            map.Root = many;
            map.Sunburst = false;
            Pump();
            var disclosure = Layout.Treemap(many, new(0, 0, map.Bounds.Width, map.Bounds.Height), allocated: true).Single(item => item.IsAggregate);
            var disclosurePoint = new Point(disclosure.Bounds.X + (disclosure.Bounds.Width / 2), disclosure.Bounds.Y + (disclosure.Bounds.Height / 2));
            Require(ReferenceEquals(map.Hit(disclosurePoint), many), "tiny-item aggregate actions resolve to the real containing folder");
            window.MouseMove(disclosurePoint);
            Pump();
            // The hover text must name the aggregate's own count. The summary reads "1,000" with a
            // group separator, as the check expects.
            Require(map.HoverSummary?.Contains("1,000 smaller items") == true, "aggregate hover reports its own count and combined size");
            // A context click on the synthetic grouping must remember that it
            // represents individual small files. This is the sharpest guard
            // against letting cleanup broaden an aggregate to its parent folder.
            window.MouseDown(disclosurePoint, MouseButton.Right);
            window.MouseUp(disclosurePoint, MouseButton.Right);
            Require(map.SelectionRepresentsAggregate, "aggregate selections must be marked so cleanup cannot broaden to the containing folder");
            // Setting Selected from code must clear the aggregate flag that the right-click set.
            map.Selected = many;
            Require(!map.SelectionRepresentsAggregate, "an explicit selection clears the aggregate-only restriction");

            var dense = new Entry("Hover stress", "hover-stress", true) { Bytes = 360000 };
            // 3600 tiles of 100 bytes each put thousands of small rectangles into the hit index,
            // and the fixture requires more than 3000 of them to be laid out.
            for (var index = 0; index < 3600; index++)
                dense.Children.Add(new("Tile " + index, "hover-stress/" + index, false, dense) { Bytes = 100 });
            map.Root = dense;
            // Closing any tooltip and pushing its show delay to int.MaxValue keeps tooltips from
            // opening during the hover sweep. The delay is set back to 400 once the sweep is over.
            ToolTip.SetIsOpen(map, false);
            ToolTip.SetShowDelay(map, int.MaxValue);
            Pump();
            var denseTiles = Layout.Treemap(dense, new(0, 0, map.Bounds.Width, map.Bounds.Height), true);
            Require(denseTiles.Count > 3000, "hover stress fixture displays thousands of tiles");
            version = map.SceneRenderVersion;
            var cachedPixels = map.CachedScenePixels;
            // The cached bitmap must match the map's size times RenderScaling, rounded up. At
            // scaling 1.0 and 600 pixels of width, that is 600 pixels.
            Require(cachedPixels == new PixelSize((int)Math.Ceiling(map.Bounds.Width * window.RenderScaling), (int)Math.Ceiling(map.Bounds.Height * window.RenderScaling)), "map pixels are cached at the display resolution");
            using var scaledTarget = new RenderTargetBitmap(new PixelSize(600, 600));
            // Rendering the map five times into an offscreen 600 by 600 bitmap must reuse the
            // cached pixels. The scene counter must not move.
            for (var frame = 0; frame < 5; frame++) scaledTarget.Render(map);
            Require(map.SceneRenderVersion == version, "painting frames reuses pixels without repainting gradient tiles");
            var hovered = 0;
            Entry? lastHover = null;
            // Only non-null hover events are counted, while lastHover also records null. This lets
            // the loop confirm that each move reports the tile now under the pointer.
            Action<Entry?> onHover = entry => { lastHover = entry; if (entry is not null) hovered++; };
            map.HoverChanged += onHover;
            foreach (var hoverTile in denseTiles.Where(t => !t.Entry.IsDirectory).Take(120))
            {
                var point = new Point(hoverTile.Bounds.X + (hoverTile.Bounds.Width / 2), hoverTile.Bounds.Y + (hoverTile.Bounds.Height / 2));
                Require(ReferenceEquals(map.Hit(point), hoverTile.Entry), "indexed hit-testing preserves dense tile targets");
                window.MouseMove(point);
                Require(ReferenceEquals(lastHover, hoverTile.Entry), "dense-map pointer movement reports the current tile");
                Pump();
            }
            map.HoverChanged -= onHover;
            ToolTip.SetShowDelay(map, 400);
            // A sweep over 120 tiles must raise at least 120 non-null hover changes while the
            // scene counter stays at its snapshot. The message includes both values to help
            // diagnose a failure.
            Require(hovered >= 120 && map.SceneRenderVersion == version, $"moving across 120 dense tiles updates every hover without redrawing the scene (changes={hovered}, scene={version}->{map.SceneRenderVersion})");
            // The spatial index must preserve reverse draw order at shared
            // tile boundaries.
            foreach (var hoverTile in denseTiles)
            {
                var bounds = hoverTile.Bounds;
                var checks = new[] { new Point(bounds.X, bounds.Y), new Point(bounds.X + bounds.Width, bounds.Y + bounds.Height) };
                // The expected entry is the last tile in layout order that contains the corner
                // point. The spatial index must therefore agree with a linear scan that favours
                // tiles drawn later.
                foreach (var point in checks)
                    Require(ReferenceEquals(map.Hit(point), denseTiles.LastOrDefault(t => t.Bounds.Contains(point.X, point.Y))?.Entry), "indexed tile edges preserve reverse draw order");
            }
            version = map.SceneRenderVersion;
            var previousTheme = Avalonia.Application.Current!.RequestedThemeVariant;
            // The theme is switched at application level and then restored. Each Pump lets the
            // theme change reach the map before the counter is compared.
            Avalonia.Application.Current!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
            Pump();
            Require(map.SceneRenderVersion > version, "theme changes refresh the retained scene");
            Avalonia.Application.Current!.RequestedThemeVariant = previousTheme;
            Pump();
            version = map.SceneRenderVersion;
            // The window is widened by 40 pixels with two Pump calls, so the new width gets a
            // layout pass and a later render before the counter is compared. Hit targets are then
            // checked against a fresh layout at the new bounds.
            window.Width = 640;
            Pump();
            Pump();
            Require(map.SceneRenderVersion > version, $"resizing refreshes the retained scene and hit index (width={map.Bounds.Width}, scene={version}->{map.SceneRenderVersion})");
            foreach (var hoverTile in Layout.Treemap(dense, new(0, 0, map.Bounds.Width, map.Bounds.Height), true).Where(t => !t.Entry.IsDirectory).Take(120))
            {
                var bounds = hoverTile.Bounds;
                var point = new Point(bounds.X + (bounds.Width / 2), bounds.Y + (bounds.Height / 2));
                Require(ReferenceEquals(map.Hit(point), hoverTile.Entry), "resize rebuilds pointer targets for the new layout");
            }
            window.Width = 600;
            Pump();
            Pump();
            var folders = new Entry("Program Files", "folders", true) { Bytes = 50000 };
            for (var i = 0; i < 50; i++)
            {
                // The last of 50 equally sized folders gets a distinct name, so the callout text
                // can be matched by its prefix.
                var folder = new Entry(i == 49 ? "Razer" : "Folder " + i, "folders/" + i, true, folders) { Bytes = 1000 };
                folders.Children.Add(folder);
                for (var j = 0; j < 10; j++) folder.Children.Add(new("File " + j, folder.Path + "/" + j, false, folder) { Bytes = 100 });
            }
            map.Root = folders;
            map.Selected = folders.Children[49];
            Pump();
            var innerSelectedTile = Layout.Treemap(folders, new(0, 0, map.Bounds.Width, map.Bounds.Height), true).Single(t => t.Entry == map.Selected);
            // This is a precondition of the fixture itself: the selected tile must be laid out
            // without a directory header. Otherwise the callout check that follows would not test
            // the headerless case.
            Require(!innerSelectedTile.Header, "the selected-folder fixture must reproduce a tile without a directory header");
            var calloutLabel = map.GetSelectedTreemapLabel();
            // The label must begin with the folder name followed by two spaces, and it must fit
            // entirely inside the map's own bounds.
            Require(calloutLabel is { } label && label.Text.StartsWith("Razer  ", StringComparison.Ordinal) && new Rect(map.Bounds.Size).Contains(label.Bounds), "selected folders without headers get a readable name and size within the map");
            // Frame captures go to an artifacts directory relative to the current working
            // directory. CreateDirectory does nothing if the directory already exists.
            Directory.CreateDirectory("artifacts");
            using var selectedImage = window.CaptureRenderedFrame() ?? throw new InvalidOperationException("No selected folder frame");
            selectedImage.Save("artifacts/treemap-selected-folder.png");
            map.Selected = folders.Children[0];
            Pump();
            var folderCallout = map.GetSelectedTreemapLabel();
            Require(folderCallout is { Text: var folderText } && folderText.StartsWith("Folder 0  ", StringComparison.Ordinal), "the callout follows external folder selection");
            map.Selected = null;
            Pump();
            Require(map.GetSelectedTreemapLabel() is null, "clearing selection removes the folder callout");

            var color = new Entry("Unity", "color-fixture", true) { Bytes = 1000 };
            var colorEditor = new Entry("Editor", "color-fixture/Editor", true, color) { Bytes = 1000 };
            color.Children.Add(colorEditor);
            color.Children.Add(new("Tiny wrapper file", "color-fixture/tiny", false, color) { Bytes = 1 });
            // The root wraps a single directory, which wraps a single Data directory. Data then
            // forks into four branches, and each branch is split into 150 and 100 bytes.
            var colorData = new Entry("Data", colorEditor.Path + "/Data", true, colorEditor) { Bytes = 1000 };
            colorEditor.Children.Add(colorData);
            for (var branch = 0; branch < 4; branch++)
            {
                var folder = new Entry("Branch " + branch, colorData.Path + "/" + branch, true, colorData) { Bytes = 250 };
                colorData.Children.Add(folder);
                folder.Children.Add(new("Large.bin", folder.Path + "/Large.bin", false, folder) { Bytes = 150 });
                folder.Children.Add(new("Small.bin", folder.Path + "/Small.bin", false, folder) { Bytes = 100 });
            }
            map.Root = color;
            map.Sunburst = true;
            Pump();
            var ranks = MacPalette.SunburstBranchRanks(colorData);
            // The four branches must get four distinct ranks, and ForWedge with those ranks must
            // give four distinct colours. The arguments 2 and true are passed exactly as the
            // colour code expects.
            Require(ranks.Values.Distinct().Count() == 4 && ranks.Select(pair => MacPalette.ForWedge(pair.Value, 2, true)).Distinct().Count() == 4,
                "a fork below single-child wrappers receives distinct branch colors");
            // The third ring (band * 2.5) at -π/4 must still land on the first branch after the
            // colours are assigned.
            Require(ReferenceEquals(map.Hit(Wedge(inner + (band * 2.5), -System.Math.PI / 4)), colorData.Children[0]),
                "color assignment preserves nested wedge hit targets");
            using var brandedDark = window.CaptureRenderedFrame() ?? throw new InvalidOperationException("No branch colors frame");
            brandedDark.Save("artifacts/sunburst-branch-colors-dark.png");
            // Only the window's own theme is switched to Light here. It is restored after the
            // light frame is captured.
            var restoredTheme = window.RequestedThemeVariant;
            window.RequestedThemeVariant = ThemeVariant.Light;
            map.InvalidateVisual();
            Pump();
            Require(map.ActualThemeVariant == ThemeVariant.Light, "the light-mode color fixture uses the light theme");
            using var brandedLight = window.CaptureRenderedFrame() ?? throw new InvalidOperationException("No light branch colors frame");
            brandedLight.Save("artifacts/sunburst-branch-colors-light.png");
            window.RequestedThemeVariant = restoredTheme;

            // A summarized folder has no children. It records 200 files and 204 hidden
            // descendants, so its hover text can report those numbers without a real subtree.
            var summarized = new Entry("node_modules", "summary-fixture", true) { Bytes = 8192, FileCount = 200, IsSummarized = true, SummaryDescendantCount = 204 };
            map.Root = summarized;
            map.Sunburst = false;
            Pump();
            Require(
                ReferenceEquals(Layout.Treemap(summarized, new(0, 0, 600, 600), true).Single().Entry, summarized) &&
                ReferenceEquals(map.Hit(center), summarized),
                "a summarized scan root keeps its full treemap footprint");
            window.MouseMove(center);
            Pump();
            Require(map.HoverSummary?.Contains("204 items summarized") == true, "summary hover explains hidden descendants");
            // A summarized folder is an actionable item, not the synthetic
            // tiny-item aggregate represented by an anchor's containing folder.
            window.MouseDown(center, MouseButton.Right);
            window.MouseUp(center, MouseButton.Right);
            Require(!map.SelectionRepresentsAggregate && ReferenceEquals(map.Selected, summarized),
                "summarized folders are explicit real targets, distinct from synthetic tiny-item groups");
            map.Sunburst = true;
            Pump();
            // In sunburst mode the summarized root fills only the first ring. The second ring must
            // be empty.
            Require(ReferenceEquals(map.Hit(Wedge(inner + (band / 2), 0)), summarized) &&
                map.Hit(Wedge(inner + (band * 1.5), 0)) is null,
                "a summarized scan root occupies one sunburst ring without recursive copies");
            Console.WriteLine("PASS: visualization metric geometry, selected-folder labels, aggregate and summarized-folder targets, radial depth, zoom, hub, dense hover scene retention, theme/resize refresh, and pointer actions.");
        }
        finally
        {
            // Closing the window always runs, even after a failed check, so the headless window
            // does not outlive Verify.
            window.Close();
        }
        // After the window has closed, the map must have let go of its cached scene bitmap.
        Require(map.CachedScenePixels is null, "closing the map releases cached pixels");
    }

    internal static void Require(bool condition, string message)
    {
        // Every failure message gets the same prefix, so callers can recognise where the exception
        // came from.
        if (!condition) throw new InvalidOperationException("Visualization parity: " + message);
    }
}
