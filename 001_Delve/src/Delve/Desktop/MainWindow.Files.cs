/*
 * Builds the file table's rows, its right-click menus for a selected entry and for column headers,
 * and keeps column order, visibility, widths and sort in step with a preference set for each table
 * mode. EnsureFileTableMode loads the set for the current mode into sortColumn, optionalColumns
 * and fileColumnOrder, and SaveFileTableState writes those fields back and persists them. Widths
 * flow from PreferredFileColumnWidth through EffectiveFileColumnWidths into new rows and into live
 * grids, which ApplyFileColumnWidths finds by the "FileRowGrid" name. Order and visibility changes
 * rebuild rows through UpdateFiles, while width changes patch the existing grids in place.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;

namespace Delve.Desktop;

public partial class MainWindow
{
    #region File Tree, Rows, and Columns


    /// <summary>
    /// Produces one grid per row with one cell per visible column, in VisibleColumns order. The
    /// Name cell is a nested grid holding an expander, a glyph, the label and an optional badge;
    /// every other column is a single text cell.
    /// </summary>
    Control BuildFileRow(FileBrowserRow row)
    {
        // ApplyFileColumnWidths looks rows up by this name, and the width equals the summed column
        // widths so rows line up with the header.
        var grid = new Grid
        {
            Name = "FileRowGrid",
            ColumnDefinitions = FileColumnDefinitions(),
            Width = EffectiveFileColumnWidths().Sum(),
            HorizontalAlignment = HorizontalAlignment.Left,
            MinHeight = 20
        };
        int column = 0;
        foreach (var spec in VisibleColumns)
        {
            Control cell;
            if (spec.Key == "Name")
            {
                // Indentation stops growing at depth 12: depth 3 gives a 36 px left margin, and
                // depth 20 still gives 144 px.
                var nameGrid = new Grid { ColumnDefinitions = new("14,18,*,Auto"), Margin = new(Math.Min(row.Depth, 12) * 12, 0, 0, 0) };
                var expander = new Button
                {
                    Content = row.Expanded ? "⌄" : "›",
                    IsVisible = row.Entry.IsDirectory,
                    Padding = new(0),
                    MinHeight = 0,
                    Width = 14,
                    Height = 20,
                    Background = Brushes.Transparent,
                    BorderThickness = new(0)
                };
                AutomationProperties.SetName(expander, $"{(row.Expanded ? "Collapse" : "Expand")} {row.Entry.Name}");
                expander.Click += (_, e) =>
                {
                    // Add returns false when the folder is already expanded, so the same click
                    // removes it instead. Marking the event handled keeps the click from bubbling
                    // up to the row.
                    if (!expandedFolders.Add(row.Entry)) expandedFolders.Remove(row.Entry);
                    UpdateFiles();
                    e.Handled = true;
                };
                nameGrid.Children.Add(expander);
                var glyph = new PathIcon
                {
                    Data = Geometry.Parse(row.Entry.IsDirectory
                        ? WorkspaceIcons.Folder
                        : FileGlyph),
                    Width = 13,
                    Height = 13,
                    Foreground = new SolidColorBrush(
                        row.Entry.IsDirectory ? Color.Parse("#C8A24A") : MapControl.ColorFor(row.Entry.Extension)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(glyph, 1); nameGrid.Children.Add(glyph);
                var label = new TextBlock { Name = "FileRowName", Text = row.Entry.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(label, 2); nameGrid.Children.Add(label);
                if (row.Entry.IsSummarized)
                {
                    var badge = new TextBlock { Text = "Summary", FontSize = 10, Opacity = .65, Margin = new(5, 0), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(badge, 3); nameGrid.Children.Add(badge);
                    // Screen readers hear the hidden item count that the badge stands for.
                    AutomationProperties.SetName(nameGrid, $"{row.Entry.Name}, {row.Entry.SummaryDescendantCount:N0} items summarized");
                }
                cell = nameGrid;
            }
            else
            {
                // Any key not listed, such as "Share", falls to the last arm: the entry's share of
                // the root total, or 0 when the root is empty. For example, 250 of 1000 metric
                // bytes shows "25.0%".
                string value = spec.Key switch
                {
                    "Type" => row.Entry.Extension,
                    "Size" => row.Entry.Size,
                    "OnDisk" => row.Entry.AllocatedBytes is null ? "—" : row.Entry.OnDiskSize,
                    "Count" => row.Entry.FileCount.ToString("N0"),
                    "Modified" => row.Entry.ModifiedUtc?.ToLocalTime().ToString("d") ?? "—",
                    "Path" => row.Entry.Path,
                    "ParentShare" => $"{ParentShare(row.Entry) * 100:0.0}%",
                    _ => $"{(root.MetricBytes > 0 ? row.Entry.MetricBytes * 100d / root.MetricBytes : 0):0.0}%"
                };
                cell = new TextBlock
                {
                    Text = value,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = spec.Key is "Type" or "Path" ? TextAlignment.Left : TextAlignment.Right,
                    Margin = new(4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Opacity = spec.Key == "Share" ? .65 : 1
                };
            }
            // The Tag records which column key this cell shows.
            cell.Tag = spec.Key;
            Grid.SetColumn(cell, column++); grid.Children.Add(cell);
        }
        ToolTip.SetTip(grid, row.Entry.Path + (row.Entry.IsSummarized ? $"\n{row.Entry.SummaryDescendantCount:N0} items summarized; sizes included in this folder." : ""));
        return grid;
    }

    /// <summary>
    /// Items are rebuilt on every opening, so enabled states reflect the current demo flag,
    /// preferences and history position. The target and the scan are captured when the menu opens.
    /// </summary>
    ContextMenu BuildSelectionMenu()
    {
        var menu = new ContextMenu();
        menu.Opening += (_, e) =>
        {
            // The menu acts on the selection it opened for; with nothing selected it stays shut.
            if (selected is not { } target || root is not { } scan)
            {
                e.Cancel = true;
                return;
            }
            menu.Items.Clear();
            void Add(string header, Action action, bool enabled = true)
            {
                var menuItem = new MenuItem
                {
                    Header = header,
                    IsEnabled = enabled
                };
                // A click rechecks cleanup and the scan: a menu left open from a replaced scan,
                // or during cleanup, neither selects nor stages its target.
                menuItem.Click += (_, _) => { if (!cleanupBusy && root == scan) action(); };
                menu.Items.Add(menuItem);
            }
            Add("Zoom into Folder", () => Navigate(target), target.IsDirectory);
            // These handlers act on the current selection, so the target is selected first.
            Add("Reveal in File Explorer", () => { Select(target); RevealSelected(this, new()); }, !demo);
            Add("Copy Path", () => { Select(target); CopySelected(this, new()); });
            Add("Open with Default Application", () => { Select(target); OpenSelected(); }, !demo);
            Add("Add to Collector", () => { Select(target); AddToCollector(target); }, !demo);
            Add("Move to Recycle Bin…", () => RecycleEntries([target]), !demo && preferences.AllowFileOperations);
            menu.Items.Add(new Separator());
            Add("Back", () => GoBack(this, new()), historyPosition > 0);
            Add("Forward", () => GoForward(this, new()), historyPosition < history.Count - 1);
            Add("Up One Level", () => GoUp(this, new()), current?.Parent is not null);
        };
        return menu;
    }


    /// <summary>
    /// Saved order comes first, then any known columns it lacks, in FileColumns order; Distinct
    /// drops repeats and unknown keys are filtered out. For example, a saved order of Size, Name
    /// with columns Name, Size, Type yields Size, Name, Type.
    /// </summary>
    IEnumerable<(string Key, string Title, string Width)> OrderedFileColumns
        => fileColumnOrder.Concat(FileColumns.Select(column => column.Key))
            .Distinct().Where(key => FileColumns.Any(column => column.Key == key))
            .Select(key => FileColumns.Single(column => column.Key == key));

    void InitializeFileColumns()
    {
        EnsureFileTableMode();
        FileHeader.HorizontalAlignment = HorizontalAlignment.Left;
        // The Name column can absorb spare width, so widths are recomputed whenever the content
        // area resizes.
        FileTableContent.SizeChanged += (_, _) => ApplyFileColumnWidths();
    }

    /// <summary>
    /// Returns early if the loaded set already matches the current mode. On a mode switch, the
    /// outgoing mode's state is saved before the new set overwrites the shared fields.
    /// </summary>
    void EnsureFileTableMode()
    {
        if (fileTablePreferences is not null && fileTableIsLargest == largest)
        {
            return;
        }
        if (fileTablePreferences is not null)
        {
            SaveFileTableState();
        }

        fileTableIsLargest = largest;
        fileTablePreferences = preferences.FileTable(largest);
        // A stored sort key that no longer names a column falls back to "OnDisk".
        sortColumn = FileColumns.Any(column => column.Key == fileTablePreferences.Sort)
            ? fileTablePreferences.Sort
            : "OnDisk";
        sortDescending = fileTablePreferences.SortDescending;
        optionalColumns.Clear();
        optionalColumns.UnionWith(fileTablePreferences.Columns.Where(key => FileColumns.Any(column => column.Key == key)));
        fileColumnOrder.Clear();
        // Appending every known key and then applying Distinct guarantees that each column appears
        // in the order exactly once, hidden ones included.
        fileColumnOrder.AddRange(fileTablePreferences.ColumnOrder.Concat(FileColumns.Select(column => column.Key))
            .Where(key => FileColumns.Any(column => column.Key == key)).Distinct());
    }

    void SaveFileTableState()
    {
        if (fileTablePreferences is null)
        {
            return;
        }

        // The live state is copied into the preference object before SavePreferences persists it.
        fileTablePreferences.Columns = [.. optionalColumns];
        fileTablePreferences.ColumnOrder = [.. fileColumnOrder];
        fileTablePreferences.Sort = sortColumn;
        fileTablePreferences.SortDescending = sortDescending;
        SavePreferences();
    }

    /// <summary>
    /// Gives the fraction of the parent's metric bytes. A root entry with bytes counts as 1, and a
    /// zero parent or a missing value gives 0. For example, 30 of 120 gives 0.25.
    /// </summary>
    static double ParentShare(Entry entry) => entry.Parent is { MetricBytes: > 0 } parent
        ? (double)entry.MetricBytes / parent.MetricBytes
        : entry.Parent is null && entry.MetricBytes > 0 ? 1 : 0;

    static double ClampFileColumnWidth(string key, double width)
    {
        // Limits: Name 140–1200, Path 100–1200, ParentShare 76–480, all others 44–480. A Size
        // width of 30 becomes 44.
        double minimum = key == "Name" ? 140 : key == "Path" ? 100 : key == "ParentShare" ? 76 : 44;
        return Math.Clamp(width, minimum, key == "Name" || key == "Path" ? 1200 : 480);
    }

    /// <summary>
    /// Uses a stored finite width after clamping it. Otherwise Name defaults to 200 and other
    /// columns parse their Width string with the invariant culture, so those strings must be plain
    /// numbers.
    /// </summary>
    double PreferredFileColumnWidth((string Key, string Title, string Width) column) =>
        fileTablePreferences.ColumnWidths.TryGetValue(column.Key, out var width) && double.IsFinite(width)
            ? ClampFileColumnWidth(column.Key, width)
            : column.Key == "Name" ? 200 : double.Parse(column.Width, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Only while the user has not set a Name width, Name takes whatever is left of the content
    /// width after a 32 px margin. For example, content 900 and preferred widths 200+100+100 give
    /// Name 668. It never shrinks below its preferred width.
    /// </summary>
    double[] EffectiveFileColumnWidths()
    {
        var columns = VisibleColumns.ToArray();
        var widths = columns.Select(PreferredFileColumnWidth).ToArray();
        int name = Array.FindIndex(columns, column => column.Key == "Name");
        if (name >= 0 && !fileTablePreferences.ColumnWidths.ContainsKey("Name"))
        {
            widths[name] += Math.Max(0, FileTableContent.Bounds.Width - 32 - widths.Sum());
        }
        return widths;
    }

    /// <summary>
    /// The invariant culture keeps the decimal point a dot, which the ColumnDefinitions parser
    /// needs.
    /// </summary>
    ColumnDefinitions FileColumnDefinitions()
        => new(string.Join(',', EffectiveFileColumnWidths()
            .Select(width => width.ToString(System.Globalization.CultureInfo.InvariantCulture))));

    void ApplyFileColumnWidths()
    {
        // MinWidth uses preferred widths without the Name stretch, plus the same 32 px margin.
        FileTableContent.MinWidth = VisibleColumns.Sum(PreferredFileColumnWidth) + 32;
        var widths = EffectiveFileColumnWidths();

        void Apply(Grid grid)
        {
            // Skips grids whose column count differs, such as rows built before a column was
            // toggled, until they are rebuilt.
            if (grid.ColumnDefinitions.Count != widths.Length)
            {
                return;
            }
            for (int column = 0; column < widths.Length; column++)
            {
                grid.ColumnDefinitions[column].Width = new(widths[column]);
            }
            grid.Width = widths.Sum();
        }

        Apply(FileHeader);
        foreach (var grid in Files.GetVisualDescendants().OfType<Grid>().Where(grid => grid.Name == "FileRowGrid"))
        {
            Apply(grid);
        }
    }

    /// <summary>
    /// Non-finite widths and unknown keys are ignored. Passing save as false updates the layout
    /// without persisting.
    /// </summary>
    void SetFileColumnWidth(string key, double width, bool save = true)
    {
        if (!double.IsFinite(width) || !FileColumns.Any(column => column.Key == key))
        {
            return;
        }
        fileTablePreferences.ColumnWidths[key] = ClampFileColumnWidth(key, width);
        ApplyFileColumnWidths();
        if (save)
        {
            SaveFileTableState();
        }
    }

    /// <summary>
    /// Positions are measured among visible columns, but the edit is made to the full order list,
    /// which also holds hidden keys.
    /// </summary>
    void MoveFileColumn(string key, int direction)
    {
        var columns = VisibleColumns.Select(column => column.Key).ToArray();
        int from = Array.IndexOf(columns, key);
        if (from < 0)
        {
            return;
        }
        int to = Math.Clamp(from + direction, 0, columns.Length - 1);
        if (from == to)
        {
            return;
        }
        // The insert index is read before removal. With order A,B,C, moving A right gives index 1,
        // then B,C, then B,A,C. Moving C left gives index 1, then A,B, then A,C,B.
        int insert = fileColumnOrder.IndexOf(columns[to]);
        fileColumnOrder.Remove(key);
        fileColumnOrder.Insert(insert, key);
        SaveFileTableState();
        RefreshFileColumnRows();
    }

    void RefreshFileColumnRows()
    {
        // The offset is captured before rows are rebuilt and restored at Loaded priority, after
        // layout, on the ScrollViewer found here, so the list does not jump.
        var scroll = Files.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        var offset = scroll?.Offset;
        UpdateFiles();
        if (scroll is not null && offset is not null)
        {
            Dispatcher.UIThread.Post(() => scroll.Offset = offset.Value, DispatcherPriority.Loaded);
        }
    }
    /// <summary>
    /// With a key, adds move, resize and reset items for that column. Every call also lists the
    /// five optional columns, with check marks reflecting their state when the menu was built.
    /// </summary>
    ContextMenu BuildFileColumnMenu(string key = null)
    {
        var menu = new ContextMenu();
        if (key is not null)
        {
            int index = VisibleColumns.Select(column => column.Key).ToList().IndexOf(key);
            void Add(string title, Action action, bool enabled)
            {
                var item = new MenuItem { Header = title, IsEnabled = enabled };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }
            Add("Move Column Left", () => MoveFileColumn(key, -1), index > 0);
            Add("Move Column Right", () => MoveFileColumn(key, 1), index < VisibleColumns.Count() - 1);
            // Steps 24 px from the preferred width, not the stretched one. For Name this stores a
            // width and ends the stretch; for example, 200 becomes 176, and the clamp stops it at
            // 140.
            Add("Narrow Column", () => SetFileColumnWidth(key, PreferredFileColumnWidth(OrderedFileColumns.Single(column => column.Key == key)) - 24), true);
            Add("Widen Column", () => SetFileColumnWidth(key, PreferredFileColumnWidth(OrderedFileColumns.Single(column => column.Key == key)) + 24), true);
            Add("Reset Column Width", () =>
            {
                // Removing the stored width restores the default, and for Name the stretch as
                // well.
                fileTablePreferences.ColumnWidths.Remove(key);
                ApplyFileColumnWidths();
                SaveFileTableState();
            }, true);
            menu.Items.Add(new Separator());
        }
        foreach (var column in FileColumns.Where(column => column.Key is "Type" or "ParentShare" or "Count" or "Modified" or "Path"))
        {
            var item = new MenuItem { Header = (optionalColumns.Contains(column.Key) ? "✓ " : "") + column.Title };
            item.Click += (_, _) =>
            {
                // Add fails when the column is already shown, so the click hides it. The header is
                // rebuilt before the rows so both have matching column counts.
                if (!optionalColumns.Add(column.Key))
                {
                    optionalColumns.Remove(column.Key);
                }
                UpdateFileHeader();
                UpdateFiles();
                SaveFileTableState();
            };
            menu.Items.Add(item);
        }
        return menu;
    }

    #endregion
}
