using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Delve.Core;

namespace Delve.Desktop.Tests;

// The app's own PreviewChecks (NativeUiSmokeTests) cover images, text, corrupt and missing files;
// this covers the hand-off past the in-process limits.
public sealed class FilePreviewTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("delve-preview-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [AvaloniaFact]
    public async Task TextPastTheLimitIsLeftToTheDefaultApp()
    {
        // Over 2 MiB of text goes to the native previewer, which this system lacks.
        var path = Path.Combine(folder, "big.log");
        File.WriteAllBytes(path, new byte[FilePreviewWindow.MaxTextBytes + 1].Select(_ => (byte)'a').ToArray());
        var window = new FilePreviewWindow(new Entry("big.log", path, isDirectory: false));
        window.Show();
        await window.Loading;
        var shown = ((StackPanel)((ScrollViewer)window.Content!).Content!).Children.ToArray();
        window.Close();

        Assert.Empty(shown.OfType<TextBox>());
        Assert.Contains("Open this file in its default app to view its contents.", shown.OfType<TextBlock>().Select(text => text.Text));
        Assert.Contains(shown.OfType<Button>(), button => Equals(button.Content, "Open in default app"));
    }
}
