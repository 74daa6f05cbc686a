using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Delve.Core;
using SkiaSharp;

namespace Delve.Desktop.Tests;

public sealed class FilePreviewTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("delve-preview-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private static byte[] Png(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.CornflowerBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    private static async Task<Control[]> Preview(string path)
    {
        var window = new FilePreviewWindow(new Entry(Path.GetFileName(path), path, isDirectory: false));
        window.Show();
        await window.Loading;
        var shown = ((StackPanel)((ScrollViewer)window.Content!).Content!).Children.ToArray();
        window.Close();
        return shown;
    }

    private static string[] Texts(Control[] shown) => shown.OfType<TextBlock>().Select(text => text.Text ?? "").ToArray();

    private static bool CanOpen(Control[] shown) => shown.OfType<Button>().Any(button => Equals(button.Content, "Open in default app"));

    [AvaloniaFact]
    public async Task ImageIsDecodedWithinThePreviewBound()
    {
        var path = Write("wide.png", Png(2400, 1200));
        var window = new FilePreviewWindow(new Entry("wide.png", path, isDirectory: false));
        window.Show();
        await window.Loading;
        var shown = ((StackPanel)((ScrollViewer)window.Content!).Content!).Children.ToArray();

        var bitmap = (Bitmap)shown.OfType<Image>().Single().Source!;
        Assert.Equal((1600, 800), (bitmap.PixelSize.Width, bitmap.PixelSize.Height));
        Assert.True(CanOpen(shown));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TextIsShownAndClippedAtTheCharacterLimit()
    {
        var shown = await Preview(Write("notes.txt", "hello\n"u8.ToArray().Concat(new byte[180_000].Select(_ => (byte)'x')).ToArray()));

        var text = shown.OfType<TextBox>().Single().Text!;
        Assert.Equal(FilePreviewWindow.MaxTextCharacters, text.Length);
        Assert.StartsWith("hello", text);
        Assert.Contains(Texts(shown), line => line.StartsWith("Showing the first 100,000 characters", StringComparison.Ordinal));
        Assert.True(CanOpen(shown));
    }

    [AvaloniaFact]
    public async Task FilesPastTheLimitsAreNotPreviewedInProcess()
    {
        // Over 2 MiB of text goes to the native previewer, which this system lacks.
        var large = await Preview(Write("big.log", new byte[FilePreviewWindow.MaxTextBytes + 1].Select(_ => (byte)'a').ToArray()));
        Assert.Empty(large.OfType<TextBox>());
        Assert.Contains("Open this file in its default app to view its contents.", Texts(large));
        Assert.True(CanOpen(large));

        // A small PNG whose header declares 8192×4096 pixels is refused before decoding.
        var header = Png(1, 1);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(16), 8192);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(20), 4096);
        var huge = await Preview(Write("huge.png", header));
        Assert.Empty(huge.OfType<Image>());
        Assert.Contains(Texts(huge), line => line.StartsWith("Preview unavailable.", StringComparison.Ordinal));
    }

    [AvaloniaFact]
    public async Task MissingFilesAreReported()
    {
        var missing = await Preview(Path.Combine(folder, "gone.txt"));
        Assert.Contains(Texts(missing), line => line.StartsWith("Preview unavailable.", StringComparison.Ordinal));
        Assert.True(CanOpen(missing));
    }
}
