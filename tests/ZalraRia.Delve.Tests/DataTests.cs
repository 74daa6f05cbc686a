/*
 * Checks the file readers: a small YAML subset reader, the sites, rooms and dungeons files built
 * on it, and a key-value cfg reader. Each reader collects errors with line numbers instead of
 * throwing, and keeps defaults for entries it refuses. The room rules merge configured overrides,
 * file overrides and clamping into effective counts.
 */
using ZalraRia.Delve.Conversion;
using ZalraRia.Delve.Data;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Rooms;

namespace ZalraRia.Delve.Tests;

public class DataTests
{
    [Fact]
    public void MiniYamlReadsSectionsScalarsMapsAndComments()
    {
        var errors = new List<string>();
        // Mixes CRLF and LF endings and tab indentation, quotes keys and values, puts a comment
        // after a map, and has a # inside a quoted scalar that must survive.
        var text = "# top\r\nsites:\r\n  DG_Cave: {entrance: 40, 'inside': \"160\"}  # radii\r\n  note: \"a # b\"\r\nother:\n\tkey: 'x'\n";
        var sections = MiniYaml.Read(text, errors);
        Assert.Empty(errors);
        var cave = sections["sites"][0];
        Assert.Equal((3, "DG_Cave", null), (cave.Line, cave.Name, cave.Scalar));
        // The lookup under INSIDE finds the quoted 'inside' key, so map keys ignore case, and
        // quotes are stripped from values.
        Assert.Equal("160", cave.Map!["INSIDE"]);
        Assert.Equal("a # b", sections["sites"][1].Scalar);
        Assert.Equal("x", sections["other"].Single().Scalar);
    }

    /// <summary>
    /// Only the first error is checked. The second row reports outside-a-section as well, after its
    /// first error. Keys x and X clash because case is ignored.
    /// </summary>
    [Theory]
    [InlineData("sites:\n  no colon here", "line 2: expected")]
    [InlineData("sites: 5\n  a: 1", "takes no value")] // and then: outside a section
    [InlineData("  a: 1", "outside a section")]
    [InlineData("sites:\n  a: {x: 1, X: 2}", "malformed")]
    [InlineData("sites:\n  a: {x: 1", "malformed")]
    public void MiniYamlReportsWhatItCannotRead(string text, string error)
    {
        var errors = new List<string>();
        MiniYaml.Read(text, errors);
        Assert.Contains(error, errors.First());
    }

    [Fact]
    public void SitesFileGivesRadiiAndKeepsDefaultsForBadEntries()
    {
        var file = SitesFile.Parse("sites:\n  DG_Cave: {entrance: 12.5, inside: 300}\n  DG_Hole: {entrance: 40}\n  DG_Far: {entrance: 1, inside: 2001}\n  DG_Text: 5\n");
        // The cave keeps both radii. Every other entry falls back to the passed defaults 1 and 2:
        // the hole lacks inside, 2001 is refused where 300 is kept, and a plain scalar is no map.
        // A null name also gets the defaults.
        Assert.Equal((12.5f, 300f), file.RadiiOf("DG_Cave", 1, 2));
        Assert.Equal((1f, 2f), file.RadiiOf("DG_Hole", 1, 2));
        Assert.Equal((1f, 2f), file.RadiiOf(null!, 1, 2));
        Assert.Equal(3, file.Errors.Count);
        Assert.StartsWith("line 3: 'DG_Hole'", file.Errors[0]);
    }

    [Fact]
    public void RoomsFileTakesOverridesAndRefusesWhatItMayNotSet()
    {
        var file = RoomsFile.Parse("overrides:\n  DG_GoblinCamp: {min: 30, max: 34}\n  DG_Custom: {min: 50, max: 5}\n" +
                                   "  DG_Cave: {min: 30, max: 34}\n  DG_Hildir_Cave: {min: 30, max: 34}\n  DG_Bad: {min: x, max: 3}\n");
        // The cave entry is refused because the Rooms section sets it, the Hildir cave is refused,
        // and a non-number min is refused. The custom entry is kept even though its min exceeds
        // its max.
        Assert.Equal(new[] { "DG_Custom", "DG_GoblinCamp" }, file.Overrides.Keys.OrderBy(k => k));
        Assert.Collection(file.Errors,
            e => Assert.Contains("set in the Rooms section", e),
            e => Assert.Contains("Hildir", e),
            e => Assert.Contains("needs {min", e));
        // Only the custom generator is outside the vanilla list.
        Assert.Equal(new[] { "DG_Custom" }, RoomRules.Unknown(file, RoomRules.VanillaGenerators));
    }

    [Theory]
    [InlineData("DG_Cave", "30/50")]
    [InlineData("DG_ForestCrypt", "20/40")]
    [InlineData("DG_SunkenCrypt", "25/200")]
    [InlineData("DG_GoblinCamp", "30/34")]
    [InlineData("DG_Custom", "50/50")]
    [InlineData("DG_DvergrTown", "20/40")]
    [InlineData("DG_Unlisted", null)]
    [InlineData("DG_Hildir_Cave", null)]
    public void RoomCountsComeFromTheConfigThenTheFile(string generator, string? expected)
    {
        // Enabled with global counts 20/40 and three per-generator overrides, the first disabled.
        // The cases show the last two giving the sunken crypt 25/200 and the cave 30/50.
        var settings = new RoomSettings(true, 20, 40, new RoomOverride(false, 99, 99), new RoomOverride(true, 25, 200), new RoomOverride(true, 30, 50));
        var file = RoomsFile.Parse("overrides:\n  DG_GoblinCamp: {min: 30, max: 34}\n  DG_Custom: {min: 50, max: 5}\n");
        // GoblinCamp takes 30/34 from the file. The custom entry of min 50 and max 5 comes out as
        // 50/50, so max is raised to min. Unlisted and Hildir generators get null.
        Assert.Equal(expected, RoomRules.Effective(generator, settings, file)?.ToString());
    }

