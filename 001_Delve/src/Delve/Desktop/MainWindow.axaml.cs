using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System.Linq;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Interactivity;

namespace Delve.Desktop
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds one file-table column header as a grid holding the sort button, a move grip on
        /// the left edge and a resize handle on the right edge. Each handle keeps its drag state in
        /// locals that only its own closures capture, so every header tracks its drags separately.
        /// </summary>
        private Control BuildCustomizableHeader(string key, string label, Button sort)
        {
            var header = new Grid { Tag = key, ContextMenu = BuildFileColumnMenu(key) };
            sort.Margin = new Thickness(8, 0, 6, 0);
            header.Children.Add(sort);
            var grip = new Border
            {
                Name = "ColumnMoveHandle",
                Tag = key,
                Width = 8,
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeAll),
                Child = new TextBlock { Text = "⋮", FontSize = 11, Opacity = 0.45,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center }
            };
            Avalonia.Automation.AutomationProperties.SetName(grip, $"Move {label} column");
            ToolTip.SetTip(grip, "Drag to move column. Right-click for column options.");
            // Set only by a left-button press on the grip, and cleared on release or lost capture,
            // so a release that did not start on this grip is ignored.
            bool moving = false;
            grip.PointerPressed += (_,e) =>
            {
                // Only the left button starts a move, so a right-click still reaches the header's
                // column menu.
                if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
                moving = true;
                // Capturing the pointer sends the release to the grip even when the drop lands
                // over another column.
                e.Pointer.Capture(grip);
                e.Handled = true;
            };
            grip.PointerReleased += (_,e) =>
            {
                if (!moving) return;
                moving = false;
                e.Pointer.Capture(null);
                e.Handled = true;
                var columns = FileHeader.Children.OfType<Control>().ToArray();
                var position = e.GetPosition(FileHeader);
                // The drop slot is the first column whose right edge is at or past the pointer.
                // With right edges 100, 250 and 400, a drop at X=260 gives index 2.
                int target = Array.FindIndex(columns,
                    column => position.X <= column.Bounds.Right);
                // A drop beyond the last column's right edge finds nothing and gives -1, so it
                // goes to the last slot. With the edges above, X=500 becomes index 2.
                if (target < 0) target = columns.Length - 1;
                // MoveFileColumn takes a signed offset, not an absolute slot, so the key's current
                // place in VisibleColumns is subtracted. Moving from 0 to 2 passes +2, and moving
                // from 2 to 0 passes -2.
                int current = VisibleColumns.Select(column => column.Key).ToList().IndexOf(key);
                MoveFileColumn(key, target - current);
            };
            grip.PointerCaptureLost += (_,_) => moving = false;
            header.Children.Add(grip);

            var resize = new Border
            {
                Name = "ColumnResizeHandle",
                Tag = key,
                Width = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.SizeWestEast),
                Child = new Border { Width = 1, Height = 13,
                    Background = new SolidColorBrush(
                        Avalonia.Media.Color.Parse("#40888888")),
                    VerticalAlignment = VerticalAlignment.Center }
            };
            Avalonia.Automation.AutomationProperties.SetName(resize, $"Resize {label} column");
            ToolTip.SetTip(resize, "Drag to resize column");
            bool resizing = false;
            // The pointer X and header width are stored at press, so each move computes from the
            // drag's start and does not add up small steps. Width 120, start 300 and pointer 340
            // give 160.
            double start = 0, width = 0;
            resize.PointerPressed += (_,e) =>
            {
                if (!e.GetCurrentPoint(resize).Properties.IsLeftButtonPressed) return;
                resizing = true;
                start = e.GetPosition(FileHeader).X;
                width = header.Bounds.Width;
                e.Pointer.Capture(resize);
                e.Handled = true;
            };
            resize.PointerMoved += (_,e) =>
            {
                if (!resizing) return;
                // The width is applied live on every move, while the table state is saved only
                // when the drag ends.
                SetFileColumnWidth(key, width + e.GetPosition(FileHeader).X - start, false);
                e.Handled = true;
            };
            resize.PointerReleased += (_,e) =>
            {
                if (!resizing) return;
                resizing = false;
                e.Pointer.Capture(null);
                SaveFileTableState();
                e.Handled = true;
            };
            // An interrupted drag still saves the width reached so far. After a normal release,
            // resizing is already false, so the state is not saved twice.
            resize.PointerCaptureLost += (_,_) => { if (resizing) SaveFileTableState(); resizing=false; };
            header.Children.Add(resize);
            return header;
        }

        /// <summary>
        /// Returns the rows for the file-type list: per-extension totals, then hidden types
        /// removed, then sorted. The grouped totals are cached and rebuilt only when the file list
        /// or a filter token array is a different instance from the one last used. Hiding a type or
        /// changing the sort therefore reuses the cache.
        /// </summary>
        private FileTypeRow[] FileTypeRows()
        {
            // Hidden extensions are matched without regard to case, so ".JPG" in preferences also
            // hides ".jpg".
            var hidden  = new HashSet<string>(preferences.HiddenExtensions,StringComparer.OrdinalIgnoreCase);
            // The token arrays are compared by reference, so a new array with the same tokens
            // still forces a rebuild.
            if (typeCacheSource != allFiles || typeCacheInclude != includeTokens ||
                typeCacheExclude != excludeTokens)
            {
                // With no filters and an index built from the same file list, the precomputed
                // per-type totals are reused; otherwise files are grouped here by the same key
                // (".jpg", or "" for none), so hidden types, colours and the highlight match both.
                typeCache = includeTokens.Length == 0 && excludeTokens.Length == 0 && scanIndex is {} index && index.Files == allFiles
                    ? index.FileTypes.Select(type => ToRow(type.Extension, type.Count, type.Bytes, type.AllocatedBytes, type.BlockType)).ToArray()
                    : allFiles.Where(MatchesFilter)
                        .GroupBy(e=>e.Extension)
                        .Select(group => ToRow(group.Key, group.LongCount(),
                            group.Sum(file => file.Bytes),
                            group.Select(file => file.AllocatedBytes).Nullable().Sum(),
                            group.GroupBy(file => file.BlockType).OrderByDescending(blockType => blockType.LongCount()).First().Key))
                        .ToArray();
                // The inputs are recorded only after typeCache is assigned, so the next call
                // compares against the inputs this cache was built from.
                typeCacheSource=allFiles;
                typeCacheInclude=includeTokens;
                typeCacheExclude=excludeTokens;
            }
            // Hidden types are removed after caching, so toggling one needs no regrouping.
            var filtered = typeCache!.Where(g=>!hidden.Contains(g.Extension));
            // "Type" sorts by extension name and "Count" by file count. Any other key, "Size"
            // included, sorts by bytes.
            var ordered = preferences.TypeSort switch
            {
                "Type" => preferences.TypeSortDescending
                    ? filtered.OrderByDescending(g=>g.Extension,StringComparer.OrdinalIgnoreCase)
                    : filtered.OrderBy(g=>g.Extension,StringComparer.OrdinalIgnoreCase),
                "Count" => preferences.TypeSortDescending ? filtered.OrderByDescending(g=>g.Count) : filtered.OrderBy(g=>g.Count),
                _ => preferences.TypeSortDescending ? filtered.OrderByDescending(g=>g.Bytes) : filtered.OrderBy(g=>g.Bytes)
            };
            // Bound only rendering; sorting considers every file type.
            return ordered.ThenBy(g=>g.Extension,StringComparer.OrdinalIgnoreCase).Take(400).ToArray();
        }

        /// <summary>
        /// Rebuilds the type header and every row from scratch. A row click changes the highlight
        /// and then calls this method again, so no row keeps state across updates.
        /// </summary>
        private void UpdateTypes()
        {
            InitializeTypeColumns();
            TypesPanel.Children.Clear();
            BuildTypeHeader();
            // The header is built before this check, so the column headers still show when there
            // is no scan result.
            if(root==null)return;
            // The root is read once into a local, so every row of this rebuild computes its share
            // against the same total.
            var snapshotRoot=root;
            var rows=FileTypeRows();
            foreach(var group in rows)
            {
                var c = MapControl.ColorFor(group.Extension);
                var name = group.Extension.Length == 0 ? "No extension" : group.Extension;
                // Share is the type's bytes over the root's metric total, guarded against zero.
                // 250 MB of 1,000 MB gives 0.25, shown as "25.0%".
                var share = snapshotRoot.MetricBytes > 0
                    ? (double)group.Bytes / snapshotRoot.MetricBytes : 0;
                var content = new Grid { Name = "FileTypeRowGrid", ColumnDefinitions = TypeColumnDefinitions(),
                    Width=EffectiveTypeColumnWidths().Sum() };
                int columnIndex = 0;
                // Cells are placed in VisibleTypeColumns order, the same order BuildTypeHeader
                // uses, so each cell sits under its header.
                foreach (var column in VisibleTypeColumns)
                {
                    Control cell;
                    if (column.Key == "Type")
                    {
                        var kind = new Grid { ColumnDefinitions = new ColumnDefinitions("14,*") };
                        kind.VerticalAlignment = VerticalAlignment.Center;
                        kind.Children.Add(new Border
                        {
                            Width = 7, Height = 7, CornerRadius = new CornerRadius(2),
                            Background = new SolidColorBrush(c), VerticalAlignment = VerticalAlignment.Center
                        });
                        var extension = new TextBlock
                        {
                            Text = name, TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(extension, 1);
                        kind.Children.Add(extension);
                        cell = kind;
                    }
                    else if (column.Key == "Share")
                    {
                        var shareStack = new StackPanel { Spacing = 3, Margin = new Thickness(0, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
                        shareStack.Children.Add(new TextBlock
                        {
                            Text = $"{share * 100:0.0}%", FontSize = 11,
                            Opacity = .7, TextAlignment = TextAlignment.Right
                        });
                        shareStack.Children.Add(new ColorShareBar
                        {
                            Fraction = share, Height = 3, Tint = c
                        });
                        cell = shareStack;
                    }
                    else
                    {
                        // Any key other than "Count" or "Percent" falls through to formatted
                        // bytes.
                        var value = column.Key switch
                        {
                            "Count" => group.Files.Length.ToString("N0"),
                            "Percent" => $"{share * 100:0.0} %",
                            _ => Delve.Core.Format.Bytes(group.Bytes)
                        };
                        cell = new TextBlock
                        {
                            Text = value, FontSize = 11, TextAlignment = TextAlignment.Right,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Margin = new Thickness(0, 0, 6, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Opacity = column.Key == "Size" ? 1 : .7
                        };
                    }
                    cell.Tag = column.Key;
                    Grid.SetColumn(cell, columnIndex++);
                    content.Children.Add(cell);
                }
                // The row is tinted when its extension is the highlighted one. The row object
                // itself is stored in Tag.
                var row = new Button
                {
                    Tag=group,Content=content,Padding=new Thickness(4,5),
                    BorderThickness=new Thickness(0),
                    Background=highlightedExtension==group.Extension
                        ? new SolidColorBrush(Avalonia.Media.Color.Parse("#402870E0"))
                        : Brushes.Transparent,
                    HorizontalAlignment=HorizontalAlignment.Stretch,
                    HorizontalContentAlignment=HorizontalAlignment.Stretch
                };
                Avalonia.Automation.AutomationProperties.SetName(
                    row,$"Highlight {group.Extension}, {group.Files.Length:N0} files, {Delve.Core.Format.Bytes(group.Bytes)}, {share*100:0.0}%");
                ToolTip.SetTip(row, name);
                row.Click+=(_,_)=>{
                    // Clicking the highlighted type again clears the highlight. The choice is
                    // saved, the panel rebuilt and the map transition started.
                    highlightedExtension=highlightedExtension==group.Extension?null:group.Extension;SaveState();UpdateTypes();MapControl.BeginHighlightTransition();
                };
                // Each row gets its own context menu.
                var typeMenu = new ContextMenu();
                var reveal = new MenuItem { Header="Show First in Explorer" };
                reveal.Click+=(_,_)=>RevealIndices(group.Files.Select(f=>f.Index).ToArray());
                var collect=new MenuItem{Header="Add Files to Collector"};collect.Click+=(_,_)=>CollectIndices(group.Files.Select(f=>f.Index).ToArray());
                var recycle=new MenuItem{Header="Move Files to Recycle Bin…"};recycle.Click+=async(_,_)=>await ConfirmRecycleIndices(group.Files.Select(f=>f.Index).ToArray(),group.Extension);
                typeMenu.Items.Add(reveal);typeMenu.Items.Add(collect);typeMenu.Items.Add(recycle);
                // Visibility is decided each time the menu opens, because the scan folder's
                // existence and activeWork can change after the row was built. Recycling also
                // needs AllowFileOperations.
                typeMenu.Opening+=(_,_)=>{
                    bool ok=preferences.AllowReveal&&System.IO.Directory.Exists(scanRoot)&&!activeWork;
                    reveal.IsVisible=collect.IsVisible=ok;recycle.IsVisible=ok&&preferences.AllowFileOperations;
                };
                row.ContextMenu=typeMenu;
                TypesPanel.Children.Add(row);
            }
            // An empty list shows the summarized-folder message when the current item is
            // summarized, and the filter message otherwise.
            if(rows.Length==0)TypesPanel.Children.Add(new TextBlock{Text=current?.IsSummarized==true?SummarizedFolderMessage(current):"No file types match the current filters.",Opacity=.65,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6,12)});
            ApplyTypeColumnWidths();
        }

        /// <summary>
        /// Rebuilds the type-list header with one sort button per visible column, using the same
        /// column definitions as the rows. The active sort column shows an arrow for its direction.
        /// </summary>
        private void BuildTypeHeader()
        {
            TypesHeader.Children.Clear();
            TypesHeader.ColumnDefinitions = TypeColumnDefinitions();
            int columnIndex = 0;
            foreach (var column in VisibleTypeColumns)
            {
                // When the root measures allocated size, the Size column is titled "On Disk". That
                // title is also used in the button's accessible name.
                var title = column.Key == "Size" && root?.UsesAllocatedMetric == true
                    ? "On Disk" : column.Label;
                var button=new Button { Content=title + (preferences.TypeSort==column.Key?(preferences.TypeSortDescending?" ↓":" ↑"):""), FontSize=11, Padding=new Thickness(4,0), Background=Brushes.Transparent, BorderThickness=new Thickness(0), HorizontalAlignment=HorizontalAlignment.Stretch, HorizontalContentAlignment=column.Key=="Type"?HorizontalAlignment.Left:HorizontalAlignment.Right };
                Avalonia.Automation.AutomationProperties.SetName(button,$"Sort file types by {title}");
                // Clicking the active column flips its direction. A newly chosen column starts
                // descending, except "Type", which starts ascending. With Count descending,
                // clicking Count switches to ascending, and clicking Type gives Type ascending.
                button.Click+=(_,_)=>{ preferences.TypeSortDescending=preferences.TypeSort==column.Key?!preferences.TypeSortDescending:column.Key!="Type";preferences.TypeSort=column.Key;SavePreferences();UpdateTypes(); };
                var header = BuildTypeColumnHeader(column.Key, title, button);
                Grid.SetColumn(header, columnIndex++);
                TypesHeader.Children.Add(header);
            }
            // The header-wide menu is built with a null key, unlike the per-column menus.
            TypesHeader.ContextMenu = BuildTypeColumnMenu(null);
        }
    }
}
