/*
 * Builds a preview window for a single Entry and fills it asynchronously: folders get a summary
 * and their largest children, images are decoded and downscaled off the UI thread, small text
 * files are shown read-only, and other files go to a native previewer when one exists. All work is
 * tied to one cancellation source that closing the window cancels, so late results are dropped or
 * disposed rather than added to a closed window. Byte, character and pixel caps are checked before
 * and during reading and decoding. Every non-directory outcome ends with a button that hands the
 * file to the shell.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Delve.Core;
using SkiaSharp;

namespace Delve.Desktop;

// Quick Look-style preview of a file's contents. Images and text are previewed in-process with hard
// size limits and off-thread decoding; every file can also be opened in its default application.
// Delve never writes into the previewed file or its directory.
internal sealed class FilePreviewWindow : Window
{
    /// <summary>
    /// Checked against the file length before reading, while reading, and again inside DecodeImage.
    /// </summary>
    internal const int MaxImageBytes = 64 * 1_048_576;       // 64 MiB compressed stream
    internal const int MaxTextBytes = 2 * 1_048_576;         // 2 MiB
    internal const int MaxTextCharacters = 100_000;
    /// <summary>
    /// Applied twice: to the size declared in the image header and to the size the codec will
    /// actually decode to.
    /// </summary>
    private const long MaxDecodedPixels = 32_000_000;        // header-declared bitmap maximum
    /// <summary>
    /// Upper bound for the longest side of a preview, and the largest value DecodeImage accepts for
    /// maximumDimension.
    /// </summary>
    private const int MaxPreviewDimension = 1_600;           // displayed preview maximum
    /// <summary>
    /// Cancelled only by the Closed handler; every await in Load observes its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private Bitmap? image;
    private NativeFilePreview? nativePreview;
    private readonly StackPanel body;
    /// <summary>
    /// Exposes the running load so callers can await it. For folders it is already complete when
    /// the constructor returns, because that branch never awaits.
    /// </summary>
    internal Task Loading { get; private set; } = Task.CompletedTask;

    public FilePreviewWindow(Entry entry)
    {
        Title = entry.Name + " — Delve";
        Width = 760;
        Height = 560;
        MinWidth = 360;
        MinHeight = 240;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Bound dynamically, so the background follows the theme resource when it changes.
        this.Bind(BackgroundProperty, new DynamicResourceExtension("MacWorkspace"));
        body = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        body.Children.Add(new TextBlock { Text = entry.Name, FontSize = 18, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        body.Children.Add(new TextBlock { Text = entry.Path, FontSize = 11, Opacity = .65, TextTrimming = TextTrimming.CharacterEllipsis });
        // Disabling horizontal scrolling bounds the width, which lets the text wrap and the
        // ellipsis trimming apply.
        Content = new ScrollViewer { Content = body, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        };
        // Closing cancels the load, and releases the decoded image and the native previewer.
        Closed += (_, _) =>
        {
            lifetime.Cancel();
            image?.Dispose();
            image = null;
            nativePreview?.Dispose();
            nativePreview = null;
        };
        // Load runs synchronously up to its first await, so header rows are already in body before
        // anything it adds.
        Loading = Load(entry);
    }

    private async Task Load(Entry entry)
    {
        if (entry.IsDirectory)
        {
            if (entry.IsSummarized)
                body.Children.Add(new TextBlock
                {
                    Text = $"{entry.SummaryDescendantCount:N0} items summarized · {entry.FileCount:N0} files. Their sizes are included in the folder total. Reveal the folder in Explorer to browse its contents.",
                    TextWrapping = TextWrapping.Wrap
                });
            // Lists at most the 30 largest children by MetricBytes. A summarized folder may list
            // none, hence the note above.
            foreach (var child in entry.Children.OrderByDescending(item => item.MetricBytes).Take(30))
                body.Children.Add(new TextBlock { Text = child.Name + "   " + child.MetricSize, TextTrimming = TextTrimming.CharacterEllipsis });
            return;
        }
        try
        {
            if (!CanReadFile(entry.Attributes))
                throw new IOException("Download this file locally before previewing it.");
            // The attributes are read again from disk, off the UI thread, so the second
            // placeholder check reflects the file's current state rather than only the Entry's.
            var current = await Task.Run(() =>
            {
                var info = new FileInfo(entry.Path);
                return (info.Attributes, info.Length);
            }, lifetime.Token);
            lifetime.Token.ThrowIfCancellationRequested();
            if (!CanReadFile(current.Attributes))
                throw new IOException("Download this file locally before previewing it.");
            // An image larger than MaxImageBytes fails this test and the text test below, so it
            // falls through to the native previewer.
            if (new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".ico" }.Contains(entry.Extension) && current.Length <= MaxImageBytes)
            {
                var bytes = await ReadBoundedAsync(entry.Path, MaxImageBytes, lifetime.Token);
                image = await Task.Run(() => DecodeImage(bytes, lifetime.Token), lifetime.Token);
                // If the window closed during decoding, the Closed handler has already run and
                // seen image as null, so the bitmap must be disposed here or it would never be.
                if (lifetime.IsCancellationRequested)
                {
                    image.Dispose();
                    image = null;
                    return;
                }
                body.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform, MaxHeight = 700 });
            }
            else if (current.Length <= MaxTextBytes &&
                     new[] { ".txt", ".md", ".cs", ".swift", ".json", ".xml", ".csv", ".log", ".yaml", ".yml", ".html", ".css", ".js", ".ts", ".py", ".sh", ".ps1", ".sql", ".ini", ".toml" }.Contains(entry.Extension))
            {
                var bytes = await ReadBoundedAsync(entry.Path, MaxTextBytes, lifetime.Token);
                lifetime.Token.ThrowIfCancellationRequested();
                var decoded = DecodeText(bytes);
                if (decoded.Truncated)
                    body.Children.Add(new TextBlock { Text = $"Showing the first {MaxTextCharacters:N0} characters. Open the file to read the rest.", Opacity = .65, TextWrapping = TextWrapping.Wrap });
                body.Children.Add(new TextBox { Text = decoded.Text, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = FontFamily.Parse("Cascadia Mono, Consolas, monospace"), MinHeight = 350 });
            }
            else
            {
                var native = NativeFilePreview.TryCreate(entry.Path);
                if (native is not null)
                {
                    nativePreview = native;
                    native.Height = 380;
                    native.CloseRequested += Close;
                    // On failure, the native view is replaced with the reason text unless the
                    // window is closing.
                    native.Failed += reason =>
                    {
                        if (lifetime.IsCancellationRequested) return;
                        body.Children.Remove(native);
                        native.Dispose();
                        nativePreview = null;
                        body.Children.Add(new TextBlock { Text = reason, TextWrapping = TextWrapping.Wrap });
                    };
                    body.Children.Add(native);
                }
                else
                {
                    body.Children.Add(new TextBlock { Text = "Open this file in its default app to view its contents.", TextWrapping = TextWrapping.Wrap });
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or SecurityException)
        {
            if (!lifetime.IsCancellationRequested)
                body.Children.Add(new TextBlock { Text = "Preview unavailable. " + error.Message, TextWrapping = TextWrapping.Wrap });
        }
        finally
        {
            // Runs after success and after handled errors alike, so the fallback button appears
            // even when the preview failed, unless the window was closed.
            if (!entry.IsDirectory && !lifetime.IsCancellationRequested)
            {
                var open = new Button { Content = "Open in default app", HorizontalAlignment = HorizontalAlignment.Left };
                open.Click += (_, _) =>
                {
                    // UseShellExecute makes the OS choose the file's associated application. A
                    // failure changes only the button label.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(entry.Path) { UseShellExecute = true }); }
                    catch (Exception error) when (error is IOException or Win32Exception or InvalidOperationException or SecurityException) { open.Content = "Could not open this file"; }
                };
                body.Children.Add(open);
            }
        }
    }
    /// <summary>
    /// Offline and recall (0x40000 on open, 0x400000 on data access) attributes mark files whose
    /// data is not stored locally. Opening them could start a download.
    /// </summary>
    internal static bool CanReadFile(FileAttributes attributes) =>
        (attributes & (FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000)) == 0;
    internal static async Task<byte[]> ReadBoundedAsync(string path, int maximum, CancellationToken cancellation)
    {
        // FileShare.Read lets other processes keep reading the file, and Asynchronous makes
        // ReadAsync use real asynchronous I/O.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Declared length can be absent from subsequent metadata; enforce it again while reading.
        if (stream.Length > maximum) throw new IOException("This file is too large for the built-in preview.");
        // The length already passed the check against an int maximum, so the checked cast cannot
        // overflow here.
        using var data = new MemoryStream(checked((int)stream.Length));
        var buffer = new byte[81_920];
        while (true)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(), cancellation);
            if (count == 0) break;
            // Counts the bytes actually read, so a file that grows after the length check still
            // stops at maximum.
            if (data.Length + count > maximum) throw new IOException("This file is too large for the built-in preview.");
            data.Write(buffer, 0, count);
        }
        // Covers a cancellation that arrives just as the end of the stream is reached.
        cancellation.ThrowIfCancellationRequested();
        return data.ToArray();
    }
    internal static (string Text, bool Truncated) DecodeText(byte[] bytes)
    {
        // Uses a byte order mark to pick the encoding when one is present; otherwise the reader
        // falls back to its UTF-8 default.
        using var reader = new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true);
        var text = reader.ReadToEnd();
        // A NUL character is treated as the sign of binary content, which rejects the whole file
        // rather than showing garbage.
        if (text.Contains('\0')) throw new IOException("This file contains binary data.");
        // For example, 150,000 decoded characters return the first 100,000 with Truncated true,
        // and 900 characters return all 900 with false.
        return (text.Length > MaxTextCharacters ? text[..MaxTextCharacters] : text, text.Length > MaxTextCharacters);
    }
    internal static Bitmap DecodeImage(byte[] bytes, CancellationToken cancellation, int maximumDimension = MaxPreviewDimension)
    {
        cancellation.ThrowIfCancellationRequested();
        // Only values from 1 through MaxPreviewDimension are accepted, so the dimension is never
        // zero and the cap cannot be raised.
        if (maximumDimension is < 1 or > MaxPreviewDimension)
            throw new ArgumentOutOfRangeException(nameof(maximumDimension));
        if (bytes.Length > MaxImageBytes) throw new IOException("This image is too large for the built-in preview.");
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec is null) throw new IOException("The image is damaged or its format is not supported.");
        var info = codec.Info;
        // The pixel cap is applied to the header's size before any pixels are decoded. A 4000×3000
        // image (12,000,000 pixels) passes; 8000×5000 (40,000,000) is rejected.
        if (info.Width <= 0 || info.Height <= 0 || (long)info.Width * info.Height > MaxDecodedPixels)
            throw new IOException("This image is too large for the built-in preview.");
        // Never upscales. 4000×3000 gives min(1, 1600/4000) = 0.4 and a target of 1600×1200, while
        // 800×600 keeps scale 1.
        var scale = Math.Min(1.0, (double)maximumDimension / Math.Max(info.Width, info.Height));
        // The minimum of 1 keeps extreme aspect ratios valid. A 32000×1 image scales to
        // 1600×round(0.05), which is 0, so the height becomes 1.
        var width = Math.Max(1, (int)Math.Round(info.Width * scale));
        var height = Math.Max(1, (int)Math.Round(info.Height * scale));
        // The codec reports the size it can decode to at this scale, which may differ from the
        // exact target, so that size is checked against the pixel cap too.
        var decodedSize = codec.GetScaledDimensions((float)scale);
        if (decodedSize.Width <= 0 || decodedSize.Height <= 0 ||
            (long)decodedSize.Width * decodedSize.Height > MaxDecodedPixels)
            throw new IOException("This image cannot be decoded within the preview limit.");
        // Decoding straight to BGRA premultiplied matches the pixel format the Avalonia bitmap is
        // built with below.
        using var decoded = SKBitmap.Decode(codec, new SKImageInfo(decodedSize.Width, decodedSize.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        if (decoded is null) throw new IOException("The image is damaged or its format is not supported.");
        cancellation.ThrowIfCancellationRequested();
        // Resampling happens only when the codec's size differs from the target, for example a
        // decode at 2000×1500 resized to 1600×1200.
        using var resized = decoded.Width == width && decoded.Height == height
            ? null
            : decoded.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.Medium);
        var output = resized ?? (decoded.Width == width && decoded.Height == height ? decoded : null);
        if (output is null) throw new IOException("The image could not be resized for preview.");
        cancellation.ThrowIfCancellationRequested();
        // The returned bitmap is built from the pixels of the resized or decoded Skia bitmap,
        // which the using declarations release when the method returns.
        return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, output.GetPixels(), new PixelSize(width, height), new Vector(96, 96), output.RowBytes);
    }
}
