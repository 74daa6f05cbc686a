/*
 * Lets the user choose which file extensions the File Types inspector hides, draws the ranked Top
 * Folders (or Top Files) list, and runs a headless self-check of both. The dialog edits a private
 * copy of the hidden-extension set. It writes that copy to preferences, saves and calls
 * UpdateTypes only when Done is pressed. UpdateTopFolders reads the shared current entry, the
 * filter tokens and the showsAllTopFolders flag. Its "Show all"/"Show fewer" button flips that
 * flag and calls the method again to rebuild the panel. VerifyFileTypes drives these paths on
 * synthetic entry trees and throws at the first failed expectation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;

namespace Delve.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds and shows a modal dialog with one checkbox per distinct extension in allFiles, where
    /// checked means shown. Closing the window any way other than Done drops every edit, because
    /// only the Done handler touches preferences.
    /// </summary>
    void ChooseFileTypes(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Edits go to this copy until Done writes it back to preferences; the comparer makes
        // ".LOG" and ".log" one type.
        var hidden = preferences.HiddenExtensions.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Distinct and sort both ignore case, so ".LOG" and ".log" appear as one option, spelled
        // the way it first occurs in allFiles.
        var options = allFiles.Select(entry => entry.Extension)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var dialog = new Window
        {
            Title = "File Types — Delve", Width = 340, Height = 430,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var root = new Grid
        {
            RowDefinitions = new("Auto,Auto,*,Auto"), Margin = new(16), RowSpacing = 8
        };
        root.Children.Add(new TextBlock { Text = "Show in File Types", FontWeight = FontWeight.SemiBold });
        var search = new TextBox { Watermark = "Search file types" };
        Grid.SetRow(search, 1);
        root.Children.Add(search);
        var list = new StackPanel { Spacing = 4 };
        var scroll = new ScrollViewer { Content = list };
        Grid.SetRow(scroll, 2);
        root.Children.Add(scroll);

        // Rebuilds every checkbox from the hidden set, so typing in the search box or pressing
        // Show All or Hide All never loses earlier ticks.
        void Refresh()
        {
            list.Children.Clear();
            // Text that is null (never typed) or only whitespace gives an empty filter, which
            // lists every option. A filter of "lo" matches ".log" and ".LOG" alike.
            var filter = search.Text?.Trim() ?? "";
            foreach (var option in options.Where(option =>
                filter.Length == 0 || option.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            {
                var check = new CheckBox
                {
                    Content = option, Tag = option, IsChecked = !hidden.Contains(option)
                };
                // The handler is attached after IsChecked is set in the initializer, so building
                // the list does not itself change the hidden set.
                check.IsCheckedChanged += (_, _) =>
                {
                    // IsChecked is a nullable bool, so false and an indeterminate null both count
                    // as hidden.
                    if (Equals(check.IsChecked, true)) hidden.Remove(option);
                    else hidden.Add(option);
                };
                list.Children.Add(check);
            }
        }

        search.TextChanged += (_, _) => Refresh();
        var actions = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8
        };
        var showAll = new Button { Content = "Show All" };
        // Clearing also forgets hidden extensions that do not occur in this scan. Otherwise Done
        // keeps them, because the set started from all saved preferences.
        showAll.Click += (_, _) => { hidden.Clear(); Refresh(); };
        actions.Children.Add(showAll);
        var hideAll = new Button { Content = "Hide All" };
        // Hides every extension in this scan, not just the ones the current search shows.
        hideAll.Click += (_, _) => { foreach (var option in options) hidden.Add(option); Refresh(); };
        actions.Children.Add(hideAll);
        var done = new Button { Content = "Done", IsDefault = true };
        done.Click += (_, _) =>
        {
            // The hidden list is saved sorted without regard to case, which gives it a stable
            // order. UpdateTypes then rebuilds the inspector from it.
            preferences.HiddenExtensions = hidden.Order(StringComparer.OrdinalIgnoreCase).ToArray();
            SavePreferences();
            UpdateTypes();
            dialog.Close();
        };
        actions.Children.Add(done);
        Grid.SetRow(actions, 3);
        root.Children.Add(actions);
        dialog.Content = root;
        Refresh();
        // The returned task is not awaited, so this handler returns while the dialog is still
        // open. All later work happens in the Done handler.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Fills the side panel with the largest direct children of current by MetricBytes. Folders
    /// come first, with files as the fallback. The list shows five rows at first and up to sixty
    /// when expanded.
    /// </summary>
    void UpdateTopFolders()
    {
        // Clearing first means a null current or a summarized folder leaves no stale rows from the
        // previous entry.
        TopFoldersPanel.Children.Clear();
        if (current is null) return;
        // A summarized entry keeps no children to rank, so a message with its descendant count
        // replaces the list.
        if (current.IsSummarized)
        {
            TopFoldersExpander.Header = "Aggregated Folder";
            TopFoldersPanel.Children.Add(new TextBlock
            {
                Text = SummarizedFolderMessage(current),
                Opacity = .65, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new(6, 12)
            });
            return;
        }
        // Ranks by size before filtering. With no include or exclude tokens only the 60 largest
        // are tested; with any token the 240 largest are tested. At most 60 matches survive, so a
        // matching entry ranked 300th by size is never listed.
        Entry[] Rows(bool folders) => current.Children
            .Where(entry => entry.IsDirectory == folders)
            .OrderByDescending(entry => entry.MetricBytes)
            .Take(60 * (includeTokens.Length > 0 || excludeTokens.Length > 0 ? 4 : 1))
            .Where(MatchesFilter)
            .Take(60).ToArray();
        var rows = Rows(true);
        var hasFolders = rows.Length > 0;
        if (!hasFolders) rows = Rows(false); // a drive root contributes files, not children
        TopFoldersExpander.Header = hasFolders ? "Top Folders" : "Top Files";
        // The first row is the largest, so it scales every bar. The floor of 1 keeps the division
        // finite when there are no rows or the largest entry is zero bytes. For example, sizes 200
        // and 50 give bar fractions of 1.0 and 0.25.
        var maximum = Math.Max(1L, rows.FirstOrDefault()?.MetricBytes ?? 1L);
        // Shared branch ranks make the rows match the colors of the adjacent Sunburst.
        var sunburstColors = MacPalette.SunburstBranchRanks(current);
        // The collapsed view shows the top five rows. The expanded view shows every row, which
        // Rows already capped at 60.
        foreach (var entry in showsAllTopFolders ? rows : rows.Take(5))
        {
            // Outside Sunburst mode every bar uses one fixed blue. Entries missing from the rank
            // dictionary get its default value.
            var tint = Map.Sunburst
                ? MapControl.ToColor(MacPalette.ForWedge(sunburstColors.GetValueOrDefault(entry), 0, entry.IsDirectory))
                : Color.Parse("#2870E0");
            // Pair every color signal with its name and measurement, including size,
            // since a 20% wedge and an equal-proportion bar should mean the same thing.
            var content = new StackPanel { Spacing = 4 };
            var title = new Grid { ColumnDefinitions = new("*,Auto") };
            title.Children.Add(WorkspaceIcons.Label(entry.Name, entry.IsDirectory
                ? WorkspaceIcons.Folder
                : FileGlyph, 14));
            var size = new TextBlock
            {
                Text = entry.MetricSize, Opacity = .65, FontSize = 11
            };
            Grid.SetColumn(size, 1);
            title.Children.Add(size);
            content.Children.Add(title);
            content.Children.Add(new ColorShareBar
            {
                Fraction = (double)entry.MetricBytes / maximum, Height = 3, Tint = tint
            });
            var button = new Button
            {
                Tag = entry, Content = content, Background = Brushes.Transparent,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new(6), Margin = new(0, 2)
            };
            // The accessible name carries the same name and size the row shows, and the tooltip
            // carries the full path.
            AutomationProperties.SetName(button, $"{entry.Name}, {entry.MetricSize}");
            ToolTip.SetTip(button, entry.Path);
            button.Click += (_, _) => Select(entry);
            button.DoubleTapped += (_, _) => { if (entry.IsDirectory) Navigate(entry); };
            // A right-click also selects the row, so the selection matches the row under the
            // pointer when its context menu opens.
            button.PointerPressed += (_, e) =>
            {
                if (e.GetCurrentPoint(button).Properties.IsRightButtonPressed) Select(entry);
            };
            button.ContextMenu = BuildSelectionMenu();
            TopFoldersPanel.Children.Add(button);
        }
        // The toggle appears only when there are more rows than the collapsed five. For example,
        // 60 rows give "Show all 60".
        if (rows.Length > 5)
        {
            var more = new Button
            {
                Content = showsAllTopFolders ? "Show fewer" : $"Show all {rows.Length}",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Background = Brushes.Transparent, BorderThickness = new(0),
                FontSize = 11
            };
            AutomationProperties.SetName(more, showsAllTopFolders
                ? "Show fewer top items" : $"Show all {rows.Length} top items");
            more.Click += (_, _) =>
            {
                // The flag lives on the window, so it also applies the next time the panel is
                // rebuilt for another entry.
                showsAllTopFolders = !showsAllTopFolders;
                UpdateTopFolders();
            };
            TopFoldersPanel.Children.Add(more);
        }
    }

    /// <summary>
    /// "N0" formats the count with group separators, for example 12345 as 12,345 in an English
    /// culture.
    /// </summary>
    static string SummarizedFolderMessage(Entry entry) =>
        $"Aggregated folder · {entry.SummaryDescendantCount:N0} items\n" +
        "Individual files and folders are not retained in this summary.";

    // Exercises the live filter/sort/menu state paths.
    internal void VerifyFileTypes()
    {
        // Throwing at the first failure means later checks never run against state that a failed
        // step left behind.
        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("File Types: " + message);
        }
        // Flushes queued UI work, lays out the window and pumps the headless render timer twice,
        // so rows and bounds exist before they are read. This needs the Avalonia headless platform
        // to be running.
        void Draw()
        {
            Dispatcher.UIThread.RunJobs();
            UpdateLayout();
            Avalonia.Headless.AvaloniaHeadlessPlatform.ForceRenderTimerTick(2);
        }
        // A new GUID in the folder name gives the fixture a path unique to each run.
        var synthetic = new Entry("Type fixture", Path.Combine(Path.GetTempPath(),
            "delve-type-fixture-" + Guid.NewGuid().ToString("N")), true);
        // Creates 405 extensions, .t000 to .t404, with sizes falling from 405 to 1. That is five
        // more than the 400-row cap, so sorting before capping can be told apart from capping
        // before sorting.
        for (var i = 0; i < 405; i++) Node(synthetic, $"item.t{i:D3}", 405 - i);
        SetRoot(synthetic);
        Draw();
        Require(FileTypeRows().Length == 400 && FileTypeRows()[0].Extension == ".t000",
            "size sorting must precede the 400-type cap");
        Button TypeHeaderButton(string title) => TypesHeader.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetName(button) == $"Sort file types by {title}");
        // The header button is generated with the rows and reads the captured column,
        // so a click resorts at once rather than showing a stale opposite direction.
        TypeHeaderButton("Type").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Draw();
        Require(FileTypeRows()[0].Extension == ".t000", "type header starts with ascending names");
        TypeHeaderButton("Type").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Draw();
        // Sorted descending by name, the top 400 are .t404 down to .t005. Capping before a name
        // sort would instead keep .t000 through .t399.
        Require(FileTypeRows()[0].Extension == ".t404" && FileTypeRows()[^1].Extension == ".t005",
            "descending type sort must choose its own top 400");
        preferences.ShowTypeCount = true;
        preferences.TypeSort = "Count";
        preferences.TypeSortDescending = true;
        // A second .t404 file gives that extension two files against one for every other type, so
        // a count-descending sort must put it first. allFiles is rebuilt by hand because this node
        // is added after SetRoot.
        Node(synthetic, "second.t404", 1);
        allFiles = synthetic.Descendants().Where(entry => !entry.IsDirectory).ToArray();
        UpdateTypes();
        Draw();
        Require(FileTypeRows()[0].Extension == ".t404" && FileTypeRows()[0].Files.Length == 2,
            "file-count sort must use the group count");
        Require(TypesHeader.Children.Count == 4 && TypesHeader.GetVisualDescendants().OfType<Button>()
            .Any(button => AutomationProperties.GetName(button) == "Sort file types by Files"),
            "optional Files column has an accessible sortable header");
        // Headers share a grid with rows, so each enabled optional column needs its own cell.
        var headerFrames = TypesHeader.Children.Select(control => control.Bounds).ToArray();
        // Every header cell must have positive width. Each cell's right edge may pass the next
        // cell's left edge by at most one pixel of rounding.
        Require(headerFrames.All(frame => frame.Width > 0) &&
            headerFrames.Zip(headerFrames.Skip(1)).All(pair => pair.First.Right <= pair.Second.Left + 1),
            "optional type columns remain distinct in the inspector");
        preferences.HiddenExtensions = [".t404"];
        UpdateTypes();
        Require(FileTypeRows().All(row => row.Extension != ".t404"),
            "hidden file types stay out of the sorted result");
        // Only the hidden list and the count column are reset. The sort stays at Count descending
        // for the checks below.
        preferences.HiddenExtensions = [];
        preferences.ShowTypeCount = false;

        // File-type cleanup follows the displayed filtered/bounded group, not the raw group.
        var filtered = new Entry("Filtered fixture", synthetic.Path, true);
        var wanted = Node(filtered, "wanted.log", 1000, 100);
        Node(filtered, "other.log", 2000, 900);
        filtered.AllocatedBytes = 1000;
        SetRoot(filtered);
        demo = false;
        // Only wanted.log matches this filter. The single row must therefore total its 100 and
        // hold just that file, even though the raw .log group has two.
        includeTokens = DisplayFilter.Parse("wanted");
        UpdateTypes();
        Draw();
        var displayed = FileTypeRows().Single();
        Require(displayed.Bytes == 100 && displayed.Files.SequenceEqual([wanted]),
            "metric totals and captured targets use the same active filename filter");
        // The menu item is captured once from the only row and reused after the root changes.
        var add = TypesPanel.Children.OfType<Button>().Single().ContextMenu!.Items.OfType<MenuItem>()
            .Single(item => Equals(item.Header, "Add Files to Collector"));
        add.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Require(collector.Items.Count == 1 && collector.Items[0].Path == wanted.Path &&
            collector.TotalBytes == 100, "type cleanup stages only the displayed filtered files");
        // After the root is replaced, invoking the same captured item must stage nothing.
        SetRoot(synthetic);
        add.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        Require(collector.Items.Count == 0, "a stale type menu cannot stage entries from a replaced scan");

        // Mac's default 5/60 rows provide the same summary-first expansion path.
        var folders = new Entry("Top fixture", synthetic.Path, true);
        // Creates 65 folders sized 65 down to 1, more than the 60-row bound, so the expanded count
        // shows the cap at work.
        for (var i = 0; i < 65; i++)
            folders.Children.Add(new Entry($"Folder {i:D2}", Path.Combine(folders.Path, $"folder{i}"), true, folders)
            { Bytes = 65 - i });
        folders.Bytes = folders.Children.Sum(entry => entry.Bytes);
        SetRoot(folders);
        showsAllTopFolders = false;
        UpdateTopFolders();
        Draw();
        Require(TopFoldersPanel.Children.OfType<Button>().Count(button => button.Tag is Entry) == 5,
            "top items start with five rows");
        // This label exists only if rows.Length was capped at 60 rather than 65.
        TopFoldersPanel.Children.OfType<Button>().Single(button =>
            Equals(button.Content, "Show all 60")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Draw();
        Require(TopFoldersPanel.Children.OfType<Button>().Count(button => button.Tag is Entry) == 60,
            "Show all uses the same 60-item bound as Mac");
        TopFoldersPanel.Children.OfType<Button>().Single(button =>
            Equals(button.Content, "Show fewer")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Require(TopFoldersPanel.Children.OfType<Button>().Count(button => button.Tag is Entry) == 5,
            "Show fewer returns to five rows");

        // A filter may remove every folder. Top Files should still show matches rather than
        // claiming a drive root contains no top-level children.
        Node(folders, "wanted.txt", 20);
        // "wanted" matches no "Folder NN" name, so Rows(true) comes back empty. The method must
        // then switch to files, where wanted.txt is the only match.
        includeTokens = DisplayFilter.Parse("wanted");
        UpdateTopFolders();
        Require(TopFoldersExpander.Header as string == "Top Files"
            && TopFoldersPanel.Children.OfType<Button>().Single().Tag is Entry row
            && row.Name == "wanted.txt", "filtered-out folders fall back to matching top files");
        Console.WriteLine("PASS: file-type sorting before 400 cap, optional count, filtered cleanup targets, stale menus, and top-items show all/fewer.");
    }
}
