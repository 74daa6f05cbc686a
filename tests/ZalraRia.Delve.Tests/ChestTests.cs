/*
 * Checks the chest refill decision, which weighs a chest's contents, ownership, holding and stamps
 * against a clock and options, and returns an action with stamp changes. The clock is read either
 * as in-game days or as real hours. Most cases start from the shared 30-day options and ask at a
 * fixed day.
 */
using ZalraRia.Delve.Chests;
using ZalraRia.Delve.Engine;

namespace ZalraRia.Delve.Tests;

public class ChestTests
{
    /// <summary>
    /// Fixed UTC origin, so each stamp built from it is reproducible.
    /// </summary>
    static readonly DateTime Utc = new(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Pairs in-game day N with the origin plus N hours, so both halves of a stamp move together
    /// and either clock can be read from it.
    /// </summary>
    static Stamp Day(double day) => Stamp.At(day, Utc.AddHours(day));
    /// <summary>
    /// A 30-unit delay on the in-game day clock, with both resetOpened and restockLoaded on.
    /// </summary>
    static readonly ChestOptions Options = new(ClockKind.InGameDays, 30, resetOpened: true, restockLoaded: true);

    [Fact]
    public void AnEmptiedChestIsStampedThenRefilledAfterTheDelay()
    {
        // The fact arguments are: item count, stamp, seen mark, player-built, held, in use. An
        // empty chest with no stamp at day 5 gets stamped with day 5.
        var first = ChestRefill.Decide(new ChestFacts(0, null, null, false, false, false), Day(5), Options);
        Assert.Equal(ChestAction.Stamp, first.Action);
        Assert.Equal(5, first.NewStamp!.Value.Day);

        var later = new ChestFacts(0, first.NewStamp, null, false, false, false);
        // Day 34 is 29 days after the day-5 stamp, one short of the 30-day delay, so it waits with
        // 1 unit left.
        Assert.Equal(ChestAction.Waiting, ChestRefill.Decide(later, Day(34), Options).Action);
        Assert.Equal(1, ChestRefill.UnitsLeft(later, Day(34), Options));
        // Day 35 is exactly 5 + 30, so the delay counts as met at equality.
        var due = ChestRefill.Decide(later, Day(35), Options);
        Assert.Equal(ChestAction.Restock, due.Action);
        Assert.True(due.ClearsStamp);
    }

    [Theory]
    [InlineData(0, null, true, false, false, true, true, false, ChestAction.SkipPlayerBuilt)]
    [InlineData(null, 5, false, false, false, true, true, false, ChestAction.SkipNeverLoaded)]
    [InlineData(0, null, false, true, false, true, false, false, ChestAction.SkipLoaded)]
    [InlineData(0, 5, false, true, false, true, false, false, ChestAction.ClearStamp)]
    [InlineData(0, 5, false, true, true, true, true, false, ChestAction.SkipLoaded)]
    [InlineData(0, 5, false, true, false, true, true, false, ChestAction.SkipLoaded)]
    [InlineData(3, 5, false, false, false, false, true, false, ChestAction.ClearStamp)]
    [InlineData(3, null, false, false, false, false, true, false, ChestAction.None)]
    [InlineData(3, null, false, false, false, true, true, false, ChestAction.None)]
    [InlineData(3, 5, false, false, false, true, true, false, ChestAction.Restock)]
    [InlineData(0, 30, false, false, false, true, true, true, ChestAction.Restock)]
    public void DecideWeighsBuilderLoadAndClock(int? items, int? stampDay, bool playerBuilt, bool held, bool inUse,
        bool resetOpened, bool restockLoaded, bool regenerateNow, ChestAction expected)
    {
        // The seen mark is always null here, so only the stamp can start the clock.
        var facts = new ChestFacts(items, stampDay is { } d ? Day(d) : null, null, playerBuilt, held, inUse);
        var options = new ChestOptions(ClockKind.InGameDays, 30, resetOpened, restockLoaded);
        // Asked at day 40, a day-5 stamp is 35 days old and past the delay, while a day-30 stamp
        // is only 10 days old and restocks only because regenerateNow forces it.
        Assert.Equal(expected, ChestRefill.Decide(facts, Day(40), options, regenerateNow).Action);
    }

    [Fact]
    public void AHeldChestGivesUpItsStampButKeepsItsOpening()
    {
        // Held chest with restockLoaded off: the stamp is dropped, but the opening is kept.
        var facts = new ChestFacts(0, Day(5), null, false, true, false);
        var decision = ChestRefill.Decide(facts, Day(40), new ChestOptions(ClockKind.InGameDays, 30, true, false));
        Assert.True(decision.KeepOpening);
        Assert.True(decision.ClearsStamp);
    }

    [Fact]
    public void WithRestockLoadedTheClockRunsFromWhenTheChestWasSeenEmpty()
    {
        var facts = new ChestFacts(0, null, Day(2), false, false, false);
        // No stamp, but seen empty at day 2: at day 32 that makes exactly 30 days, so it restocks
        // at once and the new stamp carries day 2.
        var decision = ChestRefill.Decide(facts, Day(32), Options);
        Assert.Equal(ChestAction.Restock, decision.Action);
        Assert.Equal(2, decision.NewStamp!.Value.Day);
        // A seen mark from the future is not trusted: the clock starts now.
        Assert.Equal(ChestAction.Stamp, ChestRefill.Decide(new ChestFacts(0, null, Day(50), false, false, false), Day(32), Options).Action);
    }

    [Fact]
    public void TheRealHourClockReadsTheUtcHalf()
    {
        // Real-hour clock with a 2-hour delay; these stamps carry only a UTC time.
        var options = new ChestOptions(ClockKind.RealHours, 2, true, true);
        var facts = new ChestFacts(0, Stamp.UtcOnly(Utc), null, false, false, false);
        // 1.5 hours waits and 2 hours restocks, so equality again counts as due.
        Assert.Equal(ChestAction.Waiting, ChestRefill.Decide(facts, Stamp.UtcOnly(Utc.AddHours(1.5)), options).Action);
        Assert.Equal(ChestAction.Restock, ChestRefill.Decide(facts, Stamp.UtcOnly(Utc.AddHours(2)), options).Action);
    }
}
