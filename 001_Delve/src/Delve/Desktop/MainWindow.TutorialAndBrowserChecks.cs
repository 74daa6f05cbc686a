/*
 * Opens the selected item through the operating system shell and runs an in-window guided tour.
 * The tour temporarily turns off focus mode and shows the sidebar, then restores both when it
 * ends. A verification routine builds synthetic Entry trees and drives the window through
 * selection, filtering, context menus, keyboard and mouse input, sorting, pane sizing and a
 * license state, asserting each outcome with Check. The tutorialTour field allows only one tour at
 * a time. The verification sets demo, which makes OpenSelected do nothing, so the fixture paths
 * are never launched. The license it installs last is the same field ShowTutorial reads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia;
using Delve.Core;

namespace Delve.Desktop
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts selected.Path with UseShellExecute so the operating system picks the associated
        /// application or folder view. It does nothing without a selection or in demo mode. Only
        /// IOException and Win32Exception are turned into a status message; any other exception
        /// propagates to the caller.
        /// </summary>
        private void OpenSelected()
        {
            if (selected == null || demo) return;
            try
            {
                Process.Start(new ProcessStartInfo(selected.Path) { UseShellExecute = true });
            }
            catch (Exception error) when (error is IOException || error is System.ComponentModel.Win32Exception)
            {
                Status.Text = "Could not open this item. It may have moved or been removed.";
            }
        }
        /// <summary>
        /// Null whenever no tour is showing, because the tour's completion callback clears the
        /// field.
        /// </summary>
        internal TutorialTour? ActiveTutorial => tutorialTour;

        internal void ShowTutorial()
        {
            // A locked license blocks the tour entirely, and an open tour is only refocused, so at
            // most one tour is ever on AppSurface.
            if (license.IsLocked) return;
            if (tutorialTour != null)
            {
                tutorialTour.Focus();
                return;
            }
            // Captures focus mode, sidebar visibility and the focused element before changing
            // them, so the completion callback can put each one back exactly.
            bool wasFocused = focusMode;
            bool sidebarVisible = Sidebar.IsVisible;
            IInputElement? previousFocus = FocusManager?.GetFocusedElement();
            // Forcing focus mode off and the sidebar on brings the Sidebar and inspector stops
            // into the layout. UpdateLayout then runs a layout pass before the tour is built, so
            // the pointed-at controls already have their new positions.
            focusMode = false;
            Sidebar.IsVisible = true;
            ApplyPaneLayout();
            UpdateFocusAppearance();
            UpdateLayout();

            // The first four stops are always present. The scan-dependent stops are added only
            // when a root exists, and the last two stops are always appended. Example: with no
            // scan there are 6 stops; with a scan and all three optional controls visible there
            // are 11.
            var stops = new System.Collections.Generic.List<TutorialTour.Stop>
            {
                new(LocationButton, "Start with a folder",
                    "Choose Folder opens a folder picker. You can also drop a folder into Delve. Start with somewhere familiar, like Downloads. This quick tour only points out controls; your files stay untouched."),
                new(ScanButton, "Scan your storage",
                    "Scan reads the selected folder and builds a storage map. While scanning, this button becomes Stop. Scanning does not change your files."),
                new(Sidebar, "Jump to a place",
                    "Use Places to scan Downloads, Documents, or another familiar folder. Volumes lets you explore an entire drive. The sidebar button above shows or hides this navigation."),
                new(FiltersExpander, "Narrow the view",
                    "Expand Filters, enter file types or names, then choose Apply. For example, *.mov shows videos. Clear brings the full view back. Filtering does not remove files.")
            };
            if (root != null)
            {
                stops.Add(new(ViewNavigation, "Switch your view",
                    "Treemap shows space as tiles; Sunburst shows the folder hierarchy as rings. Files opens a sortable list with a Largest Files view."));
                // IsEffectivelyVisible also accounts for hidden ancestors, so the tour never
                // outlines a control the user cannot see.
                if (Map.IsEffectivelyVisible)
                {
                    stops.Add(new(Map, "Explore the map",
                        "Larger regions use more space. Select an item to see its details. In Treemap, double-click a folder to explore it; in Sunburst, click a folder ring. Use the breadcrumbs and Back or Up controls to return."));
                }
                if (FoldersToggle.IsEffectivelyVisible)
                {
                    stops.Add(new(FoldersToggle, "Browse folders",
                        "Folders opens or collapses the folder browser below the map. Expand rows to explore the hierarchy and select a file to inspect it."));
                }
                if (FileModes.IsEffectivelyVisible)
                {
                    stops.Add(new(FileModes, "Browse or rank files", "Folders lets you explore the scan hierarchy. Largest Files ranks files across the scan. Click a column heading to change the sort, then select a row to inspect it."));
                }
                stops.Add(new(SelectionCard, "Inspect a selection",
                    "The inspector shows the selected item's name, size, and location. Reveal in Explorer helps you find it; Space previews supported local files. File Types below highlights matching files in the map."));
            }
            stops.Add(new(FocusButton, "Make more room",
                "Focus hides the sidebar and inspector so the visualization has more room. Click it again to bring the panels back."));
            stops.Add(new(ApplicationMenuButton, "You're ready to explore",
                "The Delve menu contains Settings and this tour, so you can return anytime. Choose a folder when you're ready. During this tour, clicking an outlined area simply advances to the next tip."));

            // The callback removes the overlay and nulls the field first, so a later ShowTutorial
            // builds a fresh tour instead of refocusing a detached one. It then restores the saved
            // layout, persists the user's choice and returns focus to the previously focused
            // element, if there was one.
            tutorialTour = new TutorialTour(stops, choice =>
            {
                AppSurface.Children.Remove(tutorialTour);
                tutorialTour = null;
                focusMode = wasFocused;
                Sidebar.IsVisible = sidebarVisible;
                ApplyPaneLayout();
                UpdateFocusAppearance();
                preferences.TutorialChoice = choice;
                SavePreferences();
                previousFocus?.Focus();
            });
            // Spanning two rows lets the overlay cover both rows of AppSurface rather than only
            // the first.
            Grid.SetRowSpan(tutorialTour, 2);
            AppSurface.Children.Add(tutorialTour);
            UpdateLayout();
            // Gives the tour keyboard focus so its own key handling receives input immediately.
            tutorialTour.Focus();
        }

        /// <summary>
        /// Mutates real window state (demo, root, preferences, window size, license) while
        /// exercising the browser and map with synthetic data. The console PASS line is only
        /// reached after every Check call has run.
        /// </summary>
        internal void VerifyBrowserAndPreferences()
        {
            // Adds count file children with five-digit names and sizes of count - index, so sizes
            // strictly decrease. Example with count 1002: index 0 is 1002 bytes, index 1001 is 1
            // byte, and the parent totals 502503 bytes. Only this one parent gets totals;
            // ancestors must be summed by hand.
            Entry Populate(Entry parent, int count)
            {
                for (int index = 0; index < count; index++)
                {
                    parent.Children.Add(new Entry($"Item {index:D5}.txt",
                        Path.Combine(parent.Path, $"{index:D5}.txt"), false, parent)
                    { Bytes = count - index, FileCount = 1 });
                }
                parent.Bytes = parent.Children.Sum(entry => entry.Bytes);
                parent.FileCount = count;
                return parent;
            }

            // Demo mode keeps OpenSelected from launching the fixture's made-up paths.
            demo = true;
            var flat = Populate(new Entry("Folder fixture", "fixture"), 1002);
            SetRoot(flat);
            FlushLogicalTreeForVerification();
            // 1002 children but 1000 expected rows means the folder listing is capped. The next
            // step selects index 1001, which lies past the cap, and expects it to still appear as
            // the selected row.
            Check(FileRows().Length == 1000, "folder rows use the Mac display limit");
            Select(flat.Children[1001]);
            FlushLogicalTreeForVerification();
            Check(Files.SelectedItem is FileBrowserRow row && row.Entry?.Name == "Item 01001.txt",
                "selection beyond a folder's display limit must remain visible");

            // "01001" occurs only in Item 01001.txt among indices 00000–01001. A single resulting
            // row therefore shows the filter runs before the cap, otherwise the match would be cut
            // off.
            FilterBox.Text = "01001";
            ApplyFilters(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            Check(FileRows().Length == 1 && FileRows()[0].Entry == flat.Children[1001],
                "filter before the folder cap");
            ClearFilters(null, new RoutedEventArgs());

            // Nested fixture: a root holding one expanded folder of 1002 files, with the root's
            // bytes and counts copied up manually.
            var nested = new Entry("Nested fixture", "nested-fixture");
            var expanded = Populate(new Entry("Expanded folder", "nested-fixture/expanded", true, nested), 1002);
            nested.Children.Add(expanded);
            nested.Bytes = expanded.Bytes;
            nested.FileCount = expanded.FileCount;
            SetRoot(nested);
            Select(expanded);
            FlushLogicalTreeForVerification();
            // Raising ContextRequested on Map with the built menu opens it the way a right-click
            // would. Single throws unless exactly one item has the zoom header.
            ContextMenu contextMenu = BuildSelectionMenu();
            Map.ContextMenu = contextMenu;
            Map.RaiseEvent(new ContextRequestedEventArgs { RoutedEvent = ContextRequestedEvent });
            FlushLogicalTreeForVerification();
            var zoom = contextMenu.Items.OfType<MenuItem>()
                .Single(item => Equals(item.Header, "Zoom into Folder"));
            Check(zoom.IsEnabled, "folder navigation remains available in the demo");
            contextMenu.Close();
            // Moving the selection to nested before clicking proves the zoom acts on the folder
            // captured when the menu was built, not on the current selection.
            Select(nested);
            zoom.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            FlushLogicalTreeForVerification();
            Check(current == expanded && Map.Root == expanded,
                "folder zoom uses the menu's captured folder and updates the map");
            GoUp(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            Check(current == nested, "Up returns from a folder zoom");

            // A one-file sibling under nested lets the test select an entry outside the zoomed
            // scope from the browser.
            var outsideFolder = Populate(new Entry("Sibling folder", "nested-fixture/sibling", true, nested), 1);
            nested.Children.Add(outsideFolder);
            Navigate(expanded);
            FlushLogicalTreeForVerification();
            Files.SelectedItem = FileRows().Single(row => row.Entry == outsideFolder);
            FlushLogicalTreeForVerification();
            Check(current == nested && Map.Root == nested && Map.Selected == outsideFolder && selected == outsideFolder,
                "selecting a sibling in the browser steps the map up and preserves the selection");
            Check(Files.SelectedItem is FileBrowserRow rowAfterStepUp && rowAfterStepUp.Entry == outsideFolder,
                "stepping up retains the selected browser row");

            // Selecting a child of the current scope must not move the map. Back must then return
            // to nested, the scope before the explicit Navigate.
            Navigate(expanded);
            Select(expanded.Children[0]);
            FlushLogicalTreeForVerification();
            Check(current == expanded && Map.Root == expanded,
                "selecting an entry inside the current scope keeps the map in place");

            GoBack(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            Check(current == nested, "automatic map navigation participates in Back history");
            // Removing the sibling and rebuilding the menu returns the fixture and context menu to
            // their earlier shape for the next checks.
            nested.Children.Remove(outsideFolder);
            Map.ContextMenu = BuildSelectionMenu();

            SetRoot(nested);
            // Marking the folder expanded before UpdateFiles checks the cap for rows under an
            // already open folder, not only for the top level.
            expandedFolders.Add(expanded);
            UpdateFiles();
            Select(expanded.Children[1001]);
            FlushLogicalTreeForVerification();
            Check(Files.SelectedItem is FileBrowserRow expandedRow
                && expandedRow.Entry == expanded.Children[1001],
                "selection below an already expanded folder cap");

            // Keyboard fixture: root > branch > inner > leaf (30 bytes), plus sibling (10 bytes).
            // Totals are set by hand: 30 + 10 = 40 at the root.
            var root = new Entry("Keyboard fixture", "keyboard");
            var branch = new Entry("Branch", "keyboard/branch", true, root);
            var inner = new Entry("Inner", "keyboard/branch/inner", true, branch);
            var leaf = new Entry("Leaf.txt", "keyboard/branch/inner/leaf.txt", false, inner)
            { Bytes = 30, FileCount = 1 };
            var sibling = new Entry("Sibling.txt", "keyboard/sibling.txt", false, root)
            { Bytes = 10, FileCount = 1 };
            inner.Children.Add(leaf);
            inner.Bytes = 30;
            inner.FileCount = 1;
            branch.Children.Add(inner);
            branch.Bytes = 30;
            branch.FileCount = 1;
            root.Children.AddRange([branch, sibling]);
            root.Bytes = 40;
            root.FileCount = 2;
            SetRoot(root);
            FlushLogicalTreeForVerification();
            Files.Focus();
            PressKey(PhysicalKey.ArrowDown, branch);
            // Focuses the ListBoxItem whose row holds the current selection, so the next key comes
            // from that row's container rather than the list itself.
            Files.GetVisualDescendants().OfType<ListBoxItem>()
                .First(item => item.DataContext is FileBrowserRow focusedRow && focusedRow.Entry == selected).Focus();
            PressKey(PhysicalKey.ArrowUp, branch);

            PressKey(PhysicalKey.ArrowRight, branch);
            PressKey(PhysicalKey.ArrowRight, branch);
            // Three rows after expanding branch are branch, inner and sibling; leaf stays hidden
            // while inner is closed.
            Check(expandedFolders.Contains(branch) && FileRows().Length == 3,
                "Right expands a closed branch");
            PressKey(PhysicalKey.ArrowRight, inner);
            PressKey(PhysicalKey.ArrowRight, inner);
            PressKey(PhysicalKey.ArrowRight, leaf);
            PressKey(PhysicalKey.ArrowRight, leaf);
            PressKey(PhysicalKey.ArrowLeft, inner);
            PressKey(PhysicalKey.ArrowLeft, inner);
            Check(!expandedFolders.Contains(inner) && FileRows().Length == 3,
                "Left collapses an expanded branch");
            PressKey(PhysicalKey.ArrowLeft, branch);
            PressKey(PhysicalKey.ArrowLeft, branch);
            PressKey(PhysicalKey.ArrowLeft, branch);
            // Two rows (branch and sibling) mean branch collapsed while the top-level listing
            // stayed intact.
            Check(FileRows().Length == 2, "Left at the top level leaves the listing intact");
            PressKey(PhysicalKey.ArrowDown, sibling);
            PressKey(PhysicalKey.ArrowDown, sibling);
            PressKey(PhysicalKey.ArrowUp, branch);
            // In the Largest Files view only files are ranked: leaf (30 bytes) comes before
            // sibling (10 bytes), which matches the order of the entries passed with the later
            // arrow keys.
            ShowLargest(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            PressKey(PhysicalKey.ArrowDown, leaf);
            PressKey(PhysicalKey.ArrowLeft, leaf);
            PressKey(PhysicalKey.ArrowRight, leaf);
            PressKey(PhysicalKey.ArrowDown, sibling);

            SetRoot(root);
            FlushLogicalTreeForVerification();
            // Recomputes the treemap with Map's own bounds to locate leaf's tile. Its center is
            // translated into window coordinates for the headless mouse press and release.
            var leafTile = Layout.Treemap(root,
                new Box(0, 0, Map.Bounds.Width, Map.Bounds.Height), true, 24, 15)
                .Single(t => ReferenceEquals(t.Entry, leaf));
            Point tileCenter = new Point(
                leafTile.Bounds.X + leafTile.Bounds.Width / 2,
                leafTile.Bounds.Y + leafTile.Bounds.Height / 2);
            Point tileWindowPoint = Map.TranslatePoint(tileCenter, this)!.Value;
            this.MouseDown(tileWindowPoint, MouseButton.Left);
            this.MouseUp(tileWindowPoint, MouseButton.Left);
            FlushLogicalTreeForVerification();
            Check(ReferenceEquals(selected, leaf) && Map.IsKeyboardFocusWithin,
                "clicking a map tile selects its row while keeping map focus");
            PressKey(PhysicalKey.ArrowLeft, inner, mapFocused: true);
            PressKey(PhysicalKey.ArrowLeft, inner, mapFocused: true);
            Check(!expandedFolders.Contains(inner), "Left from the map collapses the selected folder");
            PressKey(PhysicalKey.ArrowRight, inner, mapFocused: true);
            PressKey(PhysicalKey.ArrowRight, leaf, mapFocused: true);
            PressKey(PhysicalKey.ArrowDown, sibling, mapFocused: true);
            PressKey(PhysicalKey.ArrowUp, leaf, mapFocused: true);
            // Collapses the folder pane if it is open, so the following Left from the map has to
            // reopen it.
            if (foldersExpanded) ToggleFolders(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            PressKey(PhysicalKey.ArrowLeft, inner, mapFocused: true);
            Check(foldersExpanded && FilePane.IsVisible,
                "arrows from the map reveal a collapsed folder pane");
            // Control+Right goes straight to FileBrowserKeyDown. It must stay unhandled and leave
            // the selection on inner.
            var modifiedArrow = new KeyEventArgs
            {
                RoutedEvent = KeyDownEvent, Key = Key.Right, KeyModifiers = KeyModifiers.Control
            };
            FileBrowserKeyDown(Map, modifiedArrow);
            Check(!modifiedArrow.Handled && ReferenceEquals(selected, inner),
                "modified arrows retain their existing shortcut behavior");

            // Expanding Filters makes FilterBox focusable. Focus returns whether focus was taken,
            // and the raw arrow press afterwards must leave the selection unchanged.
            FiltersExpander.IsExpanded = true;
            FlushLogicalTreeForVerification();
            Check(FilterBox.Focus(), "the filter field receives keyboard focus for the editing check");
            this.KeyPressQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
            this.KeyReleaseQwerty(PhysicalKey.ArrowDown, RawInputModifiers.None);
            FlushLogicalTreeForVerification();
            Check(ReferenceEquals(selected, inner), "arrows in a text field must not navigate the hierarchy");

            // Sizes run from 10005 down to 1, so the top 10000 are indices 0–9999. The five
            // smallest, including the last 1-byte child, drop out.
            var largeRoot = Populate(new Entry("Large fixture", "many-fixture"), 10005);
            SetRoot(largeRoot);
            ShowLargest(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            var largest = FileRows().Select(row => row.Entry).ToHashSet();
            Check(largest.Count == 10000 && !largest.Contains(largeRoot.Children[^1]),
                "largest files are a stable top 10,000");
            // Name order and ascending size must reorder only the rows; membership stays the set
            // picked by size.
            sortColumn = "Name";
            sortDescending = false;
            UpdateFiles();
            FlushLogicalTreeForVerification();
            Check(largest.SetEquals(FileRows().Select(row => row.Entry)),
                "sorting names must not replace the tracked largest-file set");
            sortColumn = "Size";
            sortDescending = false;
            UpdateFiles();
            FlushLogicalTreeForVerification();
            Check(largest.SetEquals(FileRows().Select(row => row.Entry)),
                "ascending sort must retain largest-file membership");
            // Scrolling to row 250 brings new containers into view. Each realized row's
            // FileRowName text must match its current entry.
            Files.ScrollIntoView(FileRows()[250]);
            FlushLogicalTreeForVerification();
            foreach (var rowItem in Files.GetVisualDescendants().OfType<ListBoxItem>())
            {
                if (rowItem.DataContext is not FileBrowserRow semanticRow) continue;
                Check(rowItem.GetVisualDescendants().OfType<TextBlock>()
                        .SingleOrDefault(text => text.Name == "FileRowName")?.Text
                    == semanticRow.Entry.Name, "sorted and scrolled visuals must refer to their current row");
            }
            // Turning on all four optional columns must widen the table and header together; both
            // are reset afterwards.
            optionalColumns.UnionWith(["Type", "Count", "Modified", "Path"]);
            UpdateFiles();
            FlushLogicalTreeForVerification();
            Check(FileTableContent.MinWidth >= 900 && FileHeader.Bounds.Width >= 880,
                "optional columns scroll together with a readable name column");
            optionalColumns.Clear();
            UpdateFiles();

            // Saved widths of 340 + 460 = 800 would leave about 300 pixels of a 1100-wide window
            // for the detail view. The check requires at least 440, so the saved widths must
            // shrink. Defaults and the larger size are restored afterwards.
            preferences.SidebarWidth = 340;
            preferences.InspectorWidth = 460;
            Width = 1100;
            Height = 500;
            ApplyPaneLayout();
            FlushLogicalTreeForVerification();
            Check(Detail.Bounds.Width >= 440 && Sidebar.Bounds.Width >= 236 && Inspector.Bounds.Width >= 300,
                "saved pane widths must adapt at the minimum window size");
            VerifyToolbarLayout();
            preferences.SidebarWidth = 252;
            preferences.InspectorWidth = 316;
            Width = 1360;
            Height = 860;
            ApplyPaneLayout();
            FlushLogicalTreeForVerification();

            // A Space that originates in FilterBox must pass through WorkspaceKeyDown unhandled
            // and without opening a preview window.
            var typingInField = new KeyEventArgs
            {
                RoutedEvent = KeyDownEvent, Source = FilterBox, Key = Key.Space
            };
            WorkspaceKeyDown(this, typingInField);
            Check(!typingInField.Handled && previewWindow == null,
                "typing a space in filters must not open preview");

            // A summarized root with 205 hidden descendants should report 206 items: the
            // descendants plus the root itself. Its 200 files cannot be listed individually, so
            // Largest Files shows no rows and explains why.
            var summarized = new Entry("node_modules", "summary-fixture")
            {
                Bytes = 4096,
                FileCount = 200,
                IsSummarized = true,
                SummaryDescendantCount = 205
            };
            SetRoot(summarized);
            FlushLogicalTreeForVerification();
            Check(FileRows().Single().Entry == summarized && TotalCount.Text == "206 items" &&
               SelectionKind.Text == "Summarized folder",
                "summary root remains browsable and counts its hidden descendants");
            Check(Files.GetVisualDescendants().OfType<TextBlock>()
                   .Any(text => text.Text == "Summary"), "folder rows identify summarized subtrees");
            ShowLargest(null, new RoutedEventArgs());
            FlushLogicalTreeForVerification();
            Check(FileRows().Length == 0 &&
               FileEmptyState.Text.Contains("summarized folders", StringComparison.Ordinal) &&
               FileListingSummary.Text.Contains("200 in summarized folders", StringComparison.Ordinal),
                "Largest Files explains omitted individual rows rather than claiming files are missing");

            // Writes a trial start 15 days in the past in round-trip "O" format and rebuilds the
            // license from it. The gate must appear, with the workspace and scanning disabled but
            // the account button still usable.
            var store = new WindowsSecretStore(true);
            store.Write("trial-start", DateTimeOffset.UtcNow.AddDays(-15).ToString("O"));
            license = new DelveLicense(AccountHttp, store);
            UpdateAccountBadge();
            FlushLogicalTreeForVerification();
            Check(LicenseGate.IsVisible && !WorkspaceGrid.IsEnabled && !ScanButton.IsEnabled &&
               AccountButton.IsEnabled, "expired trial gates scanning and retains account/license access");
            Console.WriteLine("PASS: file-browser cap, hierarchy arrow navigation, stable largest-file sorting, row reuse, optional columns, pane resizing, keyboard editing, and trial gate.");
        }
    }
}
