/*
 * Exercises the reset and respawn rules as pure functions: which outcome a full dungeon gets,
 * which objects survive a wipe, the interior box that is wiped, the spawner interval and arming
 * arithmetic, and the server reset of one-shot spawners behind a player guard. Each case builds
 * its inputs directly and checks what comes back, so no state is shared between tests.
 */
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Reset;
using ZalraRia.Delve.Respawn;

namespace ZalraRia.Delve.Tests;

public class ResetTests
{
    /// <summary>
    /// Wraps a day count in a day-only Stamp so each case can be read in world days.
    /// </summary>
    static Stamp Day(double day) => Stamp.DayOnly(day);

    /// <summary>
    /// Every row is checked on day 40 with a 30-day period. A missing visit gives FirstSight. A
    /// visit on day 25 is only 15 days old, so it waits unless regenerateNow is set. A visit on day
    /// 1 is 39 days old and due, and then the holds decide in this order: player, tombstone, built
    /// together with clearance, then base. A bare "built" hold does not block.
    /// </summary>
    [Theory]
    [InlineData(null, false, "", FullResetOutcome.FirstSight)]
    [InlineData(25, false, "", FullResetOutcome.Waiting)]
    [InlineData(25, true, "", FullResetOutcome.Reset)]
    [InlineData(1, false, "player tombstone built base", FullResetOutcome.PlayerInside)]
    [InlineData(1, false, "tombstone built base", FullResetOutcome.Tombstone)]
    [InlineData(1, false, "built clearance base", FullResetOutcome.Built)]
    [InlineData(1, false, "built base", FullResetOutcome.PlayerBase)]
    [InlineData(1, false, "built", FullResetOutcome.Reset)]
    public void AFullDungeonIsWipedOnceDueAndUnheld(int? visitDay, bool regenerateNow, string holds, FullResetOutcome expected)
    {
        // The holds string is turned into the five flags by substring tests, so a row only lists
        // the words that apply to it.
        var outcome = FullResetRules.Decide(visitDay is { } d ? Day(d) : null, Day(40), ClockKind.InGameDays, 30, regenerateNow,
            holds.Contains("player"), holds.Contains("tombstone"), holds.Contains("built"), holds.Contains("clearance"), holds.Contains("base"));
        Assert.Equal(expected, outcome);
    }

    [Fact]
    public void TheWipeKeepsTheReadySideAndWhatMustStay()
    {
        // Surviving returns the created ids only when the replacement is ready; otherwise the old
        // ids stay.
        long[] old = { 1, 2 }, created = { 3 };
        Assert.Equal(created, FullResetRules.ResetCommit.Surviving(old, created, replacementReady: true));
        Assert.Equal(old, FullResetRules.ResetCommit.Surviving(old, created, replacementReady: false));
        // With the first two flags false, the third flag alone decides between Keep and Remove.
        Assert.Equal(WipeAction.Keep, FullResetRules.Wipe(false, false, true));
        Assert.Equal(WipeAction.Remove, FullResetRules.Wipe(false, false, false));
        Assert.True(FullResetRules.RestoreQueen(FullResetRules.Citadel, false, true));
        Assert.False(FullResetRules.RelockDoor("DG_Cave", true, true));
    }

    [Fact]
    public void TheWipedBoxIsTheZoneAtTheGeneratorsHeightWithAMargin()
    {
        // The x and z extent come from the third vector and the height from the first, each
        // widened by 8 on every side. For x, 0 ± (64/2 + 8) gives ±40. For y, 5000 ± (100/2 + 8)
        // gives 4942 to 5058.
        var box = FullResetRules.Interior(new Vec3(10, 5000, 10), new Vec3(64, 100, 64), new Vec3(0, 0, 0));
        Assert.Equal(new Vec3(-40, 4942, -40), box.Min);
        Assert.Equal(new Vec3(40, 5058, 40), box.Max);
        // A negative size is rejected.
        Assert.Throws<ArgumentException>(() => FullResetRules.Interior(default, new Vec3(-64, 0, -64), default));
    }

    [Theory]
    [InlineData(true, 1800, 210)]
    [InlineData(false, 1800, 0)]
    public void SpawnerIntervalIsDaysInWorldMinutes(bool inDungeon, double daySeconds, double minutes)
    {
        // Inside a dungeon the interval is 7 days of 1800 s, which is 12600 s or 210 minutes.
        // Outside, camps are off, so it is 0.
        var options = new RespawnOptions(camps: false, campDays: 5, dungeons: true, dungeonDays: 7);
        Assert.Equal(minutes, SpawnerRules.MinutesFor(inDungeon, options, daySeconds));
    }

    [Fact]
    public void AnEmptySpawnerIsArmedOnceAndLocallyOnlyOnTheDayClock()
    {
        // A spawner is armed only when its timer is 0, the flag is set and the minutes are a
        // number. A running timer such as 12 returns null, so it is never armed twice.
        Assert.Equal(210f, SpawnerRules.Arm(0f, true, 210));
        Assert.Null(SpawnerRules.Arm(12f, true, 210));
        Assert.Null(SpawnerRules.Arm(0f, false, 210));
        Assert.Null(SpawnerRules.Arm(0f, true, double.NaN));
        Assert.Equal(RespawnApproach.ArmLocal, SpawnerRules.PathFor(true, ClockKind.InGameDays));
        Assert.Equal(RespawnApproach.ServerReset, SpawnerRules.PathFor(true, ClockKind.RealHours));
        // At 1800 s a day is 30 minutes, so 2 days give 60. A value of 0 is not taken literally:
        // it yields 7.5 minutes, a quarter of a day.
        Assert.Equal(60.0, SpawnerRules.ArmMinutes(2, 1800));
        Assert.Equal(7.5, SpawnerRules.ArmMinutes(0, 1800));
        Assert.True(SpawnerRules.InDungeon(new Vec3(0, 3001, 0)));
    }

    /// <summary>
    /// The creature last lived on the given day and it is now day 40 with a 7-day period. A living
    /// creature leaves the spawner alone. Day 38 is only 2 days back, so it waits, and the guard
    /// reports Clear even with a player present. Day 1 is due, so a nearby player blocks the reset
    /// with PlayerNear, and with no player the spawner resets.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, 1, "", SpawnerReset.Leave, GuardResult.Clear)]
    [InlineData(true, true, false, 38, "player", SpawnerReset.Waiting, GuardResult.Clear)]
    [InlineData(true, true, false, 1, "player", SpawnerReset.Blocked, GuardResult.PlayerNear)]
    [InlineData(true, true, false, 1, "", SpawnerReset.Reset, GuardResult.Clear)]
    public void AOneShotSpawnerIsResetOnceItsCreatureIsLongDead(bool oneShot, bool hasSpawned, bool alive, int lastAliveDay,
        string holder, SpawnerReset expected, GuardResult blocked)
    {
        // The guard is centred at the origin with radius 100, so a player at distance 50 is inside
        // it.
        var guard = new GuardInput(default, 100) { Players = holder == "player" ? new[] { new Vec3(50, 0, 0) } : Array.Empty<Vec3>() };
        // The last-alive day is given as ticks of world seconds, day × 1800 s × ticks per second,
        // and LastAlive turns them back using 1800-second days.
        var lastAlive = SpawnerRules.LastAlive(lastAliveDay * 1800L * TimeSpan.TicksPerSecond, 1800);
        Assert.Equal(expected, SpawnerRules.ServerReset(oneShot, hasSpawned, alive, lastAlive, Day(40), ClockKind.InGameDays, 7, guard, out var why));
        Assert.Equal(blocked, why);
    }
}
