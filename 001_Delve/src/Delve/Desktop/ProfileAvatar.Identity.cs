using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Delve.Desktop;

internal sealed partial class ProfileAvatar
{
    /// <summary>
    /// Shows the Windows account picture when there is one, else the identity's initial, else a
    /// person glyph, on a brand-tinted circle.
    /// </summary>
    internal void SetIdentity(string? identity)
    {
        Background = new SolidColorBrush(Brand, 0.16);
        if (AccountPicture.Value is { } picture)
            Child = new Image { Source = picture, Stretch = Stretch.UniformToFill, Width = size, Height = size };
        else if (IdentityInitial(identity) is { } initial)
            Child = new TextBlock { Text = initial, FontSize = size * 0.45, FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Brand), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
        else
            Child = new PathIcon { Data = Geometry.Parse(Person), Width = size * 0.5, Height = size * 0.5,
                Foreground = new SolidColorBrush(Brand) };
    }

    /// <summary>
    /// Decodes an account picture at up to 128 pixels a side through the preview's bounded image
    /// decoder (the preview's byte limit too); a missing, unreadable, corrupt or oversized picture gives null.
    /// </summary>
    internal static Bitmap? TryLoadPicture(string path)
    {
        try
        {
            // Read synchronously: this runs on the UI thread, where waiting on the async reader would deadlock.
            using var stream = File.OpenRead(path);
            if (stream.Length > FilePreviewWindow.MaxImageBytes) return null;
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return FilePreviewWindow.DecodeImage(bytes, CancellationToken.None, 128);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException or System.Security.SecurityException)
        {
            return null;
        }
    }
}
