/*
 * Checks the settings catalogue and the notice helpers. It covers how out-of-rule values are
 * repaired, lookup by id, the per-kind tables, cheat safe values and construction guards, dawn
 * detection and sweep timing, duration keys, the completeness of the notice key catalogue, and the
 * biome notice cooldown. Only NoticeCooldown carries state, so its test depends on the order of
 * its calls.
 */
using ZalraRia.Delve.Config;
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Localization;

namespace ZalraRia.Delve.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsKeepValuesInsideTheirRules()
    {
        // Out-of-range values are clamped: 1 rises to the minimum of 5, a boxed 1000 falls to 64,
        // 1e9 is capped at 87600, and 0 is floored at 0.25. NaN and an enum value outside the
        // defined set fall back to the default.
        Assert.Equal(5, DelveSettings.General.CheckIntervalSeconds.Normalize(1));
        Assert.Equal(64, DelveSettings.General.MaxActionsPerTick.NormalizeBoxed(1000));
        Assert.Equal(30f, DelveSettings.Chests.Delay.Normalize(float.NaN));
        Assert.Equal(87600f, DelveSettings.Chests.Delay.Normalize(1e9f));
        Assert.Equal(0.25f, DelveSettings.Chests.Delay.Normalize(0));
        Assert.Equal(ClockKind.InGameDays, DelveSettings.Chests.Clock.Normalize((ClockKind)7));
        // A boxed int where a float is expected is not converted; it falls back to the default of
        // 30.
        Assert.Equal(30f, DelveSettings.Chests.Delay.NormalizeBoxed(3));
        // List entries are trimmed and empty ones dropped. Languages match without regard to case
        // and come back in canonical casing, an unknown name becomes English, and null becomes
        // empty.
        Assert.Equal("a,b", DelveSettings.Chests.Exclude.Normalize(" a, ,b "));
        Assert.Equal("Korean", DelveSettings.Notices.ServerLanguage.Normalize(" korean "));
        Assert.Equal("English", DelveSettings.Notices.ServerLanguage.Normalize("Klingon"));
        Assert.Equal("", DelveSettings.Import.ImportedSources.Normalize(null!));
    }

    [Fact]
    public void EverySettingIsFoundByItsIdAndEachKindByItsOwn()
    {
        // Ids are unique ignoring case, so Find can trim its input and ignore case. An unknown id
        // returns null, and hidden settings such as ImportedSources are left out of Visible.
        Assert.Equal(DelveSettings.All.Count, DelveSettings.All.Select(s => s.Id.ToLowerInvariant()).Distinct().Count());
        Assert.Same(DelveSettings.Rooms.CaveMax, DelveSettings.Find("  rooms.cave max rooms "));
        Assert.Null(DelveSettings.Find("Rooms.Nothing"));
        Assert.DoesNotContain(DelveSettings.Import.ImportedSources, DelveSettings.Visible);
        foreach (var kind in Enum.GetValues<DelveKind>())
            Assert.Equal(kind, DelveSettings.Kind(kind).Kind);
        // The resource kinds are exactly these five, in this order, and every world-object kind
        // carries a visit radius.
        Assert.Equal(new[] { DelveKind.MudPiles, DelveKind.FrostCaveCrystals, DelveKind.BlackCores, DelveKind.Morkhalla, DelveKind.Hole },
            DelveSettings.Resources.Select(k => k.Kind));
        Assert.All(DelveSettings.WorldObjects, k => Assert.NotNull(k.VisitRadius));
    }

    [Fact]
    public void ACheatDefaultsToItsSafeValue()
    {
        // Only cheat settings carry a safe value. A cheat whose safe value is not its default, a
        // default outside its range, and an untrimmed section are all rejected at construction.
        Assert.Equal(false, DelveSettings.Cheats.RegenerateWithoutWaiting.SafeValue);
        Assert.Null(DelveSettings.General.Enabled.SafeValue);
        Assert.Throws<ArgumentException>(() => DelveSetting.Toggle("Cheats", "Bad", true, SettingScope.Cheat, "a cheat", safe: false));
        Assert.Throws<ArgumentException>(() => DelveSetting.Integer("S", "K", 12, 0, 10, SettingScope.Local, "out of range"));
        Assert.Throws<ArgumentException>(() => DelveSetting.Toggle(" S", "K", true, SettingScope.Local, "untrimmed"));
    }

    /// <summary>
    /// With 1800-second days a dawn lies between two times when they fall in different days, going
    /// forward. 1799 to 1800 crosses the boundary, 1800 to 3599 stays in one day, and time running
    /// backwards gives no dawn.
    /// </summary>
    [Theory]
    [InlineData(100, 1900, true)]
    [InlineData(1799, 1800, true)]
    [InlineData(1800, 3599, false)]
    [InlineData(1900, 100, false)]
    public void ADawnFallsWhereANewWorldDayBegins(double last, double now, bool dawn)
        => Assert.Equal(dawn, WorldClock.DawnBetween(last, now, 1800));

    /// <summary>
    /// The day clock sweeps only at dawn or when regenerateNow is set; the hour clock sweeps on
    /// every check.
    /// </summary>
    [Theory]
    [InlineData(ClockKind.InGameDays, false, false, false)]
    [InlineData(ClockKind.InGameDays, true, false, true)]
    [InlineData(ClockKind.InGameDays, false, true, true)]
    [InlineData(ClockKind.RealHours, false, false, true)]
    public void DayClocksAreSweptAtDawnAndHourClocksAtEveryCheck(ClockKind clock, bool dawn, bool regenerateNow, bool sweep)
        => Assert.Equal(sweep, WorldClock.ShouldSweep(clock, dawn, regenerateNow));

    /// <summary>
    /// Only a count of exactly one takes the singular key, and 0 takes the plural. The count is
    /// returned unchanged beside the key.
    /// </summary>
    [Theory]
    [InlineData(ClockKind.InGameDays, 1, "days_one")]
    [InlineData(ClockKind.InGameDays, 0, "days_many")]
    [InlineData(ClockKind.RealHours, 1, "hours_one")]
    [InlineData(ClockKind.RealHours, 5, "hours_many")]
    public void DurationsPickTheSingularOnlyForOne(ClockKind clock, int units, string key)
        => Assert.Equal((key, units), NoticeText.Duration(clock, units));

    [Fact]
    public void EveryNoticeKeyTheTextsBuildIsInTheCatalog()
    {
        // Keys must be unique. Every site kind paired with every notice, and every biome kind,
        // must build a key in the catalogue.
        var keys = DelveTextKeys.All.Select(k => k.Key).ToHashSet();
        Assert.Equal(keys.Count, DelveTextKeys.All.Count);
        foreach (var (kind, _) in DelveTextKeys.SiteKinds)
            foreach (var notice in Enum.GetValues<SiteNotice>())
                Assert.Contains(NoticeText.Site(kind, notice), keys);
        foreach (var (kind, _) in DelveTextKeys.BiomeKinds)
            Assert.Contains(NoticeText.Biome(kind), keys);
        Assert.Equal("morkhalla_due", NoticeText.Site(DelveKind.Morkhalla, SiteNotice.Due));
        Assert.Contains("guard_playernear", keys);
        // Chests is not a site kind and Hole not a biome kind, so building their keys throws.
        Assert.Throws<ArgumentException>(() => NoticeText.Site(DelveKind.Chests, SiteNotice.Due));
        Assert.Throws<ArgumentException>(() => NoticeText.Biome(DelveKind.Hole));
        // For HistoryOnce, named placeholders are stored with doubled braces, while ChestRefill
        // keeps its positional {0}. FromCatalog undoes the doubling.
        Assert.Equal("{{last}}", DelveTextKeys.ToCatalog(DelveTextKeys.HistoryOnce, "{last}"));
        Assert.Equal("{0}", DelveTextKeys.ToCatalog(DelveTextKeys.ChestRefill, "{0}"));
        Assert.Equal("{last}", DelveTextKeys.FromCatalog(DelveTextKeys.HistoryOnce, DelveTextKeys.ToCatalog(DelveTextKeys.HistoryOnce, "{last}")));
    }

    [Fact]
    public void ABiomeNoticeComesOnEnteringOncePerCooldown()
    {
        // With a 10-unit cooldown per player, a notice comes only on being inside after the
        // cooldown has passed since the last notice. Player 1 gets one at 0 but none at 1, 2 or 5
        // and gets one again at 12. Player 2 is tracked separately, and Forget clears its entry,
        // so it is notified again at 6. An empty biome name still notifies.
        var cooldown = new NoticeCooldown();
        Assert.True(cooldown.Enter(1, "Mistlands", true, 0, 10));
        Assert.False(cooldown.Enter(1, "Mistlands", true, 1, 10));
        Assert.False(cooldown.Enter(1, "Mistlands", false, 2, 10));
        Assert.False(cooldown.Enter(1, "Mistlands", true, 5, 10));
        Assert.True(cooldown.Enter(2, "Mistlands", true, 5, 10));
        Assert.False(cooldown.Enter(1, "Mistlands", false, 11, 10));
        Assert.True(cooldown.Enter(1, "Mistlands", true, 12, 10));
        cooldown.Forget(2);
        Assert.True(cooldown.Enter(2, "Mistlands", true, 6, 10));
        Assert.False(cooldown.Enter(3, null!, false, 0, 10));
        Assert.True(cooldown.Enter(3, "", true, 1, 10));
    }
}
