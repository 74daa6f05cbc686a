/*
 * A round avatar control that ignores input, with helpers for its content: a letter initial picked
 * from an identity string and, on Windows, the user's account picture. The picture is looked up
 * once per process, trying registry-listed image paths first and a per-user bitmap second, and is
 * null wherever nothing loads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Delve.Desktop;

internal sealed partial class ProfileAvatar : Border
{
    private const string Person = "M8,1 A3,3 0 1 1 8,7 A3,3 0 1 1 8,1 Z M2,15 L2,12 C2,9 4,8 8,8 C12,8 14,9 14,12 L14,15 Z";
    private readonly double size;

    public ProfileAvatar(double size, string identity)
    {
        this.size = size;
        Width = Height = size;
        // Half the size as corner radius makes a circle, ClipToBounds trims any picture to it, and
        // hit testing is off so input reaches the control underneath.
        CornerRadius = new CornerRadius(size / 2);
        ClipToBounds = true;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        IsHitTestVisible = false;
        SetIdentity(identity);
    }

    /// <summary>
    /// Returns the first grapheme whose first rune is a letter, else the first grapheme: " 42bob"
    /// gives "B", "123" gives "1", and blank or null gives null.
    /// </summary>
    internal static string? IdentityInitial(string? identity)
    {
        if (string.IsNullOrWhiteSpace(identity)) return null;
        var text = identity.Trim().ToUpperInvariant();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            var element = enumerator.GetTextElement();
            if (Rune.IsLetter(Rune.GetRuneAt(element, 0))) return element;
        }
        return StringInfo.GetNextTextElement(text);
    }

    private static readonly Color Brand = Color.Parse("#2870E0");
    /// <summary>
    /// Lazy runs the lookup at most once and shares the resulting bitmap, or null, across all
    /// avatars.
    /// </summary>
    private static readonly Lazy<Bitmap?> AccountPicture = new(LoadAccountPicture);
    private static Bitmap? LoadAccountPicture()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            if (identity.User is { } sid)
            {
                using var registration = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\AccountPicture\Users\" + sid.Value);
                // The sizes are tried in this order, and the first path that loads wins.
                foreach (var size in new[] { 96, 192, 240, 448, 64, 48, 40, 32, 1080 })
                    if (registration?.GetValue("Image" + size) is string path && TryLoadPicture(path) is { } picture)
                        return picture;
            }
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            // The domain backslash becomes '+', and any name containing invalid file-name
            // characters is skipped.
            foreach (var name in new[] { identity.Name.Replace('\\', '+'), Environment.UserName })
                if (name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && TryLoadPicture(Path.Combine(legacy, name + ".bmp")) is { } picture)
                    return picture;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or InvalidOperationException or ArgumentException or NotSupportedException) { }
        return null;
    }
}
