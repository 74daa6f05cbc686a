/*
 * Maps file extensions, folder names and sunburst positions to softened colors. The base tones are
 * desaturated once when the type initializes. Aliases, the extension table and two eight-color
 * palettes all reuse those tones. Known extensions are looked up in the lowercase table. Unknown
 * extensions and folder names go through the 32-bit hash into a palette slot, so the same string
 * always gets the same color. Sunburst wedges start from a hashed branch name or a branch rank,
 * then lighten with depth and, for files, fade toward gray.
 */
using System.Collections.ObjectModel;
using System.Text;

namespace Delve.Core;

/// <summary>
/// Color engine: tones are desaturated by a fixed factor and assigned deterministically
/// from directory names, extensions, and sunburst branches.
/// </summary>
public static class MacPalette {
    /// <summary>
    /// Fraction of each channel's distance from luma that Tone removes; 0.16 keeps 84% of the
    /// original saturation.
    /// </summary>
    public const float Desaturation = 0.16f;
    public const string SourceSha256 = "8f027b340ee74c3fc6cad0dcaaa27f7494736d0982d1b4c649ca4f5639601ca7";

    /// <summary>
    /// Pulls each channel toward the Rec. 601 luma. For blue (0.31, 0.49, 0.91) the luma is about
    /// 0.484, so red becomes 0.484 + (0.31 − 0.484) × 0.84 ≈ 0.338. Gray inputs pass through
    /// unchanged.
    /// </summary>
    private static Rgb Tone(float r, float g, float b) {
        float luma = 0.299f * r + 0.587f * g + 0.114f * b;
        float scale = 1f - Desaturation;
        return new Rgb(luma + (r - luma) * scale, luma + (g - luma) * scale, luma + (b - luma) * scale);
    }

    /// <summary>
    /// Static field initializers run in textual order, so these base tones must stay above the
    /// aliases, the extension map and the palettes that read them. Moved below, those fields would
    /// read the default value instead.
    /// </summary>
    private static readonly Rgb blue   = Tone(0.31f, 0.49f, 0.91f);
    private static readonly Rgb teal   = Tone(0.18f, 0.71f, 0.78f);
    private static readonly Rgb violet = Tone(0.62f, 0.48f, 0.86f);
    private static readonly Rgb pink   = Tone(0.93f, 0.36f, 0.62f);
    private static readonly Rgb rose   = Tone(0.92f, 0.32f, 0.45f);
    private static readonly Rgb green  = Tone(0.31f, 0.78f, 0.51f);
    private static readonly Rgb amber  = Tone(0.93f, 0.70f, 0.27f);
    private static readonly Rgb orange = Tone(0.95f, 0.55f, 0.28f);
    private static readonly Rgb neutral = Tone(0.45f, 0.47f, 0.52f);
    private static readonly Rgb gray   = Tone(0.55f, 0.57f, 0.62f);
    private static readonly Rgb white  = Tone(0.78f, 0.80f, 0.84f);

    /// <summary>
    /// Aliases share the base values, so retuning a base tone also recolors every extension mapped
    /// through its alias; changing amber changes the yellow and olive entries too.
    /// </summary>
    private static readonly Rgb cyan = teal;
    private static readonly Rgb purple = violet;
    private static readonly Rgb magenta = pink;
    private static readonly Rgb red = rose;
    private static readonly Rgb sky = blue;
    private static readonly Rgb yellow = amber;
    private static readonly Rgb olive = amber;
    private static readonly Rgb orangeBrown = orange;
    private static readonly Rgb noExtension = green;