    [Fact]
    public void RoomCountsAreClampedToWhatIsSafeAndOffWhenDisabled()
    {
        Assert.Null(RoomRules.Effective("DG_Cave", new RoomSettings(false, 20, 40, default, default, default), RoomsFile.Empty));
        // Min 200 with max 50 ends at 120/120. Min -5 with max 5000 ends at 10/1000.
        Assert.Equal(new RoomCounts(120, 120), RoomRules.Clamp(200, 50));
        Assert.Equal(new RoomCounts(10, 1000), RoomRules.Clamp(-5, 5000));
    }

    [Fact]
    public void DungeonsFileReadsModesAndFallsBackToDefaults()
    {
        // Mode words ignore case. Sometimes, a number, and a map are refused and leave their
        // defaults in place.
        var file = DungeonsFile.Parse("# modes\ndungeons:\n  DG_ForestCrypt: full\n  DG_Cave: Off\n  DG_Hole: Sometimes\n  DG_MorkHalla: 2\n  DG_DvergrTown: {mode: Full}\n");
        Assert.Equal(DungeonMode.Full, file.ModeOf("DG_ForestCrypt"));
        Assert.Equal(DungeonMode.Off, file.ModeOf("DG_Cave"));
        Assert.Equal(DungeonMode.Resources, file.ModeOf("DG_Hole"));
        Assert.Equal(DungeonMode.Resources, file.ModeOf("DG_MorkHalla"));
        // A generator missing from the file, and a null name, read as Off.
        Assert.Equal(DungeonMode.Off, file.ModeOf("DG_GoblinCamp"));
        Assert.Equal(DungeonMode.Off, file.ModeOf(null!));
        // Only the two valid lines are stored.
        Assert.Equal(2, file.Modes.Count);
        // The substring keeps the error prefix up to the closing quote of the name, and the line
        // numbers count the comment line.
        Assert.Equal(new[] { "line 5: 'DG_Hole'", "line 6: 'DG_MorkHalla'", "line 7: 'DG_DvergrTown'" },
            file.Errors.Select(e => e.Substring(0, e.IndexOf("' ") + 1)));
    }

    [Fact]
    public void DungeonsFileIsWrittenSortedAndReadsBack()
    {
        var modes = new Dictionary<string, DungeonMode> { ["DG_Cave"] = DungeonMode.Full, ["DG_Ash"] = DungeonMode.Off };
        var text = DungeonsFile.Write(modes);
        // Output is sorted by name, so DG_Ash precedes DG_Cave.
        Assert.True(text.IndexOf("DG_Ash: Off", StringComparison.Ordinal) < text.IndexOf("DG_Cave: Full", StringComparison.Ordinal));
        var read = DungeonsFile.Parse(text);
        Assert.Empty(read.Errors);
        Assert.Equal(modes.OrderBy(p => p.Key), read.Modes.OrderBy(p => p.Key));
    }

    [Fact]
    public void WithMissingListsNewGeneratorsAtTheirDefaultsOnly()
    {
        var modes = new Dictionary<string, DungeonMode> { ["DG_Cave"] = DungeonMode.Full };
        // Null means nothing new was added.
        Assert.Null(DungeonsFile.WithMissing(modes, new[] { "DG_Cave" }));
        // A duplicate generator is added once, at its default: Resources for the hole and Off for
        // the goblin camp. The existing Full is kept.
        var merged = DungeonsFile.WithMissing(modes, new[] { "DG_Cave", "DG_Hole", "DG_GoblinCamp", "DG_Hole" })!;
        Assert.Equal(DungeonMode.Full, merged["DG_Cave"]);
        Assert.Equal(DungeonMode.Resources, merged["DG_Hole"]);
        Assert.Equal(DungeonMode.Off, merged["DG_GoblinCamp"]);
        Assert.Equal(3, merged.Count);
    }

    [Fact]
    public void CfgFileReadsSectionsAndTypedValues()
    {
        // Keys before any section go under the empty section. Lines starting with # or ; are
        // comments, but a ; inside a value stays. A line with no key is skipped.
        var cfg = CfgFile.Parse("top = 1\r\n# comment\r\n[General]\r\n; also a comment\r\nOn = TRUE\r\nCount = 42\r\nRatio = 1.5\r\nBad = NaN\r\nNote = x ;y\r\n=skipped\r\n[Other]\r\nCount = 7\r\nOnly = yes\r\n");
        Assert.Equal("1", cfg.Text("", "top"));
        Assert.True(cfg.Bool("General", "On"));
        // Only true-style words count as Bool, so yes gives null. Int refuses 1.5 and Float
        // refuses NaN.
        Assert.Null(cfg.Bool("Other", "Only"));
        Assert.Equal(42, cfg.Int("General", "Count"));
        Assert.Null(cfg.Int("General", "Ratio"));
        Assert.Equal(1.5f, cfg.Float("General", "Ratio"));
        Assert.Null(cfg.Float("General", "Bad"));
        Assert.Equal("x ;y", cfg.Text("General", "Note"));
        Assert.Null(cfg.Text("General", "Missing"));
        Assert.Equal("Other", cfg.SectionOf("Only"));
        // A key found in two sections has no single section, so SectionOf gives null.
        Assert.Null(cfg.SectionOf("Count"));
        // The eight entries are top, On, Count, Ratio, Bad, Note, and the Other section's Count
        // and Only.
        Assert.Equal(8, cfg.Entries.Count());
    }
}
