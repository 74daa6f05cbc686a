/*
 * Drives a shown smoke-mode main window over the ScannedTree folder written by the base class.
 * Each test types the folder, presses Scan and then acts through routed events, as a user would.
 * Scan polls until the map has a root, and each later step calls Pump so queued UI work and layout
 * are done before the next assertion. Rows and Types read the file browser items and the type
 * panel tags, and the assertions compare them with the tree that was written.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;

namespace Delve.Desktop.Tests;

/// <summary>The main window as a user drives it: scan a folder the test writes, move around, filter, demo.</summary>
public sealed class MainWindowTests : ShownMainWindow
{

    /// <summary>
    /// Raises Click directly, so it needs no layout or pointer position. Callers Pump afterwards to
    /// see the result.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Takes the first match in the visual tree, so a label that appears twice resolves to the
    /// earliest one.
    /// </summary>
    private Button Labelled(Control within, string text) =>
        within.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, text));

    // Types the folder into the path box and presses Scan; the scan runs off the UI thread until the map shows it.
    private void Scan()
    {
        window.PathBox.Text = tree.Folder;
        Click(window.ScanButton);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // The scan finishes off the UI thread, so this loop runs dispatcher jobs until the map
        // gets a root or 30 seconds pass. On a timeout it falls through and the assertions fail.
        while (window.Map.Root is null && DateTime.UtcNow < deadline)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Pump();
    }

    private FileBrowserRow[] FileRows() => [.. window.Files.ItemsSource!.Cast<FileBrowserRow>()];

    private string[] Rows() => [.. FileRows().Select(row => row.Entry.Name)];

    private string[] Types() => [.. window.TypesPanel.Children.OfType<Button>().Select(row => ((FileTypeRow)row.Tag!).Extension)];

    [AvaloniaFact]
    public void TheSelectionMenuZoomsIntoTheFolderItOpenedFor()
    {
        Scan();
        // Opening the menu on docs and then selecting movie.mp4 shows that the zoom keeps the
        // folder the menu was opened for.
        window.Files.SelectedItem = FileRows().Single(row => row.Entry.Name == "docs");
        var menu = window.Files.ContextMenu!;
        window.Files.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = Control.ContextRequestedEvent });
        Pump();
        var headers = menu.Items.OfType<MenuItem>().Select(item => item.Header).ToArray();
        var zoom = menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "Zoom into Folder"));
        menu.Close();
        window.Files.SelectedItem = FileRows().Single(row => row.Entry.Name == "movie.mp4");

        zoom.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Pump();

        Assert.Contains("Add to Collector", headers);
        Assert.Equal("docs", window.Map.Root!.Name);
    }

    [AvaloniaFact]
    public void AFilterNarrowsTheListAndTheTypesAndClearBringsThemBack()
    {
        Scan();
        window.FiltersExpander.IsExpanded = true;
        Pump();
        window.FilterBox.Text = "*.pdf";
        Click(Labelled(window.Sidebar, "Apply"));
        Pump();

        // The *.pdf filter leaves docs, src and small in the list and drops the top-level
        // movie.mp4.
        Assert.Equal(["docs", "src", "small"], Rows());
        Assert.Equal([".pdf"], Types());
        // 20,000 is the single report.pdf the tree writes.
        Assert.Equal(20_000, ((FileTypeRow)window.TypesPanel.Children.OfType<Button>().Single().Tag!).Bytes);

        Click(Labelled(window.Sidebar, "Clear"));
        Pump();

        Assert.Equal(["movie.mp4", "docs", "src", "small"], Rows());
        // Seven extensions come back: .mp4, .pdf, .txt, .cs, .md, .dat and .tmp.
        Assert.Equal(7, Types().Length);
    }

    [AvaloniaFact]
    public void TheDemoFillsTheWorkspaceWithInventedFiles()
    {
        // The demo needs no scan, so this test never calls Scan.
        Click(Labelled(window.Sidebar, "Demo"));
        Pump();

        Assert.Equal("Preview disk", window.Map.Root!.Name);
        Assert.Equal(6, Rows().Length);
        Assert.Equal([".cs", ".flac", ".jpg", ".mp4", ".pdf", ".zip"], Types().Order());
        // The check fails if the welcome page is visible or the reveal button is enabled.
        Assert.False(window.Welcome.IsVisible || window.RevealButton.IsEnabled);
    }
}
