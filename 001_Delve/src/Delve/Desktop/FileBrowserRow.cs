using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Delve.Core;

namespace Delve.Desktop;

/// <summary>One row in the in-window file-browser pane.</summary>
internal sealed record FileBrowserRow(Entry Entry, int Depth, bool Expanded);
