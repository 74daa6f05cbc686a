/*
 * Part of the main window: it builds a modal About dialog in code, runs a headless self-check of
 * the file table's column customization, and exports a diagnostics archive through the save
 * picker. The About dialog reads the assembly's informational version and the bundled release
 * notes. The self-check builds small Entry trees and drives the real controls with simulated menu
 * clicks and mouse drags. It pumps the dispatcher after each step so layout and bindings settle,
 * and throws InvalidOperationException on the first failed expectation. It shares window state
 * such as root, selection, sort, column preferences, collector and the demo and cleanup flags with
 * the rest of the class, and it ends with demo set to true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Delve.Core;
using System.Diagnostics;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Delve.Desktop;

public partial class MainWindow:Window{
Task ShowAboutDelve(){
	// Only one About window exists at a time. A repeat call just brings it forward, and the Closed
	// handler clears the field so the next call builds a fresh dialog.
	if(aboutWindow is{} open){open.Activate();return Task.CompletedTask;}
	var assembly=typeof(MainWindow).Assembly;
	var informational=assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion??"Unknown";
	// The version is the text before the first '+'. For example, "2.1.0+macbuild.57.abc" gives
	// version "2.1.0" and build "57", the first dot-separated piece after the marker. Without the
	// marker the build shows "Unknown".
	var version=informational.Split('+')[0];
	var build=informational.Contains("+macbuild.",StringComparison.Ordinal)?informational.Split("+macbuild.")[1].Split('.')[0]:"Unknown";
	var content=new StackPanel{Spacing=16,Margin=new Thickness(24)};
	var heading=new StackPanel{Spacing=5};
	heading.Children.Add(new TextBlock{Text="Delve",FontSize=24,FontWeight=FontWeight.SemiBold});
	heading.Children.Add(new TextBlock{Text="Version "+version,FontSize=14,Opacity=.75});
	heading.Children.Add(new SelectableTextBlock{Text="Build "+build,FontSize=11,Opacity=.6});
	content.Children.Add(heading);
	content.Children.Add(new Separator());
	content.Children.Add(new TextBlock{Text="What’s New",FontSize=16,FontWeight=FontWeight.SemiBold});
	var notes=new StackPanel{Spacing=14};
	// A missing resource throws instead of showing an empty dialog. GetProperty also throws if the
	// JSON lacks "version", or lacks "common" or "windows" when the versions match.
	using(var stream=assembly.GetManifestResourceStream("Delve.ReleaseNotes.json")??throw new InvalidOperationException("Missing bundled release notes."))
	using(var release=JsonDocument.Parse(stream)){
		// Notes are listed only when the bundled notes describe the running version. Otherwise a
		// single line points to the release history.
		if(release.RootElement.GetProperty("version").GetString()==version){
			// Shared notes come first, followed by the Windows-specific ones.
			foreach(var note in release.RootElement.GetProperty("common").EnumerateArray().Concat(release.RootElement.GetProperty("windows").EnumerateArray())){
				var row=new Grid{ColumnDefinitions=new ColumnDefinitions("20,*")};
				var bullet=new TextBlock{Text="•",FontSize=16};
				// The bullet colour is bound as a dynamic resource so it follows theme changes
				// while the dialog is open.
				bullet.Bind(TextBlock.ForegroundProperty,new DynamicResourceExtension("MacBrand"));
				row.Children.Add(bullet);
				var text=new TextBlock{Text=note.GetString(),TextWrapping=TextWrapping.Wrap,LineHeight=19};
				Grid.SetColumn(text,1);
				row.Children.Add(text);
				notes.Children.Add(row);
			}
		}else notes.Children.Add(new TextBlock{Text="Release highlights for this build are available in the release history.",TextWrapping=TextWrapping.Wrap});
		// This only fires when the versions matched but both arrays were empty, because the
		// mismatch branch always adds a line.
		if(notes.Children.Count==0)notes.Children.Add(new TextBlock{Text="No Windows-specific release highlights for this version.",TextWrapping=TextWrapping.Wrap});
	}
	// The notes are capped at 260 pixels high so a long list scrolls instead of stretching the
	// dialog. Horizontal scrolling is disabled so the wrapped text fits the width.
	content.Children.Add(new ScrollViewer{Content=notes,MaxHeight=260,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
	var releaseHistory=new Button{Content="Release history ↗",HorizontalAlignment=HorizontalAlignment.Left};
	// Shell execution hands the address to the system's default browser.
	releaseHistory.Click+=(_,_)=>Process.Start(new ProcessStartInfo("https://github.com/seldadex/delve-releases/releases"){UseShellExecute=true});
	content.Children.Add(releaseHistory);
	content.Children.Add(new TextBlock{Text="© 2026 Velrivel Studios LLC. All rights reserved.",FontSize=11,Opacity=.6});
	var dialog=new Window{Title="About Delve",Width=480,SizeToContent=SizeToContent.Height,CanResize=false,WindowStartupLocation=WindowStartupLocation.CenterOwner,Content=content};
	dialog.Bind(BackgroundProperty,new DynamicResourceExtension("MacPanelSurface"));
	// IsDefault and IsCancel let Enter and Escape both close the dialog.
	var close=new Button{Content="Close",MinWidth=80,Padding=new Thickness(14,8),IsDefault=true,IsCancel=true,HorizontalAlignment=HorizontalAlignment.Right};
	close.Click+=(_,_)=>dialog.Close();
	content.Children.Add(close);
	// The field is set before showing, so a second call made while the dialog is open activates
	// this instance.
	aboutWindow=dialog;
	dialog.Closed+=(_,_)=>aboutWindow=null;
	// Passing this as owner makes the dialog modal and centres it on the main window. The returned
	// task completes when the dialog closes.
	return dialog.ShowDialog(this);
}
internal void VerifyFileColumnCustomization(){
	static void Require(bool condition,string message){if(!condition)throw new InvalidOperationException("File column customization: "+message);}
	// Allocated sizes are chosen so the percentages are easy to check. small.bin holds 25 of the
	// folder's 100 allocated bytes (25.0%), and large.bin holds 300 of the root's 400 (.75).
	var fixture=new Entry("Root","column-fixture",true){Bytes=2000,AllocatedBytes=400,FileCount=2};
	var folder=new Entry("Folder","column-fixture/folder",true,fixture){Bytes=1000,AllocatedBytes=100,FileCount=1};
	var small=new Entry("Small.bin","column-fixture/folder/small.bin",false,folder){Bytes=900,AllocatedBytes=25,FileCount=1};
	var large=new Entry("Large.bin","column-fixture/large.bin",false,fixture){Bytes=1000,AllocatedBytes=300,FileCount=1};
	folder.Children.Add(small);fixture.Children.AddRange([folder,large]);
	demo=true;SetRoot(fixture);
	// Expanding the folder makes small.bin's row realized, so its ParentShare cell can be found in
	// the visual tree.
	expandedFolders.Add(folder);UpdateFiles();Dispatcher.UIThread.RunJobs();
	Require(!VisibleColumns.Any(column=>column.Key=="ParentShare"),"% of Parent starts hidden");
	// Clicking the header menu item toggles the hidden "% of Parent" column on.
	FileHeader.ContextMenu!.Items.OfType<MenuItem>().Single(item=>Equals(item.Header,"% of Parent")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
	Dispatcher.UIThread.RunJobs();
	// The share must come from the immediate parent's allocated bytes, not from Bytes: 900/1000
	// would give 90%.
	Require(Files.GetVisualDescendants().OfType<ListBoxItem>().Single(IsExpandedFolderItem)
		.GetVisualDescendants().OfType<TextBlock>().Single(text=>Equals(text.Tag,"ParentShare")).Text=="25.0%"
		&&ParentShare(large)==.75,"% of Parent uses the immediate parent's allocated metric");
	var sizeResizeHandle=HeaderFor("OnDisk").GetVisualDescendants().OfType<Control>().Single(control=>control.Name=="ColumnResizeHandle");
	var resizeStart=ControlCenter(sizeResizeHandle);
	// Drags the OnDisk resize handle 32 pixels right. The new width must be stored in the
	// preferences, and 117 is the expected result.
	this.MouseDown(resizeStart,MouseButton.Left);this.MouseMove(resizeStart+new Vector(32,0));this.MouseUp(resizeStart+new Vector(32,0),MouseButton.Left);
	Dispatcher.UIThread.RunJobs();
	Require(Math.Abs(fileTablePreferences.ColumnWidths["OnDisk"]-117)<1,"dragging a separator resizes and saves its column");
	var alignedColumns=FileHeader.ColumnDefinitions.Select(column=>column.ActualWidth).ToArray();
	// Every realized row grid must match the header's actual column widths within 0.1 pixels, or
	// cells would drift out from under their headings.
	foreach(var row in Files.GetVisualDescendants().OfType<Grid>().Where(grid=>grid.Name=="FileRowGrid"))
		Require(row.ColumnDefinitions.Select(column=>column.ActualWidth).Zip(alignedColumns).All(pair=>Math.Abs(pair.First-pair.Second)<.1),"header and realized rows share identical column widths");
	var nameMoveHandle=HeaderFor("Name").GetVisualDescendants().OfType<Control>().Single(control=>control.Name=="ColumnMoveHandle");
	var onDiskCenter=ControlCenter(HeaderFor("OnDisk"));var nameGripCenter=ControlCenter(nameMoveHandle);
	// Dropping the Name grip on the centre of the OnDisk header should place Name after OnDisk.
	this.MouseDown(nameGripCenter,MouseButton.Left);this.MouseMove(onDiskCenter);this.MouseUp(onDiskCenter,MouseButton.Left);
	Dispatcher.UIThread.RunJobs();
	Require(VisibleColumns.Select(column=>column.Key).Take(3).SequenceEqual(["Size","OnDisk","Name"]),"dragging a header grip reorders columns");
	// The menu route must produce the same layout change as dragging, moving Name back before
	// OnDisk.
	HeaderFor("Name").ContextMenu!.Items.OfType<MenuItem>().Single(item=>Equals(item.Header,"Move Column Left")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
	Dispatcher.UIThread.RunJobs();
	Require(VisibleColumns.Select(column=>column.Key).Take(3).SequenceEqual(["Size","Name","OnDisk"]),"the accessible move action reorders the same layout");
	// This snapshot is compared after switching modes, to prove the Folders layout is restored.
	var updatedOrder=fileColumnOrder.ToArray();
	sortColumn="Name";sortDescending=false;SaveFileTableState();
	// Largest Files mode keeps its own visibility, widths, order and sort, starting from defaults
	// with OnDisk sorted descending.
	largest=true;UpdateFiles();Dispatcher.UIThread.RunJobs();
	Require(!optionalColumns.Contains("ParentShare")&&!fileTablePreferences.ColumnWidths.ContainsKey("OnDisk")&&fileColumnOrder[0]=="Name"
		&&sortColumn=="OnDisk"&&sortDescending,"Largest Files starts with independent visibility, width, order and sorting");
	// These changes to the Largest Files table must not leak back into the Folders table.
	optionalColumns.Add("Path");SetFileColumnWidth("OnDisk",160,true);MoveFileColumn("Name",2);
	sortColumn="Size";sortDescending=false;SaveFileTableState();
	largest=false;UpdateFiles();Dispatcher.UIThread.RunJobs();
	Require(optionalColumns.Contains("ParentShare")&&!optionalColumns.Contains("Path")&&fileTablePreferences.ColumnWidths["OnDisk"]==117
		&&fileColumnOrder.SequenceEqual(updatedOrder)&&sortColumn=="Name"&&!sortDescending,"Folders restores its own complete table customization after switching modes");
	// A unique temporary directory keeps runs from colliding, and the finally block removes it
	// even when a check throws.
	var temp=Path.Combine(Path.GetTempPath(),"delve-columns-"+Guid.NewGuid().ToString("N"));
	try{
		var file=Path.Combine(temp,"preferences.json");preferences.Save(file);
		var reloaded=WorkspacePreferences.Load(file);
		// FileTable(false) holds the Folders settings and FileTable(true) holds the Largest Files
		// settings, matching the largest flag used above.
		Require(reloaded.FileTable(false).Columns.Contains("ParentShare")&&reloaded.FileTable(false).ColumnOrder.SequenceEqual(fileColumnOrder)
			&&reloaded.FileTable(false).ColumnWidths["OnDisk"]==117&&reloaded.FileTable(false).Sort=="Name"
			&&reloaded.FileTable(true).Columns.Contains("Path")&&reloaded.FileTable(true).ColumnWidths["OnDisk"]==160
			&&reloaded.FileTable(true).Sort=="Size","independent column visibility, order, width and sort survive preference reload");
		// This is an older flat preferences shape. Loading it must copy the single shared column
		// set into both tables.
		File.WriteAllText(file,"""{"FileColumns":["Type"],"FileColumnOrder":["Size","Name"],"FileColumnWidths":{"Size":120},"FileSort":"Name","SortDescending":false}""");
		var migrated=WorkspacePreferences.Load(file);
		Require(migrated.FileTable(false).Columns.Contains("Type")&&migrated.FileTable(true).ColumnOrder[0]=="Size"
			&&migrated.FileTable(false).ColumnWidths["Size"]==120&&migrated.FileTable(true).Sort=="Name","legacy shared settings migrate to both tables");
		// The two migrated tables must hold separate dictionaries, so editing one leaves the other
		// at 120.
		migrated.FileTable(true).ColumnWidths["Size"]=200;
		Require(migrated.FileTable(false).ColumnWidths["Size"]==120,"migrated table settings do not share mutable storage");
		// Null order and width values must load as empty collections rather than as nulls.
		File.WriteAllText(file,"""{"FileColumnOrder":null,"FileColumnWidths":null}""");
		var emptyStored=WorkspacePreferences.Load(file);
		Require(emptyStored.FileColumnOrder.Length==0&&emptyStored.FileColumnWidths.Count==0,"older or null column preferences recover safely");
	}finally{if(Directory.Exists(temp))Directory.Delete(temp,true);}
	// Many visible columns must not materialize every finite table row.
	var manyColumnFixture=new Entry("Many","many-columns",true);
	// Sizes run from 500 down to 1, so every file has a distinct size.
	for(var index=0;index<500;index++)manyColumnFixture.Children.Add(new Entry($"File {index:D3}.bin",$"many-columns/{index}",false,manyColumnFixture){Bytes=500-index,FileCount=1});
	manyColumnFixture.Bytes=manyColumnFixture.Children.Sum(entry=>entry.Bytes);manyColumnFixture.FileCount=manyColumnFixture.Children.Count;
	SetRoot(manyColumnFixture);UpdateFiles();Dispatcher.UIThread.RunJobs();
	// All 500 rows are in the source, but fewer than 100 items may be realized. Otherwise the
	// column layout would have defeated virtualization.
	Require(Files.ItemsSource!.Cast<FileBrowserRow>().Count()==500&&Files.GetVisualDescendants().OfType<ListBoxItem>().Count()<100,"customizable columns preserve list virtualization");
	var contentScroll=FileTableContent.GetVisualAncestors().OfType<ScrollViewer>().First();
	// The header and the list must scroll horizontally together inside one ScrollViewer.
	Require(FileHeader.GetVisualAncestors().OfType<ScrollViewer>().First()==contentScroll
		&&Files.GetVisualAncestors().OfType<ScrollViewer>().Contains(contentScroll),"header and list share one horizontal scroll surface");
	// Demo mode is turned off so the menu checks run against real selection and collector
	// behaviour.
	demo=false;Select(manyColumnFixture.Children[0]);
	var contextMenu=BuildSelectionMenu();Files.ContextMenu=contextMenu;
	Files.RaiseEvent(new ContextRequestedEventArgs{RoutedEvent=Control.ContextRequestedEvent});
	Dispatcher.UIThread.RunJobs();
	// The menu item is captured and later clicked after the state it was built for has changed.
	var collectFile=contextMenu.Items.OfType<MenuItem>().Single(item=>Equals(item.Header,"Add to Collector"));
	contextMenu.Close();
	Select(manyColumnFixture.Children[1]);
	cleanupBusy=true;
	// While cleanupBusy is set, the stale item must neither change the selection nor stage
	// anything.
	collectFile.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
	Require(ReferenceEquals(selected,manyColumnFixture.Children[1])&&collector.Items.Count==0,
		"an open menu rechecks cleanup state before selecting or staging its target");
	cleanupBusy=false;
	SetRoot(fixture);Select(fixture);
	// After a new root is set, the item still points at an entry from the old tree, and it must be
	// ignored.
	collectFile.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
	Require(ReferenceEquals(selected,fixture)&&collector.Items.Count==0,
		"a stale menu cannot select or stage an entry from the previous scan");
	demo=true;Console.WriteLine("PASS: parent-percentage metric, header resize and reorder, accessible column actions, independent saved table layouts, synchronized widths, row virtualization, and stale selection menus.");
}
/// <summary>
/// Because this is async void, callers cannot await it. The filtered catch turns I/O, permission,
/// unsupported and invalid-operation failures into a status message, while other exceptions are not
/// caught here.
/// </summary>
async void ExportDiagnostics(){
	try{
		using var file=await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions{
			Title="Export Diagnostics",SuggestedFileName="Delve-diagnostics.zip",DefaultExtension="zip",
			FileTypeChoices=[new FilePickerFileType("Diagnostics archive"){Patterns=["*.zip"]}]});
		// The picker returns null when the user cancels, and nothing is written.
		if(file is null)return;
		await using var stream=await file.OpenWriteAsync();
		// Truncating matters when an existing, longer file is overwritten; otherwise its leftover
		// bytes would trail the new archive.
		if(stream.CanSeek)stream.SetLength(0);
		// The summary values are nullable, so an export works even before any scan has set a root.
		diagnostics.ExportArchive(stream,new DiagnosticScanSummary(root?.FileCount,root?.Bytes,root?.AllocatedBytes,diagnosticWarningCount));
		Status.Text="Diagnostics exported · Scan phases, resource samples and error history · No filenames, paths or account details";
	}catch (Exception error) when(error is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException){
		Status.Text="Could not save diagnostics. Choose another location.";
	}
}
}