    /// <summary>Extension-to-color map.</summary>
    public static readonly IReadOnlyDictionary<string, Rgb> Extensions =
        new ReadOnlyDictionary<string, Rgb>(new Dictionary<string, Rgb> {
            [""] = noExtension, ["xsub"] = orangeBrown, ["pak"] = olive, ["dll"] = purple,
            ["exe"] = sky, ["sys"] = blue, ["client"] = violet, ["msp"] = cyan, ["zip"] = red,
            ["ff"] = green, ["vhd"] = teal, ["vhdx"] = teal, ["mp4"] = orangeBrown,
            ["pdb"] = gray, ["xpacka"] = white, ["ress"] = white, ["nvph"] = gray,
            ["blp"] = white, ["wem"] = white, ["png"] = sky, ["map"] = cyan, ["node"] = blue,
            ["pack"] = violet, ["pyc"] = rose, ["d"] = magenta,
            ["swift"] = cyan, ["m"] = cyan, ["mm"] = cyan, ["h"] = cyan, ["hpp"] = cyan,
            ["c"] = cyan, ["cpp"] = cyan, ["cc"] = cyan, ["cs"] = cyan, ["rs"] = cyan,
            ["go"] = cyan, ["java"] = cyan, ["kt"] = cyan, ["metal"] = cyan,
            ["py"] = violet, ["rb"] = violet, ["lua"] = violet, ["sh"] = violet, ["zsh"] = violet,
            ["bash"] = violet, ["pl"] = violet, ["php"] = violet,
            ["html"] = amber, ["htm"] = amber, ["css"] = blue, ["scss"] = blue,
            ["sass"] = blue, ["less"] = blue, ["js"] = yellow, ["ts"] = sky, ["jsx"] = yellow,
            ["tsx"] = sky, ["vue"] = green, ["svelte"] = amber,
            ["json"] = yellow, ["yml"] = yellow, ["yaml"] = yellow, ["xml"] = yellow,
            ["toml"] = yellow, ["ini"] = yellow, ["conf"] = yellow, ["cfg"] = yellow,
            ["csv"] = yellow, ["tsv"] = yellow, ["sql"] = yellow, ["plist"] = yellow,
            ["jpg"] = green, ["jpeg"] = green, ["gif"] = green, ["webp"] = green, ["heic"] = green,
            ["heif"] = green, ["tiff"] = green, ["tif"] = green, ["bmp"] = green, ["svg"] = green,
            ["ico"] = green, ["icns"] = green, ["psd"] = green, ["ai"] = green,
            ["mov"] = orangeBrown, ["m4v"] = orangeBrown, ["mkv"] = orangeBrown, ["avi"] = orangeBrown,
            ["webm"] = orangeBrown, ["wmv"] = orangeBrown, ["flv"] = orangeBrown, ["mpg"] = orangeBrown,
            ["mpeg"] = orangeBrown,
            ["mp3"] = teal, ["wav"] = teal, ["flac"] = teal, ["m4a"] = teal, ["aac"] = teal, ["ogg"] = teal,
            ["opus"] = teal, ["aiff"] = teal, ["aif"] = teal, ["pcm"] = teal,
            ["tar"] = red, ["gz"] = red, ["bz2"] = red, ["xz"] = red, ["7z"] = red, ["rar"] = red,
            ["tgz"] = red, ["tbz"] = red, ["lz"] = red, ["lzma"] = red, ["zst"] = red,
            ["dmg"] = sky, ["iso"] = sky, ["img"] = sky, ["vmdk"] = teal, ["qcow2"] = teal,
            ["pkg"] = sky, ["ipa"] = sky,
            ["doc"] = yellow, ["docx"] = yellow, ["rtf"] = yellow, ["odt"] = yellow, ["pages"] = yellow,
            ["txt"] = yellow, ["md"] = yellow, ["xls"] = yellow, ["xlsx"] = yellow, ["ods"] = yellow,
            ["numbers"] = yellow, ["ppt"] = yellow, ["pptx"] = yellow, ["key"] = yellow, ["epub"] = yellow,
            ["mobi"] = yellow, ["pdf"] = rose,
            ["app"] = sky, ["command"] = sky, ["bin"] = sky, ["out"] = sky, ["run"] = sky,
            ["dylib"] = purple, ["so"] = purple, ["framework"] = purple, ["a"] = purple, ["o"] = purple,
            ["obj"] = purple, ["lib"] = purple,
            ["kext"] = blue, ["nib"] = blue, ["xib"] = blue, ["storyboard"] = blue, ["modulemap"] = blue,
            ["xcconfig"] = blue, ["entitlements"] = blue, ["provisionprofile"] = blue,
            ["cache"] = gray, ["tmp"] = gray, ["temp"] = gray, ["lock"] = gray, ["swp"] = gray,
            ["swo"] = gray, ["log"] = gray,
        });

