/*
 * Wires up the main window's file-type table and its preferences: sorting by column header, a
 * dialog for hiding extensions, entry buttons, a per-column context menu, and drag handles for
 * reordering and resizing columns. Every handler edits the shared preferences object, persists it
 * with SavePreferences, and then redraws through UpdateTypes or ApplyTypeColumnWidths. Column
 * order and widths are read from VisibleTypeColumns, TypeColumnDefaults and
 * EffectiveTypeColumnWidths. Changes to them go through MoveTypeColumn and SetTypeColumnWidth.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Delve.Core;
using Brushes = Avalonia.Media.Brushes;
using ContextMenu = Avalonia.Controls.ContextMenu;
using MenuItem = Avalonia.Controls.MenuItem;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Orientation = Avalonia.Layout.Orientation;

namespace Delve.Desktop;

public partial class MainWindow
{
    private void SortTypesOnClick(Button button, (string Key, string Label, double Width) column)
    {
        button.Click += (_, _) =>
        {
            // Direction is computed before TypeSort is overwritten, because it compares against
            // the previous key. Clicking the current column flips direction, while a new column
            // starts descending, except "Type", which starts ascending.
            preferences.TypeSortDescending = preferences.TypeSort == column.Key ? !preferences.TypeSortDescending : column.Key != "Type";
            preferences.TypeSort = column.Key;
            SavePreferences();
            UpdateTypes();
        };
    }

    private async Task ShowHiddenTypesDialog(string[] options)
    {
        // This is a working copy that ignores case, so ".JPG" and ".jpg" count as one entry, and
        // null stored preferences start it empty.
        var hidden = new HashSet<string>(preferences.HiddenExtensions ?? [], StringComparer.OrdinalIgnoreCase);
        var search = new TextBox { Watermark = "Search" };
        var list = new StackPanel();
        var dialog = new Window { Title = "Hidden file types", Width = 360, Height = 480 };

        // A null or empty search matches every option, because every string contains "".
        string[] Matching() => options.Where(extension => extension.Contains(search.Text ?? "", StringComparison.OrdinalIgnoreCase)).ToArray();

        void Save()
        {
            // Every change is written straight away in sorted order, so closing the dialog needs
            // no extra save and nothing can be undone by cancelling.
            preferences.HiddenExtensions = hidden.Order(StringComparer.OrdinalIgnoreCase).ToArray();
            SavePreferences();
            UpdateTypes();
        }

        void Refresh()
        {
            list.Children.Clear();
            foreach (var extension in Matching())
            {
                // A tick means the extension is shown, and the empty extension gets a readable
                // label. IsChecked is set before the handler is attached, so rebuilding the list
                // never triggers Save.
                var check = new CheckBox { Content = extension.Length == 0 ? "No extension" : extension, IsChecked = !hidden.Contains(extension) };
                check.IsCheckedChanged += (_, _) =>
                {
                    if (check.IsChecked == true) hidden.Remove(extension);
                    else hidden.Add(extension);
                    Save();
                };
                list.Children.Add(check);
            }
        }

        search.TextChanged += (_, _) => Refresh();
        var showAll = new Button { Content = "Show all" };
        showAll.Click += (_, _) =>
        {
            // Only the extensions matching the current search are affected. Refresh is needed
            // because the existing checkboxes were not toggled one by one.
            foreach (var extension in Matching()) hidden.Remove(extension);
            Save();
            Refresh();
        };
        var hideAll = new Button { Content = "Hide all" };
        hideAll.Click += (_, _) =>
        {
            // UnionWith ignores extensions that are already hidden, so repeated clicks add no
            // duplicates.
            hidden.UnionWith(Matching());
            Save();
            Refresh();
        };
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => dialog.Close();

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { showAll, hideAll, close },
        };
        // The scroll viewer is added last with no dock, so it fills the space left between the
        // search box and the button row.
        DockPanel.SetDock(search, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        dialog.Content = new DockPanel
        {
            Margin = new Thickness(12),
            Children = { search, buttons, new ScrollViewer { Content = list } },
        };

        // The list is filled before the dialog opens, and the await returns only after the user
        // closes it.
        Refresh();
        await dialog.ShowDialog(this);
    }

    private void AddEntryButtons(Panel panel, IEnumerable<Entry> entries)
    {
        foreach (var entry in entries)
        {
            var button = new Button { Content = entry.Name };
            button.Click += (_, _) => Select(entry);
            // Click selects the entry, while a tap on a directory also navigates into it.
            button.Tapped += (_, _) =>
            {
                if (entry.IsDirectory) Navigate(entry);
            };
            button.PointerPressed += (_, e) =>
            {
                // A right-button press selects the entry too.
                if (e.GetCurrentPoint(button).Properties.IsRightButtonPressed) Select(entry);
            };
            panel.Children.Add(button);
        }
    }

    private ContextMenu CreateTypeColumnMenu(string key)
    {
        var menu = new ContextMenu();
        void AddItem(string label, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = label, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        double CurrentWidth()
        {
            // A visible column uses its effective width at its visible index. A hidden column
            // falls back to its default width.
            var index = VisibleTypeColumns.Select(column => column.Key).ToList().IndexOf(key);
            return index < 0 ? TypeColumnDefaults.Single(column => column.Key == key).Width : EffectiveTypeColumnWidths()[index];
        }
        // The Icon column cannot be moved. Narrower and Wider change the current width by 20 per
        // click.
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnMoveLeft"), () => MoveTypeColumn(key, -1), key != "Icon");
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnMoveRight"), () => MoveTypeColumn(key, 1), key != "Icon");
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnNarrower"), () => SetTypeColumnWidth(key, CurrentWidth() - 20, true));
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnWider"), () => SetTypeColumnWidth(key, CurrentWidth() + 20, true));
        // Resetting removes the stored width so the column falls back to its default.
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnReset"), () => { preferences.TypeColumnWidths.Remove(key); ApplyTypeColumnWidths(); SavePreferences(); });
        // Each toggle is offered only from the menu of the column that comes before the one it shows.
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnShowPercent"), () => { preferences.ShowTypePercent = !preferences.ShowTypePercent; SavePreferences(); UpdateTypes(); }, key == "Count");
        AddItem(Strings.Get(preferences.PreferredLanguage, "ColumnShowCount"), () => { preferences.ShowTypeCount = !preferences.ShowTypeCount; SavePreferences(); UpdateTypes(); }, key == "Size");
        return menu;
    }

    private void DragTypeColumnHeader(string key, Grid header, Border grip)
    {
        var moving = false;
        // An 18-wide transparent strip on the header's right edge, drawn above the header content,
        // acts as the resize handle.
        var resize = new Border
        {
            Background = Brushes.Transparent,
            Width = 18,
            HorizontalAlignment = HorizontalAlignment.Right,
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
            ZIndex = 1,
        };
        ToolTip.SetTip(resize, Strings.Get(preferences.PreferredLanguage, "ColumnDragTip"));
        header.Children.Add(resize);
        grip.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            moving = true;
            // Capturing the pointer keeps the release event on the grip even if the pointer ends
            // outside it.
            args.Pointer.Capture(grip);
            args.Handled = true;
        };
        grip.PointerReleased += (_, args) =>
        {
            if (!moving) return;
            moving = false;
            args.Pointer.Capture(null);
            args.Handled = true;
            var position = args.GetPosition(TypesHeader).X;
            // The drop slot is the first header child whose right edge is at or beyond the
            // pointer, and a drop past all of them means the last slot. For example, a column at
            // index 1 dropped over index 3 calls MoveTypeColumn with an offset of 2.
            var target = Array.FindIndex(TypesHeader.Children.ToArray(), column => position <= column.Bounds.Right);
            if (target < 0) target = TypesHeader.Children.Count - 1;
            var source = VisibleTypeColumns.Select(column => column.Key).ToList().IndexOf(key);
            MoveTypeColumn(key, target - source);
        };
        // A lost capture ends the move without reordering anything.
        grip.PointerCaptureLost += (_, _) => moving = false;

        var resizing = false;
        var start = 0.0;
        var width = 0.0;
        resize.PointerPressed += (_, args) =>
        {
            if (!args.GetCurrentPoint(resize).Properties.IsLeftButtonPressed) return;
            resizing = true;
            start = args.GetPosition(TypesHeader).X;
            // The start X and width are recorded once at the press, so each move sets an absolute
            // width: width 120, start 300 and pointer 340 give 160.
            width = header.Bounds.Width;
            args.Pointer.Capture(resize);
            args.Handled = true;
        };
        resize.PointerMoved += (_, args) =>
        {
            if (resizing)
            {
                SetTypeColumnWidth(key, width + args.GetPosition(TypesHeader).X - start, false);
                args.Handled = true;
            }
        };
        resize.PointerReleased += (_, args) =>
        {
            if (!resizing) return;
            resizing = false;
            args.Pointer.Capture(null);
            // Preferences are saved once when the resize ends, not on every move.
            SavePreferences();
            args.Handled = true;
        };
        resize.PointerCaptureLost += (_, _) =>
        {
            // If capture is lost mid-resize, the width already applied is still saved.
            if (resizing) SavePreferences();
            resizing = false;
        };
    }
}
