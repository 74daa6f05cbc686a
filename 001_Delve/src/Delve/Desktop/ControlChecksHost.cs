using Avalonia.Controls;

namespace Delve.Desktop;

/// <summary>The visible owner window that a self-check shows its own windows over.</summary>
internal sealed class ControlChecksHost : Window
{
    public ControlChecksHost()
    {
        Title = "Delve checks";
        Width = 320;
        Height = 200;
        Show();
    }
}
