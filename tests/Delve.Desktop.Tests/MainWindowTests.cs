using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;

namespace Delve.Desktop.Tests;

/// <summary>The main window as a user drives it: scan a folder the test writes, move around, filter, demo, licence gate.</summary>
public sealed class MainWindowTests : ShownMainWindow
{

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private Button Labelled(Control within, string text) =>
        within.GetVisualDescendants().OfType<Button>().First(button => Equals(button.Content, text));

    // Types the folder into the path box and presses Scan; the scan runs off the UI thread until the map shows it.
    private void Scan()
    {
        window.PathBox.Text = tree.Folder;
        Click(window.ScanButton);
        var deadline = DateTime.UtcNow.AddSeconds(30);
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
    public void ScanningAFolderFillsTheMapTheFileListAndTheTypes()
    {
        Pump();
        Assert.True(window.Welcome.IsVisible);
        Assert.Equal("No scan loaded", window.ScopeSummary.Text);

        Scan();

        Assert.Equal(tree.Folder, window.Map.Root!.Path);
        Assert.False(window.Welcome.IsVisible || window.ScanLoading.IsVisible);
        Assert.Equal(["movie.mp4", "docs", "src", "small"], Rows());
        Assert.Equal([".mp4", ".pdf", ".cs", ".txt", ".dat", ".md", ".tmp"], Types());
        Assert.StartsWith("Scanned 47 files", window.Status.Text);
        Assert.Equal("Scan", window.ScanLabel.Text);
    }

    [AvaloniaFact]
    public void ZoomingIntoAFolderAndGoingBackMovesMapListAndHistory()
    {
        Scan();
        window.Files.SelectedItem = FileRows().Single(row => row.Entry.Name == "src");
        Click(Labelled(window.SelectionCard, "Zoom In"));
        Pump();

        Assert.Equal("src", window.Map.Root!.Name);
        Assert.Equal(["app"], window.TopFoldersPanel.Children.OfType<Button>().Select(row => ((Entry)row.Tag!).Name));
        Assert.Equal("src", ((FileBrowserRow)window.Files.SelectedItem!).Entry.Name);
        Assert.True(window.BackButton.IsEnabled && window.UpButton.IsEnabled && !window.ForwardButton.IsEnabled);

        Click(window.BackButton);
        Pump();

        Assert.Equal(tree.Folder, window.Map.Root!.Path);
        Assert.Equal(["docs", "src", "small"], window.TopFoldersPanel.Children.OfType<Button>().Select(row => ((Entry)row.Tag!).Name));
        Assert.True(window.ForwardButton.IsEnabled && !window.BackButton.IsEnabled && !window.UpButton.IsEnabled);
    }

    [AvaloniaFact]
    public void TheSelectionMenuZoomsIntoTheFolderItOpenedFor()
    {
        Scan();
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

        Assert.Equal(["docs", "src", "small"], Rows());
        Assert.Equal([".pdf"], Types());
        Assert.Equal(20_000, ((FileTypeRow)window.TypesPanel.Children.OfType<Button>().Single().Tag!).Bytes);

        Click(Labelled(window.Sidebar, "Clear"));
        Pump();

        Assert.Equal(["movie.mp4", "docs", "src", "small"], Rows());
        Assert.Equal(7, Types().Length);
    }

    [AvaloniaFact]
    public void TheDemoFillsTheWorkspaceWithInventedFiles()
    {
        Click(Labelled(window.Sidebar, "Demo"));
        Pump();

        Assert.Equal("Preview disk", window.Map.Root!.Name);
        Assert.Equal(6, Rows().Length);
        Assert.Equal([".cs", ".flac", ".jpg", ".mp4", ".pdf", ".zip"], Types().Order());
        Assert.False(window.Welcome.IsVisible || window.RevealButton.IsEnabled);
    }

    [AvaloniaFact]
    public void AnExpiredTrialShowsTheGateAndRefusesToScan()
    {
        var store = new WindowsSecretStore(true);
        store.Write("trial-start", DateTimeOffset.UtcNow.AddDays(-15).ToString("O"));
        window.license = new DelveLicense(new HttpClient(), store);

        window.PathBox.Text = tree.Folder;
        Click(window.ScanButton);
        Pump();

        Assert.Null(window.Map.Root);
        Assert.True(window.LicenseGate.IsVisible && window.Welcome.IsVisible);
        Assert.False(window.WorkspaceGrid.IsEnabled || window.ScanButton.IsEnabled);
        Assert.True(window.AccountButton.IsEnabled && window.LicenseButton.IsEnabled);
    }

    [AvaloniaFact]
    public void TextsFollowTheChosenLanguageAndFallBackToEnglish()
    {
        Assert.Equal("Spaltenbreite zurücksetzen", Strings.Get("de-DE", "ColumnReset"));
        Assert.Equal("Reset Column Width", Strings.Get("fr-FR", "ColumnReset"));
        Assert.Equal("de-DE", NativeUserInterface.DefaultLanguage("de-AT", LocalizationStore.Default.AvailableLanguages));
        Assert.Equal("en-US", NativeUserInterface.DefaultLanguage("ja-JP", LocalizationStore.Default.AvailableLanguages));
    }
}