    /// <summary>
    /// Read only by ForExtension for unknown extensions. It holds the same eight tones as
    /// jewelPalette in a different order, so an extension and a folder name with equal hashes can
    /// get different colors.
    /// </summary>
    private static readonly Rgb[] fallbackPalette = {
        blue, teal, violet, pink, green, amber, orange, rose,
    };

    private static readonly Rgb[] jewelPalette = {
        blue, teal, violet, pink, rose, green, amber, orange,
    };

    public static Rgb ForExtension(string extension) {
        // Every table key is lowercase, so lowering the input makes lookups case-insensitive. An
        // empty extension hits the "" entry rather than the hash.
        var key = extension.ToLowerInvariant();
        return Extensions.TryGetValue(key, out var color) ? color : fallbackPalette[Hash(key) % fallbackPalette.Length];
    }

    /// <summary>Ranks children by descending metric, ties broken by ordinal name.</summary>
    public static Dictionary<Entry, int> SunburstBranchRanks(Entry parent) {
        // Children with a zero metric get no rank and are absent from the dictionary, so callers
        // must handle missing keys. Rank 0 is the largest child.
        return parent.Children
            .Where(static child => child.MetricBytes > 0)
            .OrderByDescending(static child => child.MetricBytes)
            .ThenBy(static child => child.Name, StringComparer.Ordinal)
            .Select(static (child, index) => (Child: child, Index: index))
            .ToDictionary(static pair => pair.Child, static pair => pair.Index);
    }

    /// <summary>
    /// An empty name skips the hash. The hash of "" is the start value 2166136261, which would land
    /// in slot 5 instead of slot 0.
    /// </summary>
    public static Rgb ForFolder(string name) =>
        name.Length == 0 ? jewelPalette[0] : jewelPalette[Hash(name) % jewelPalette.Length];

    // Fowler-Noll-Vo
    public static uint Hash(string value) {
        // Each UTF-8 byte is XORed in before the multiply, so a name hashes to the same value on
        // every platform, non-ASCII characters included.
        uint h = 2166136261u;
        foreach (byte b in Encoding.UTF8.GetBytes(value)) { h = (h ^ b) * 16777619u; }
        return h;
    }

    public static Rgb ForWedge(string branch, int depth, bool directory) =>
        ShadeWedge(ForFolder(branch), depth, directory);

    /// <summary>
    /// Ranks past the palette length wrap around; rank 9 reuses slot 1, which is teal.
    /// </summary>
    public static Rgb ForWedge(int branchIndex, int depth, bool directory) =>
        ShadeWedge(jewelPalette[branchIndex % jewelPalette.Length], depth, directory);

    private static Rgb ShadeWedge(Rgb c, int depth, bool directory) {
        // Lightening toward white grows by 4% per depth level and stops at 24%. Depth 3 mixes in
        // 12% white, and depth 6 or deeper mixes in 24%.
        double t = Math.Min(0.24, depth * 0.04);
        double r = c.R + (1 - c.R) * t, g = c.G + (1 - c.G) * t, b = c.B + (1 - c.B) * t;
        // Files move a quarter of the way toward the plain channel average, not the weighted luma,
        // so they look duller than a directory at the same depth.
        if (!directory) {
            double luma = (r + g + b) / 3;
            r += (luma - r) * 0.25; g += (luma - g) * 0.25; b += (luma - b) * 0.25;
        }
        return new Rgb((float)r, (float)g, (float)b);
    }
}
