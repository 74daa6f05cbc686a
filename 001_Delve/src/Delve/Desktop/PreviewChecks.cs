/*
 * Self-checks for the preview window and account-picture loading, run against a live owner window
 * on the UI thread. Run feeds FilePreviewWindow's static decoders and readers with generated PNGs,
 * a forged header, text bytes and temp files. It then opens real preview windows to check theme
 * tracking, failure messages and cancellation on close. Every check goes through Require, which
 * throws on the first failure, so the final PASS line prints only when all of them held. Await
 * pumps the dispatcher while it waits, so UI-thread continuations can run from this synchronous
 * code.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Delve.Core;
using SkiaSharp;

namespace Delve.Desktop;

internal static class PreviewChecks
{
    internal static void Run(Window owner)
    {
        // Empty, too-short and plain-text bytes must each be rejected with IOException
        // specifically, since ExpectUnsafe lets any other exception escape.
        foreach (var invalid in new[] { Array.Empty<byte>(), new byte[] { 0, 1, 2, 3 }, Encoding.UTF8.GetBytes("not a JPEG") })
            ExpectUnsafe(invalid);
        // Each size must come out within 1600 on both sides without growing: 2400x1200 has to
        // shrink, while 12x8 may stay 12x8 but never exceed it.
        foreach (var (width, height) in new[] { (12, 8), (1, 4096), (2400, 1200), (1200, 2400) })
        using (var image = FilePreviewWindow.DecodeImage(Png(width, height), CancellationToken.None))
        {
            Require(image.PixelSize.Width > 0 && image.PixelSize.Width <= 1600
                && image.PixelSize.Height > 0 && image.PixelSize.Height <= 1600,
                "both preview dimensions are bounded and positive");
            Require(image.PixelSize.Width <= width && image.PixelSize.Height <= height, "small images are never upscaled");
        }
        // Builds a real 1x1 PNG, then rewrites the IHDR width and height fields, at offsets 16 and
        // 20 after the 8-byte signature and the chunk length and type, to claim 8192x4096.
        var oversized = Png(1, 1);
        BinaryPrimitives.WriteInt32BigEndian(oversized.AsSpan(16), 8192);
        BinaryPrimitives.WriteInt32BigEndian(oversized.AsSpan(20), 4096);
        // The CRC over the IHDR type and its 13 data bytes (offset 12, 17 bytes) is recomputed and
        // stored at 29, so the header stays valid and rejection has to come from the claimed size,
        // not a checksum error.
        BinaryPrimitives.WriteUInt32BigEndian(oversized.AsSpan(29), PngCrc(oversized.AsSpan(12, 17)));
        ExpectUnsafe(oversized);
        using (var source = new CancellationTokenSource())
        {
            // The token is cancelled before the call, so DecodeImage must observe it up front and
            // throw instead of returning a bitmap.
            source.Cancel();
            try
            {
                using var _ = FilePreviewWindow.DecodeImage(Png(1, 1), source.Token);
                throw new InvalidOperationException("Cancelled image unexpectedly decoded.");
            }
            catch (OperationCanceledException) { }
        }
        Require(FilePreviewWindow.CanReadFile(FileAttributes.Normal), "local files are eligible");
        // This pairs raw attribute bits with the named Offline flag, so each placeholder marker is
        // rejected alone.
        foreach (var placeholder in new[] { FileAttributes.Offline, (FileAttributes)0x40000, (FileAttributes)0x400000 })
            Require(!FilePreviewWindow.CanReadFile(placeholder), "offline and recall placeholders are not read");
        // A UTF-16 little-endian preamble followed by the payload must decode to the payload
        // alone, with the marker stripped.
        Require(FilePreviewWindow.DecodeText(Encoding.Unicode.GetPreamble()
            .Concat(Encoding.Unicode.GetBytes("hello Ω")).ToArray()).Text == "hello Ω", "text preview honors byte-order marks");
        try
        {
            // The embedded zero byte marks these bytes as binary, so DecodeText must refuse them
            // with IOException.
            FilePreviewWindow.DecodeText(new byte[] { 65, 0, 66 });
            throw new InvalidOperationException("Binary text unexpectedly accepted.");
        }
        catch (IOException) { }
        // 100010 characters go in and exactly 100000 come out with Truncated set, so the cut is
        // both applied and reported.
        var clipped = FilePreviewWindow.DecodeText(Encoding.UTF8.GetBytes(new string('x', 100010)));
        Require(clipped.Truncated && clipped.Text.Length == 100000, "long text is explicitly truncated");
        // A unique temp folder keeps the files apart, and the finally block deletes it recursively
        // even when a check throws.
        var directory = Path.Combine(Path.GetTempPath(), "delve-preview-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var corrupt = Path.Combine(directory, "corrupt.jpg");
            File.WriteAllText(corrupt, "invalid image");
            // TryLoadPicture reports both failures by returning null, not by throwing.
            Require(ProfileAvatar.TryLoadPicture(corrupt) is null
                && ProfileAvatar.TryLoadPicture(Path.Combine(directory, "missing.png")) is null,
                "missing and corrupt OS account pictures retain the avatar fallback");
            var oversizedAccount = Path.Combine(directory, "oversized.png");
            // Reuses the forged 8192x4096 header from above as an account picture file.
            File.WriteAllBytes(oversizedAccount, oversized);
            Require(ProfileAvatar.TryLoadPicture(oversizedAccount) is null,
                "oversized OS account picture metadata is rejected before decoding");
            var portrait = Path.Combine(directory, "profile.png");
            // A 1x4096 strip must come back within 128 on both sides, so the height limit is
            // enforced and not only the width.
            File.WriteAllBytes(portrait, Png(1, 4096));
            using (var account = ProfileAvatar.TryLoadPicture(portrait))
                Require(account is not null && account.PixelSize.Width is > 0 and <= 128
                    && account.PixelSize.Height is > 0 and <= 128,
                    "OS account pictures constrain portrait height as well as width");
            try
            {
                // The 13-byte file exceeds the 1-byte limit, so the read must fail with
                // IOException; Await rethrows the task's own exception, which lets this catch
                // match.
                Await(FilePreviewWindow.ReadBoundedAsync(corrupt, 1, CancellationToken.None));
                throw new InvalidOperationException("Oversized file unexpectedly read.");
            }
            catch (IOException) { }
            using (var source = new CancellationTokenSource())
            {
                source.Cancel();
                try
                {
                    // The limit of 100 would admit the file, so only the pre-cancelled token can
                    // stop this read.
                    Await(FilePreviewWindow.ReadBoundedAsync(corrupt, 100, source.Token));
                    throw new InvalidOperationException("Cancelled file unexpectedly read.");
                }
                catch (OperationCanceledException) { }
            }
            foreach (var path in new[] { corrupt, Path.Combine(directory, "missing.png") })
            {
                // A corrupt file and a missing file both go through the full window path: show,
                // wait for loading, lay out, then inspect the visual tree.
                var window = new FilePreviewWindow(new Entry(Path.GetFileName(path), path, isDirectory: false));
                try
                {
                    window.Show(owner);
                    Await(window.Loading);
                    window.UpdateLayout();
                    var app = Application.Current!;
                    var original = app.RequestedThemeVariant;
                    foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
                    {
                        // RunJobs lets the theme change propagate before the window brush is
                        // compared with the variant's MacWorkspace resource colour.
                        app.RequestedThemeVariant = variant;
                        Dispatcher.UIThread.RunJobs();
                        app.TryGetResource("MacWorkspace", variant, out var expected);
                        Require(window.Background is ISolidColorBrush current
                            && expected is ISolidColorBrush resource
                            && current.Color == resource.Color,
                            "an open preview follows appearance changes without losing text contrast");
                    }
                    // The original variant is restored so later checks and the host app keep their
                    // appearance.
                    app.RequestedThemeVariant = original;
                    Require(window.GetVisualDescendants().OfType<TextBlock>()
                        .Any(text => text.Text?.StartsWith("Preview unavailable.", StringComparison.Ordinal) == true),
                        "corrupt and missing files show a friendly failure");
                    Require(window.GetVisualDescendants().OfType<Button>()
                        .Any(button => Equals(button.Content, "Open in default app")), "failed previews retain the explicit fallback action");
                }
                finally { window.Close(); }
            }
            var imagePath = Path.Combine(directory, "portrait.png");
            File.WriteAllBytes(imagePath, Png(1200, 2400));
            var textPath = Path.Combine(directory, "notes.txt");
            File.WriteAllText(textPath, new string('x', 180000));
            // The large image and the 180000-character text give loading enough work that the
            // window can be closed while it is still pending.
            foreach (var path in new[] { imagePath, textPath })
            {
                var window = new FilePreviewWindow(new Entry(Path.GetFileName(path), path, isDirectory: false));
                window.Show(owner);
                window.Close();
                // Children are counted right after Close; once Loading completes the count must be
                // unchanged, so a closed window adds neither preview content nor fallback buttons.
                var panel = (StackPanel)((ScrollViewer)window.Content!).Content!;
                var fallbackChildren = panel.Children.Count;
                Await(window.Loading);
                Require(panel.Children.Count == fallbackChildren, "closing during an asynchronous preview prevents late content and fallback controls");
            }
        }
        finally { Directory.Delete(directory, true); }
        Console.WriteLine("PASS: corrupt/oversized image handling, bounded image and text previews, placeholder checks, fallback actions, and close cancellation.");
    }
    private static byte[] Png(int width, int height)
    {
        // Encodes a solid-colour bitmap of the requested size as PNG bytes, giving a valid image
        // of any shape for the checks.
        using var bitmap = new SKBitmap(width, height, false);
        bitmap.Erase(SKColors.CornflowerBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
    private static uint PngCrc(ReadOnlySpan<byte> data)
    {
        // Bitwise reflected CRC-32 as PNG chunks use it: start from all ones, fold in each byte
        // one bit at a time, then invert the result.
        uint crc = uint.MaxValue;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) == 0 ? crc >> 1 : (crc >> 1) ^ 0xEDB88320;
        }
        return ~crc;
    }
    internal static void Require(bool condition, string message)
    {
        // The Preview prefix shows which suite failed, and throwing stops Run at the first broken
        // check.
        if (!condition) throw new InvalidOperationException("Preview: " + message);
    }
    internal static void Await(Task operation)
    {
        // Polls up to 5000 times with a 1 ms sleep, running queued UI jobs on each pass so
        // dispatcher-posted continuations can finish the task.
        for (var i = 0; i < 5_000 && !operation.IsCompleted; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(1);
        }
        Require(operation.IsCompleted, "fixture operation must finish");
        // GetResult rethrows the task's original exception rather than an AggregateException, so
        // callers can catch IOException or OperationCanceledException directly; the last RunJobs
        // flushes work queued on completion.
        operation.GetAwaiter().GetResult();
        Dispatcher.UIThread.RunJobs();
    }
    internal static void ExpectUnsafe(byte[] bytes)
    {
        // Only IOException counts as rejection: a successful decode throws, and any other
        // exception escapes and fails the run.
        try
        {
            using var _ = FilePreviewWindow.DecodeImage(bytes, CancellationToken.None);
            throw new InvalidOperationException("Unsafe image unexpectedly decoded.");
        }
        catch (IOException) { }
    }

}
