/*
 * Runs the main window's jobs end to end on a folder that each test instance writes: nested
 * folders, node_modules, files without extension and a symbolic link to proj. A module initializer
 * points XDG_DATA_HOME at a scratch folder before any test runs, so windows opened with own: true
 * use preferences kept there. Tests that seed preferences.json write it before opening. Open
 * records every window so that Dispose closes them before deleting the folder. Scan waits until
 * the map's root is the scanned path and the Scan label is back, and the collection keeps these
 * tests from running in parallel.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;
using static Delve.Desktop.Tests.Ui;

namespace Delve.Desktop.Tests;

/// <summary>These tests scan and stop scans; alone, they add no load to other classes' stopped scans.</summary>
[CollectionDefinition(nameof(WindowJobsTests), DisableParallelization = true)]
public sealed class WindowJobsCollection;

/// <summary>
/// The main window's jobs as a user runs them, one test a job (scanning; navigation and views;
/// the file browser; types; the selection; collector and cleanup; poster and About), on a folder
/// the test writes: nested folders, a node_modules folder, files without extension and a link.
/// </summary>
[Collection(nameof(WindowJobsTests))]
public sealed class WindowJobsTests : IDisposable
{
    /// <summary>
    /// The app's own window keeps its preferences under the local application data folder, which
    /// here is a scratch folder (XDG_DATA_HOME), so no test reads or writes the user's own. The
    /// cleanup review protects that folder like any application data folder.
    /// </summary>
    static readonly string Scratch = Directory.CreateTempSubdirectory("delve-window-jobs-").FullName;
    /// <summary>
    /// AppData lies inside Scratch, so a scan of Scratch lists it as a folder named appdata, which
    /// the cleanup test collects.
    /// </summary>
    static string AppData => Path.Combine(Scratch, "appdata");

    /// <summary>
    /// A module initializer runs when the assembly loads, before any test and before any window
    /// reads the variable.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepSettingsApart()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AppData);
        // The scratch folder, with the preferences inside, is removed only when the test process
        // exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Scratch, true);
    }

    /// <summary>
    /// The tests seed and read the preferences here; each test that writes the file creates its
    /// folders first.
    /// </summary>
    static string PreferencesFile => Path.Combine(AppData, "Velrivel Studios", "Delve", "preferences.json");

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder of its own.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("delve-jobs-").FullName;
    readonly List<Window> windows = [];

    public WindowJobsTests()
    {
        Write("video.mp4", 60_000);
        Write("proj/Makefile", 4_000);
        Write("proj/LICENSE", 2_000);
        Write("proj/node_modules/left-pad/index.js", 3_000);
        Write("proj/src/app/main.cs", 8_000);
        Write("proj/src/app/deep/util.cs", 4_000);
        Write("proj/src/readme.md", 1_000);
        // The link to proj shows up in the scan warnings, which the first test checks.
        File.CreateSymbolicLink(Path.Combine(folder, "proj-link"), Path.Combine(folder, "proj"));
    }

    public void Dispose()
    {
        // Windows are closed before the folder they scanned is deleted.
        foreach (var open in windows) open.Close();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// under lets a test write into another folder, such as Scratch.
    /// </summary>
    void Write(string relative, int bytes, string? under = null)
    {
        var path = Path.Combine(under ?? folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }

    MainWindow Open(bool own = false)
    {
        // own: true opens the app's regular window instead of a smoke-mode one; the preference
        // tests need it.
        var window = own ? new MainWindow() : new MainWindow(smokeMode: true);
        windows.Add(window);
        window.Show();
        Pump(window);
        return window;
    }

    static void Until(Window window, Func<bool> done)
    {
        // The sleep sits in the loop's increment, so each pass runs the dispatcher and then waits
        // 5 ms until the condition holds or 30 seconds pass.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < deadline; Thread.Sleep(5))
            Dispatcher.UIThread.RunJobs();
        Pump(window);
    }

    static void Scan(MainWindow window, string path)
    {
        window.PathBox.Text = path;
        Click(window.ScanButton);
        // Both conditions must hold: the root has this path and the button label is back to Scan,
        // so the next step does not start mid-scan.
        Until(window, () => window.Map.Root?.Path == path && window.ScanLabel.Text == "Scan");
    }

    static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    static Button Labelled(Control within, string text) =>
        within.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, text));

    /// <summary>
    /// Finds a button by its automation name, for icon buttons that have no text content.
    /// </summary>
    static Button Named(Control within, string name) =>
        within.GetVisualDescendants().OfType<Button>().First(button => AutomationProperties.GetName(button) == name);

    static void Choose(MainWindow window, string header) =>
        ((MenuFlyout)window.ApplicationMenuButton.Flyout!).Items.OfType<MenuItem>().Single(item => Equals(item.Header, header))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    static Window Owned(MainWindow window, string title)
    {
        // Single throws unless exactly one owned window has this title. UpdateLayout lays it out
        // before its children are searched.
        var owned = window.OwnedWindows.Single(owned => owned.Title == title);
        owned.UpdateLayout();
        return owned;
    }

    static string Selected(MainWindow window) => ((FileBrowserRow)window.Files.SelectedItem!).Entry.Name;

    static FileBrowserRow Row(MainWindow window, string name) =>
        window.Files.ItemsSource!.Cast<FileBrowserRow>().Single(row => row.Entry.Name == name);

    static string[] Types(MainWindow window) =>
        [.. window.TypesPanel.Children.OfType<Button>().Select(row => ((FileTypeRow)row.Tag!).Extension)];

    static void Press(MainWindow window, PhysicalKey key)
    {
        // Physical keys with QWERTY mapping go through headless input to the control that has
        // focus.
        window.KeyPressQwerty(key, RawInputModifiers.None);
        window.KeyReleaseQwerty(key, RawInputModifiers.None);
        Pump(window);
    }

    [AvaloniaFact]
    public void ScansStartFromTheCommandLineAndThePathBoxWarnAndStop()
    {
        var window = Open();
        // --scan-path <folder> <exclusions>, as App starts it.
        var started = window.StartDriveScan(folder, "node_modules");
        // The test waits on the task StartDriveScan returns instead of on the label.
        Until(window, () => started.IsCompleted);

        // With node_modules excluded, proj totals 19,000, so video.mp4 at 60,000 comes first and
        // the link is not listed.
        Assert.Equal(["video.mp4", "proj"], window.Files.ItemsSource!.Cast<FileBrowserRow>().Select(row => row.Entry.Name));
        Assert.DoesNotContain(window.Map.Root!.Descendants(), entry => entry.Name == "node_modules");
        Assert.EndsWith("1 warnings — click for details", window.Status.Text);
        // The status text sits inside a button, and clicking that button opens the warnings
        // window.
        Click((Button)window.Status.Parent!);
        Pump(window);
        var warnings = Owned(window, "Scan warnings — Delve");
        Assert.Contains(warnings.GetVisualDescendants().OfType<SelectableTextBlock>(), text => text.Text!.Contains("proj-link"));
        Assert.False(Labelled(warnings, "Rescan as administrator").IsVisible);
        Click(Labelled(warnings, "Close"));

        // Enter scans the typed folder; Stop Scan on the progress panel keeps the previous results.
        var kept = window.ScopeSummary.Text;
        // 300 extra files give the second scan enough work that Stop can land while it is still
        // running.
        for (var index = 0; index < 300; index++) Write($"logs/run{index}.log", 10);
        var stop = Labelled(window.ScanLoading, "Stop Scan");
        window.PathBox.Text = folder;
        window.PathBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        // Stop is already enabled right after Enter, before any Pump.
        Assert.True(stop.IsEffectivelyEnabled);
        Click(stop);
        Until(window, () => window.ScanLabel.Text == "Scan");

        // The scope summary kept from the first scan is still shown.
        Assert.Equal(("Scan cancelled · Previous results retained", kept), (window.Status.Text, window.ScopeSummary.Text));
        Assert.False(window.ScanLoading.IsVisible || window.ScanStrip.IsVisible);
    }

    [AvaloniaFact]
    public void BreadcrumbsHistoryViewsAndPanesFollowTheUser()
    {
        var window = Open();
        Scan(window, folder);
        window.Files.SelectedItem = Row(window, "proj");
        Click(Labelled(window.SelectionCard, "Zoom In"));
        Click(window.TopFoldersPanel.Children.OfType<Button>().First(button => ((Entry)button.Tag!).Name == "src"));
        Click(Labelled(window.SelectionCard, "Zoom In"));
        Pump(window);
        // Zooming into proj and then into src gives three crumbs: the scanned folder's name, proj
        // and src.
        Assert.Equal([Path.GetFileName(folder), "proj", "src"], window.Breadcrumbs.Children.OfType<Button>().Select(crumb => crumb.Content));

        // The second crumb goes to proj, Back returns to src, Forward goes to proj again, and Up
        // reaches the scanned root.
        Click(window.Breadcrumbs.Children.OfType<Button>().ElementAt(1));
        Assert.Equal("proj", window.Map.Root!.Name);
        Click(window.BackButton);
        Assert.Equal("src", window.Map.Root!.Name);
        Click(window.ForwardButton);
        Click(window.UpButton);
        Assert.Equal(folder, window.Map.Root!.Path);

        Click(Labelled(window.ViewNavigation, "Sunburst"));
        Assert.True(window.Map.Sunburst && window.Map.IsVisible);
        Click(Labelled(window.ViewNavigation, "Files"));
        // The Files view replaces the map and starts on Largest Files.
        Assert.True(!window.Map.IsVisible && window.FileModes.IsVisible && Labelled(window.FileModes, "Largest Files").Classes.Contains("selected"));
        Assert.Equal("video.mp4", window.Files.ItemsSource!.Cast<FileBrowserRow>().First().Entry.Name);
        Click(Labelled(window.FileModes, "Folders"));
        Assert.True(Labelled(window.FileModes, "Folders").Classes.Contains("selected") && !Labelled(window.FileModes, "Largest Files").Classes.Contains("selected"));
        Assert.True(Row(window, "proj").Entry.IsDirectory);

        Click(Labelled(window.ViewNavigation, "Treemap"));
        // Focus hides both side panes, and a second press brings them back.
        Click(window.FocusButton);
        Assert.False(window.Sidebar.IsVisible || window.Inspector.IsVisible);
        Click(window.FocusButton);
        Click(Named(window, "Toggle sidebar"));
        Assert.True(!window.Sidebar.IsVisible && window.Inspector.IsVisible);
        // The toggle flips whatever state the pane started in.
        var folders = window.FilePane.IsVisible;
        Click(window.FoldersToggle);
        Assert.NotEqual(folders, window.FilePane.IsVisible);
    }

    [AvaloniaFact]
    public void TheAppearanceAndHiddenTypesComeBackAtTheNextStart()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile)!);
        // The file is written before Open, so the regular window starts from this saved choice.
        File.WriteAllText(PreferencesFile, """{"TutorialChoice":"skipped"}""");
        try
        {
            var first = Open(own: true);
            Click(Named(first, "Toggle appearance"));
            Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
            Scan(first, folder);
            Click(Labelled(first.Inspector, "Choose…"));
            Pump(first);
            var choose = Owned(first, "Hidden file types");
            choose.GetVisualDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, "No extension")).IsChecked = false;
            // With "No extension" unchecked, the empty extension leaves the types list at once.
            Assert.DoesNotContain("", Types(first));
            Click(Labelled(choose, "Close"));
            first.Close();

            // The theme is reset before the second window opens, so Dark can only come back from
            // the saved preferences.
            Application.Current.RequestedThemeVariant = ThemeVariant.Default;
            var second = Open(own: true);
            Assert.Equal(ThemeVariant.Dark, Application.Current.RequestedThemeVariant);
            Scan(second, folder);
            // The empty extension stays hidden after restart; the types run .mp4 at 60,000, .cs at
            // 12,000 and .md at 1,000.
            Assert.Equal([".mp4", ".cs", ".md"], Types(second));
        }
        finally { Application.Current!.RequestedThemeVariant = ThemeVariant.Default; }
    }

    [AvaloniaFact]
    public void ArrowKeysKeepWalkingTheTreeAndTheColumnMenuSizesColumns()
    {
        var window = Open();
        Scan(window, folder);
        window.Files.SelectedItem = Row(window, "proj");
        Pump(window);
        ((Control)window.Files.ContainerFromItem(window.Files.SelectedItem!)!).Focus();

        // Each key goes where the keyboard is left, as a user types them one after another.
        Press(window, PhysicalKey.ArrowRight);
        // Right on the collapsed proj expands it, and the next Right selects its largest child,
        // src at 13,000.
        Assert.True(Row(window, "proj").Expanded);
        Press(window, PhysicalKey.ArrowRight);
        Assert.Equal("src", Selected(window));
        Press(window, PhysicalKey.ArrowDown);
        // Down moves to Makefile, the next largest at 4,000.
        Assert.Equal("Makefile", Selected(window));
        Press(window, PhysicalKey.ArrowLeft);
        Press(window, PhysicalKey.ArrowLeft);
        // After two Lefts the selection ends on proj, collapsed.
        Assert.True(Selected(window) == "proj" && !Row(window, "proj").Expanded);

        double SizeWidth() => window.FileHeader.ColumnDefinitions[1].Width.Value;
        void Menu(string header) => window.FileHeader.Children.Single(cell => Equals(cell.Tag, "Size")).ContextMenu!.Items
            .OfType<MenuItem>().Single(item => Equals(item.Header, header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Menu("Widen Column");
        // Widen takes the default 85 to 109, a step of 24. Two Narrows take off 48, leaving 61,
        // and Reset returns 85.
        Assert.Equal(109, SizeWidth());
        Menu("Narrow Column");
        Menu("Narrow Column");
        Assert.Equal(61, SizeWidth());
        Menu("Reset Column Width");
        Assert.Equal(85, SizeWidth());
    }

    [AvaloniaFact]
    public void ATypeClickHighlightsItsFilesOnTheMap()
    {
        var window = Open();
        Scan(window, folder);
        var noExtension = window.TypesPanel.Children.OfType<Button>().Single(row => ((FileTypeRow)row.Tag!).Extension == "");
        // The empty extension is labelled "No extension".
        Assert.Contains(noExtension.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "No extension");
        var makefile = window.Map.Root!.Descendants().Single(entry => entry.Name == "Makefile");
        var video = window.Map.Root.Children.Single(entry => entry.Name == "video.mp4");

        Click(noExtension);
        // The type's filter matches the extensionless Makefile and not video.mp4.
        Assert.True(window.Map.EntryMatches!(makefile) && !window.Map.EntryMatches(video));
        // Clicking the same row again, looked up afresh, clears the highlight so video.mp4 matches
        // again.
        Click(window.TypesPanel.Children.OfType<Button>().Single(row => ((FileTypeRow)row.Tag!).Extension == ""));
        Assert.True(window.Map.EntryMatches!(video));
    }

    [AvaloniaFact]
    public void FiltersRepaintTheMapAndTheTypeHeadersShowTheOptionalColumns()
    {
        var window = Open();
        Scan(window, folder);
        window.FiltersExpander.IsExpanded = true;
        window.FilterBox.Text = "*.cs";
        Pump(window);
        foreach (var button in new[] { "Apply", "Clear" })
        {
            // SceneRenderVersion must grow after both Apply and Clear. The button name serves as
            // the assertion message.
            var painted = window.Map.SceneRenderVersion;
            Click(Labelled(window.FiltersExpander, button));
            Pump(window);
            Assert.True(window.Map.SceneRenderVersion > painted, button);
        }

        // Only an enabled menu item matches, so the toggle must be offered for that column.
        void Show(string column, string toggle) => window.TypesHeader.Children.Single(cell => Equals(cell.Tag, column)).ContextMenu!.Items
            .OfType<MenuItem>().Single(item => Equals(item.Header, toggle) && item.IsEnabled).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Show("Size", "Show Files Column");
        Show("Count", "Show Percent Column");
        // The shown columns in order, with Percent after Count.
        Assert.Equal(["Type", "Size", "Count", "Percent", "Share"], window.TypesHeader.Children.Select(cell => cell.Tag).OfType<string>());
    }

    [AvaloniaFact]
    public async Task CopyPathAndPreviewActOnTheSelection()
    {
        var window = Open();
        Scan(window, folder);
        window.Files.SelectedItem = Row(window, "video.mp4");
        Click(window.CopyButton);
        Pump(window);
        // The clipboard receives the full path of the selected file.
        Assert.Equal(Path.Combine(folder, "video.mp4"), await window.Clipboard!.TryGetTextAsync());

        Press(window, PhysicalKey.Space);
        // Space opens a preview titled with the file name.
        Assert.IsType<FilePreviewWindow>(Owned(window, "video.mp4 — Delve"));
        // Folders have no preview; the button previews the next file in the same window's place.
        window.Files.SelectedItem = Row(window, "proj");
        Click(window.PreviewButton);
        Assert.Single(window.OwnedWindows);
        window.Files.SelectedItem = Row(window, "video.mp4");
        Click(window.PreviewButton);
        Pump(window);
        // Exactly one owned window remains, titled for video.mp4 again.
        Assert.Equal("video.mp4 — Delve", Assert.Single(window.OwnedWindows).Title);
    }

    [AvaloniaFact]
    public void TheReviewKeepsProtectedFoldersBackAndOffWindowsMovesNothing()
    {
        // This test runs only off Windows; on Windows it returns at once.
        if (OperatingSystem.IsWindows()) return;
        // The files go beside appdata in Scratch, so a single scan shows all three.
        Write("old.iso", 4_000, Scratch);
        Write("notes.txt", 100, Scratch);
        var window = Open();
        Scan(window, Scratch);
        void Collect(string name)
        {
            window.Files.SelectedItem = Row(window, name);
            window.Files.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
            var menu = window.Files.ContextMenu!;
            menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Add to Collector")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            menu.Close();
            Pump(window);
        }
        // appdata is the preferences folder, so the review must keep it back as a protected
        // location.
        Collect("appdata");
        Collect("old.iso");
        Collect("notes.txt");
        Click(Named(window.CollectorPanel, "Remove notes.txt from Collector"));
        // Two items remain after notes.txt is removed.
        Assert.Contains(window.CollectorPanel.Children.OfType<TextBlock>(), text => text.Text == "COLLECTOR  2");

        Click(Labelled(window.CollectorPanel, "Move to Recycle Bin…"));
        Pump(window);
        var review = Owned(window, "Move to Recycle Bin — Delve");
        var lines = review.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToArray();
        Assert.Contains("old.iso · 4 KB", lines);
        Assert.Contains("Kept back: appdata · This is a protected system location and cannot be moved to the Recycle Bin.", lines);
        Click(Labelled(review, "Move to Recycle Bin"));
        Pump(window);

        var result = Owned(window, "Recycle Bin — Delve");
        Assert.Contains(result.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "old.iso · Moving items to the Recycle Bin is available in the Windows build.");
        Assert.DoesNotContain(result.GetVisualDescendants().OfType<Button>(), button => Equals(button.Content, "Undo"));
        // Nothing is moved off Windows, so old.iso and appdata both count as not moved, and
        // old.iso is still on disk.
        Assert.Equal("Moved 0 items (0 B) to the Recycle Bin · 2 not moved", window.Status.Text);
        Assert.True(File.Exists(Path.Combine(Scratch, "old.iso")));
        Click(Labelled(result, "Close"));
    }

    [AvaloniaFact]
    public void TheSpaceSavedTallyShowsInSettingsAndResets()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile)!);
        // The seed gives the guest 5,000,000 bytes and 3 items, shown as "5 MB · 3 items".
        File.WriteAllText(PreferencesFile, """{"TutorialChoice":"skipped","SpaceSaved":{"Accounts":{"guest":{"Totals":{"bytes":5000000,"items":3}}}}}""");
        var window = Open(own: true);
        Choose(window, "Settings…");
        Pump(window);
        var settings = Owned(window, "General — Delve");
        string[] Texts() => [.. settings.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text ?? "")];
        Assert.Contains("5 MB · 3 items", Texts());

        // Reset takes two clicks, Reset… and then Confirm Reset.
        Click(Labelled(settings, "Reset…"));
        Pump(settings);
        Click(Labelled(settings, "Confirm Reset"));
        Pump(settings);

        Assert.Contains("0 B · 0 items", Texts());
        // The reset is also written to the preferences file on disk.
        Assert.Equal(0, JsonNode.Parse(File.ReadAllText(PreferencesFile))!["SpaceSaved"]!["Accounts"]!["guest"]!["Totals"]!["bytes"]!.GetValue<long>());
        settings.Close();
    }

    [AvaloniaFact]
    public void AboutShowsTheVersionAndItsNotesAndThePosterIsAPicture()
    {
        var window = Open();
        Choose(window, "About Delve");
        Pump(window);
        var about = Owned(window, "About Delve");
        var texts = about.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToArray();
        // The expected version and first note are read from the release notes built into the app,
        // so the test follows them.
        using var notes = System.Text.Json.JsonDocument.Parse(typeof(MainWindow).Assembly.GetManifestResourceStream("Delve.ReleaseNotes.json")!);
        Assert.Contains("Version " + notes.RootElement.GetProperty("version").GetString(), texts);
        Assert.Contains(notes.RootElement.GetProperty("common")[0].GetString(), texts);
        Click(Labelled(about, "Close"));

        Scan(window, folder);
        using var poster = new MemoryStream();
        // The poster is saved to memory from the current map root, the map mode and the theme.
        SharePoster.Save(poster, window.Map.Root!, window.Map.Sunburst, window.ActualThemeVariant);
        var png = poster.ToArray();
        // The first four bytes must be the PNG file signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // More than 10,000 bytes shows the image has real content.
        Assert.True(png.Length > 10_000);
    }
}
