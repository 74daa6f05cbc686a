/*
 * Handles the window's scan lifecycle and browsing. SetRoot installs a finished scan, resets every
 * per-scan view state and history, then calls Navigate, which records history and calls SetCurrent
 * to rebuild the breadcrumbs and refresh the panes before selecting the folder. Select keeps the
 * map showing the selection by moving up to a common ancestor when needed. The loading overlay is
 * filled by ShowScanLoading and then by UpdateScanLoadingProgress for each report. The remaining
 * handlers share current, selected, root, the history list and cursor, and the filter tokens.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Delve.Core;
using System.Diagnostics;

namespace Delve.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the whole scan. When preparedIndex is null, the index is built here from entry.
    /// excludedText becomes both the exclude box text and the active exclude tokens, so a scan can
    /// start already filtered.
    /// </summary>
    void SetRoot(Entry entry, ScanIndex? preparedIndex = null, string excludedText = "")
    {
        // Files of the replaced scan lose their index, so a menu captured for them acts on nothing.
        foreach (var file in allFiles) file.Index = -1;
        root = entry;
        scanIndex = preparedIndex ?? ScanIndex.Build(entry);
        allFiles = scanIndex.Files;
        Map.SetSnapshotIndex(scanIndex);
        expandedFolders.Clear();
        highlightedExtension = null;
        includeTokens = Array.Empty<string>();
        excludeTokens = DisplayFilter.Parse(excludedText);
        collector.Clear();
        UpdateCollector();
        largest = false;
        filesMode = false;

        // preparingRoot stops FilterChanged from refreshing the file list while the boxes are
        // reset. The finally block clears the flag even if a text setter throws.
        preparingRoot = true;
        try
        {
            FilterBox.Text = "";
            ExcludeBox.Text = excludedText;
        }
        finally
        {
            preparingRoot = false;
        }
        // The applied strings are set to match the boxes, because ApplyFilters is not called
        // during this reset.
        appliedInclude = "";
        appliedExclude = excludedText;
        history.Clear();
        // Starting the cursor at -1 makes Navigate treat the root as new, so it lands at index 0.
        historyPosition = -1;

        // Navigate ignores non-directories, so a file root updates the totals below without
        // changing the current folder.
        Navigate(entry);
        TotalSize.Text = $"{entry.MetricSize}{(entry.UsesAllocatedMetric ? " on disk" : " logical")}";
        TotalCount.Text = $"{scanIndex.TotalItemCount:N0} items";
        ScopeSummary.Text = $"{entry.MetricSize} · {scanIndex.TotalItemCount:N0} items";
        LocationButton.Content = WorkspaceIcons.Label(entry.Name, WorkspaceIcons.Folder, 14);
        // Demo data gets an empty path box.
        PathBox.Text = demo ? "" : entry.Path;
        ToolTip.SetTip(LocationButton, entry.Path);
        Title = ScanWindowTitle(entry.Name + " — Delve");
        ApplyPaneLayout();

        Welcome.IsVisible = false;
    }

    /// <summary>
    /// Adds a history entry only when entry differs from the one at the cursor, so revisiting the
    /// current folder creates no duplicate.
    /// </summary>
    void Navigate(Entry entry)
    {
        if (!entry.IsDirectory) return;
        if (historyPosition < 0 || history[historyPosition] != entry)
        {
            // Drops any forward history before adding. With history [A,B,C] at position 0,
            // navigating to D removes 2 items, leaving [A,D] at position 1. At position -1 this
            // clears the whole list.
            history.RemoveRange(historyPosition + 1, history.Count - historyPosition - 1);
            history.Add(entry);
            historyPosition++;
        }
        SetCurrent(entry);
    }

    /// <summary>
    /// Changes the current folder without touching history, which is why GoBack and GoForward call
    /// it directly.
    /// </summary>
    void SetCurrent(Entry entry)
    {
        current = entry;
        Map.Root = entry;
        HoverPath.Text = entry.Path;
        Breadcrumbs.Children.Clear();
        // Pushing the parent chain onto a stack reverses it, so crumbs are added from the root
        // down to entry.
        var trail = new Stack<Entry>();
        for (Entry? item = entry; item != null; item = item.Parent) trail.Push(item);
        while (trail.TryPop(out var part))
        {
            // Separators go only between crumbs, never before the first one.
            if (Breadcrumbs.Children.Count > 0)
            {
                var separator = new TextBlock { Text = "›", Opacity = 0.6 };
                Breadcrumbs.Children.Add(separator);
            }
            var jump = new Button
            {
                Content = part.Name,
                Padding = new Avalonia.Thickness(4, 0),
                MinHeight = 0,
                Background = Avalonia.Media.Brushes.Transparent,
                FontSize = 12,
                IsEnabled = part != entry
            };
            // Each crumb's handler navigates to the entry it was built for. The crumb for the
            // current folder is disabled.
            var target = part;
            jump.Click += (_, _) => Navigate(target);
            Breadcrumbs.Children.Add(jump);
        }
        // Back needs an entry before the cursor, and Forward needs one after it.
        BackButton.IsEnabled = historyPosition > 0;
        ForwardButton.IsEnabled = historyPosition < history.Count - 1;
        UpButton.IsEnabled = entry.Parent != null;
        UpdateFiles();
        Select(entry);
        UpdateTypes();
        UpdateTopFolders();
    }

    /// <summary>
    /// Walks up from the current folder to the nearest folder that is entry or one of its
    /// ancestors. If that folder is not current, it navigates there so the map contains the
    /// selection. Example: with current /a/b, selecting /a/c finds /a and navigates to it.
    /// Selecting something inside current causes no navigation.
    /// </summary>
    void Select(Entry entry)
    {
        var lineage = new HashSet<Entry>();
        for (Entry? item = entry; item != null; item = item.Parent) lineage.Add(item);
        Entry? mapContext = current;
        while (mapContext != null && !lineage.Contains(mapContext)) mapContext = mapContext.Parent;
        // Navigate reaches SetCurrent, which calls Select for the new folder. The assignments
        // below then overwrite that with entry.
        if (mapContext != null && mapContext != current) Navigate(mapContext);
        // Any extension highlight is cleared on every selection, and the type list is refreshed
        // only when one was set.
        if (highlightedExtension != null)
        {
            highlightedExtension = null;
            UpdateTypes();
        }

        selected = entry;
        Map.Selected = entry;
        Map.InvalidateVisual();
        SelectedName.Text = entry.Name;
        SelectedSize.Text = entry.MetricSize;
        SelectedMetric.Text = entry.UsesAllocatedMetric ? "Size on disk" : "Logical size";
        // A summarized folder is labelled as such even when it is the root.
        SelectionKind.Text = entry.IsSummarized ? "Summarized folder" : entry == root ? "Scan overview" : entry.IsDirectory ? "Selected folder" : "Selected file";
        SelectedDetail.Text = $"{entry.FileCount:N0} files · {entry.Size} logical" + (entry.IsSummarized ? $" · {entry.SummaryDescendantCount:N0} items summarized" : "") + (entry.IsPartial ? " · Partial scan" : "") + (entry.IsSecondaryHardLink ? " · Shared hard link" : "");
        ToolTip.SetTip(SelectionCard, entry.Path);
        // Reveal and Preview are disabled for demo data. Copy stays available.
        RevealButton.IsEnabled = !demo;
        CopyButton.IsEnabled = true;
        PreviewButton.IsEnabled = !demo;
        RevealFileSelection(entry);
    }

    void ShowScanLoading(string path)
    {
        // Uses the last path segment as the label, after trimming trailing separators. For
        // example, "C:\Users\x\" gives "x". For "/" the trimmed text is empty, so the full path is
        // used instead.
        var label = path.TrimEnd('\\', '/').Split(['\\', '/']).LastOrDefault() ?? path;
        if (string.IsNullOrEmpty(label)) label = path;
        LocationButton.Content = WorkspaceIcons.Label(label, WorkspaceIcons.Folder, 14);
        ToolTip.SetTip(LocationButton, path);
        Title = ScanWindowTitle("Scanning " + label + " — Delve");
        ScopeSummary.Text = "Scan in progress";
        ScanLoadingTitle.Text = "Scanning " + label;
        ScanLoadingRoot.Text = path;
        ToolTip.SetTip(ScanLoadingRoot, path);
        ScanLoadingPhase.Text = "Discovering files…";
        ScanLoadingFiles.Text = ScanLoadingFolders.Text = "0";
        ScanLoadingSize.Text = "0 B";
        ScanLoadingPath.Text = path;
        ToolTip.SetTip(ScanLoadingPath, path);
        ScanLoadingWarnings.IsVisible = false;
        ScanLoading.IsVisible = true;
        // The browsing panes and history buttons stay disabled while the overlay is shown.
        Detail.IsEnabled = Inspector.IsEnabled = HistoryControls.IsEnabled = false;
    }

    void UpdateScanLoadingProgress(ScanProgress progress)
    {
        // The fallback reason is only ever set here, never cleared, so one report with a reason
        // keeps the default phase text in fallback wording for later reports.
        if (progress.FastScanFallbackReason is { } reason) fastScanFallbackReason = reason;
        ScanLoadingPhase.Text = progress.Phase switch
        {
            ScanPhase.ReadingMetadata => "Reading drive metadata…",
            ScanPhase.FastScanFallback => "Fast drive scan unavailable · Scanning folders…",
            ScanPhase.HardLinkAccounting => "Accounting for hard links…",
            ScanPhase.Rollup => "Calculating folder totals…",
            ScanPhase.PreparingResults => "Preparing results…",
            ScanPhase.Complete => "Preparing results…",
            _ when fastScanFallbackReason is null => "Discovering files…",
            _ => "Scanning folders · Fast drive scan unavailable…",
        };
        // With no fallback reason the tooltip is null, which removes it.
        ToolTip.SetTip(ScanLoadingPhase, fastScanFallbackReason);
        ScanLoadingFiles.Text = $"{progress.Files:N0}";
        ScanLoadingFolders.Text = $"{progress.Directories:N0}";
        ScanLoadingSize.Text = Format.Bytes(progress.LogicalBytesSoFar);
        // Reports without a path keep the last path shown.
        if (!string.IsNullOrEmpty(progress.Path))
        {
            ScanLoadingPath.Text = progress.Path;
            ToolTip.SetTip(ScanLoadingPath, progress.Path);
        }
        ScanLoadingWarnings.IsVisible = progress.Warnings > 0;
        ScanLoadingWarnings.Text = $"{progress.Warnings:N0} {(progress.Warnings == 1 ? "warning" : "warnings")} · Details available after the scan";
    }

    /// <summary>
    /// Does nothing while cleanup is running, while a scan is active, or when EnsureUnlocked fails.
    /// </summary>
    async void ChooseFolder(object? sender, RoutedEventArgs e)
    {
        if (cleanupBusy || scanCancellation != null || !EnsureUnlocked()) return;
        try
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose a folder to scan", AllowMultiple = false });
            try
            {
                // A picked item with no local path is ignored.
                if (folders.Count > 0) { var local = folders[0].TryGetLocalPath(); if (local != null) await BeginScan(local); }
            }
            finally
            {
                // Every picked item is disposed, even if BeginScan throws.
                foreach (var folder in folders) folder.Dispose();
            }
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException)
        {
            Status.Text = "Could not open the folder picker. Enter a path in the scan location instead.";
        }
    }
    /// <summary>
    /// While a scan is running this button cancels it. With an empty path box it opens the picker
    /// instead.
    /// </summary>
    async void ScanPath(object? sender, RoutedEventArgs e)
    {
        if (scanCancellation != null) { scanCancellation.Cancel(); return; }
        if (string.IsNullOrWhiteSpace(PathBox.Text)) { ChooseFolder(sender, e); return; }
        await BeginScan(PathBox.Text);
    }
    async void PathKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Enter) { e.Handled = true; await BeginScan(PathBox.Text ?? ""); }
    }
    void CancelScan(object? sender, RoutedEventArgs e) { scanCancellation?.Cancel(); }
    async void ScanHome(object? sender, RoutedEventArgs e) => await BeginScan(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    async void ScanDocuments(object? sender, RoutedEventArgs e) => await BeginScan(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    /// <summary>
    /// Downloads is taken as a folder named Downloads directly under the user profile.
    /// </summary>
    async void ScanDownloads(object? sender, RoutedEventArgs e) => await BeginScan(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
    void DemoClicked(object? sender, RoutedEventArgs e) { if (scanCancellation == null) LoadDemo(); }
    void GoUp(object? sender, RoutedEventArgs e) { if (current?.Parent is { } parent) Navigate(parent); }
    void ShowTreemap(object? sender, RoutedEventArgs e) { largest = false; SetSunburst(false); UpdateFiles(); }
    void ShowSunburst(object? sender, RoutedEventArgs e) { largest = false; SetSunburst(true); UpdateFiles(); }
    internal void ShowLargest(object? sender, RoutedEventArgs e) { filesMode = true; largest = true; ApplyPaneLayout(); UpdateFiles(); }
    /// <summary>
    /// The Map check guards against text-changed events that arrive before the map control is
    /// assigned.
    /// </summary>
    void FilterChanged(object? sender, TextChangedEventArgs e) { if (!preparingRoot && Map != null) UpdateFiles(); }
    void FileSelected(object? sender, SelectionChangedEventArgs e)
    {
        // syncingFileSelection suppresses selection events raised while the list is being updated
        // programmatically, so they do not call Select again.
        if (syncingFileSelection) return;
        if (Files.SelectedItem is FileBrowserRow row) Select(row.Entry);
    }
    /// <summary>
    /// Opening a folder row navigates into it. Other rows are opened as files.
    /// </summary>
    void FileOpened(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (Files.SelectedItem is not FileBrowserRow row) return;
        if (row.Entry.IsDirectory) Navigate(row.Entry); else OpenSelected();
    }
    void ZoomSelected(object? sender, RoutedEventArgs e) { if (selected?.IsDirectory == true) Navigate(selected); }
    async void CopySelected(object? sender, RoutedEventArgs e)
    {
        // When nothing is selected or no clipboard is available, nothing is copied and no message
        // is shown.
        try { if (selected != null && Clipboard != null) await Clipboard.SetTextAsync(selected.Path); }
        catch (Exception error) { Status.Text = "Cannot copy path: " + error.Message; }
    }
    /// <summary>
    /// Each platform's file manager is started with the selected path as a separate argument.
    /// </summary>
    void RevealSelected(object? sender, RoutedEventArgs e)
    {
        if (selected == null || demo) return;
        try
        {
            ProcessStartInfo startInfo;
            if (OperatingSystem.IsWindows())
            {
                startInfo = new ProcessStartInfo("explorer.exe");
                // explorer.exe expects "/select,path" as a single argument.
                startInfo.ArgumentList.Add("/select," + selected.Path);
            }
            else if (OperatingSystem.IsMacOS())
            {
                startInfo = new ProcessStartInfo("open");
                startInfo.ArgumentList.Add("-R");
                startInfo.ArgumentList.Add(selected.Path);
            }
            else
            {
                startInfo = new ProcessStartInfo("xdg-open");
                // xdg-open only opens a folder, so a file's parent directory is opened instead.
                startInfo.ArgumentList.Add(selected.IsDirectory ? selected.Path : Path.GetDirectoryName(selected.Path)!);
            }
            Process.Start(startInfo);
        }
        catch (Exception error) { Status.Text = "Cannot reveal item: " + error.Message; }
    }

    bool MatchesFilter(Entry entry) => DisplayFilter.Matches(entry, includeTokens, excludeTokens);

    /// <summary>
    /// Filter text takes effect only here. The boxes are trimmed, parsed into tokens, and the file,
    /// type and top-folder panes are refreshed.
    /// </summary>
    void ApplyFilters(object? sender, RoutedEventArgs e)
    {
        appliedInclude = FilterBox.Text?.Trim() ?? "";
        appliedExclude = ExcludeBox.Text?.Trim() ?? "";
        includeTokens = DisplayFilter.Parse(appliedInclude);
        excludeTokens = DisplayFilter.Parse(appliedExclude);
        UpdateFiles();
        UpdateTypes();
        UpdateTopFolders();
    }
    void ClearFilters(object? sender, RoutedEventArgs e)
    {
        // Empties both boxes, then applies, which leaves no active tokens.
        FilterBox.Text = ExcludeBox.Text = "";
        ApplyFilters(sender, e);
    }
    void EditLocation(object? sender, RoutedEventArgs e)
    {
        // Before the first scan, the location button acts as a folder picker.
        if (root == null) { LocationButton.Flyout?.Hide(); ChooseFolder(sender, e); }
    }

    /// <summary>
    /// Moves the cursor one step and shows that entry through SetCurrent, so no new history is
    /// recorded.
    /// </summary>
    void GoBack(object? sender, RoutedEventArgs e) { if (historyPosition > 0) SetCurrent(history[--historyPosition]); }
    void GoForward(object? sender, RoutedEventArgs e) { if (historyPosition + 1 < history.Count) SetCurrent(history[++historyPosition]); }
    void ToggleFocus(object? sender, RoutedEventArgs e) { focusMode = !focusMode; Sidebar.IsVisible = !focusMode; ApplyPaneLayout(); UpdateFocusAppearance(); SavePreferences(); }
    /// <summary>
    /// Showing or hiding the sidebar always leaves focus mode.
    /// </summary>
    void ToggleSidebar(object? sender, RoutedEventArgs e) { focusMode = false; Sidebar.IsVisible = !Sidebar.IsVisible; ApplyPaneLayout(); UpdateFocusAppearance(); SavePreferences(); }
    void ToggleFolders(object? sender, RoutedEventArgs e) { foldersExpanded = !foldersExpanded; FoldersToggle.Content = foldersExpanded ? "⌄  Folders" : "›  Folders"; ApplyPaneLayout(); SavePreferences(); }
    void ShowFolderMode(object? sender, RoutedEventArgs e) { largest = false; UpdateFiles(); }
    void ShowLargestMode(object? sender, RoutedEventArgs e) { largest = true; UpdateFiles(); }
    void ShowAccount(object? sender, RoutedEventArgs e) => OpenAccountSection(AccountSection.Account);
    /// <summary>
    /// root and the chart style are captured before the save dialog opens, so the poster reflects
    /// the state at the moment the command was chosen.
    /// </summary>
    async void ExportPoster(object? sender, RoutedEventArgs e)
    {
        if (current == null) { Status.Text = "Scan a folder before exporting a poster."; return; }
        if (!EnsureUnlocked()) return;
        var posterRoot = root;
        var isSunburst = Map.Sunburst;
        try
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Disk Poster",
                SuggestedFileName = "Delve-" + (isSunburst ? "Sunburst" : "Treemap") + ".png",
                DefaultExtension = "png",
                FileTypeChoices = new[] { new FilePickerFileType("PNG image") { Patterns = new[] { "*.png" } } }
            });
            if (file == null) return;
            using (file)
            {
                await using var stream = await file.OpenWriteAsync();
                // Truncating the stream keeps bytes from a longer existing file from remaining
                // after the new image.
                if (stream.CanSeek) stream.SetLength(0);
                SharePoster.Save(stream, posterRoot!, isSunburst, ActualThemeVariant);
            }
            Status.Text = "Poster exported · Ready to share";
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException)
        {
            Status.Text = "Could not export the poster. Choose another location and try again.";
        }
    }
    /// <summary>
    /// The new preference is the opposite of the theme actually shown.
    /// </summary>
    void ToggleTheme(object? sender, RoutedEventArgs e) { preferences.Appearance = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "Light" : "Dark"; ApplyAppearance(); SavePreferences(); }
}
