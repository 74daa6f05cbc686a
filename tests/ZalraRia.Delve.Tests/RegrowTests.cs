/*
 * Checks regrowth decisions for dungeon resources, the Kall room, world object spots and drifted
 * pieces, all on day-only stamps. Dungeon and Kall cases take a visit stamp, a now stamp, a clock
 * and a delay and give an outcome. Spot cases also pass a guard describing players, holding,
 * building and bases near the spot. The room and zone helpers are tested with worked coordinates.
 */
using ZalraRia.Delve.Engine;
using ZalraRia.Delve.Regrow;

namespace ZalraRia.Delve.Tests;

public class RegrowTests
{
    static Stamp Day(double day) => Stamp.DayOnly(day);

    [Theory]
    [InlineData(null, false, false, false, true, 3, false, DungeonOutcome.FirstSight)]
    [InlineData(null, true, false, false, true, 3, false, DungeonOutcome.Regenerate)]
    [InlineData(1, true, true, true, true, 0, false, DungeonOutcome.BossAlive)]
    [InlineData(1, false, true, false, false, 0, false, DungeonOutcome.NoBossPlace)]
    [InlineData(25, false, false, false, true, 3, false, DungeonOutcome.Waiting)]
    [InlineData(1, false, false, false, true, 0, false, DungeonOutcome.NothingTaken)]
    [InlineData(1, false, true, false, true, 0, false, DungeonOutcome.Regenerate)]
    [InlineData(1, false, false, false, true, 3, true, DungeonOutcome.Occupied)]
    [InlineData(1, false, false, false, true, 3, false, DungeonOutcome.Regenerate)]
    public void DungeonResourcesRegrowOnceDueAndEmpty(int? visitDay, bool regenerateNow, bool bossKind, bool bossAlive,
        bool bossPlaceKnown, int missing, bool occupied, DungeonOutcome expected)
    {
        // Now is day 40 with a 30-day delay. A first visit records first sight unless
        // regenerateNow forces regeneration. A live boss blocks even a forced run. Day 25 is only
        // 15 days ago, so it waits. A non-boss kind with nothing missing has nothing taken.
        var outcome = DungeonRegrowRules.Decide(visitDay is { } d ? Day(d) : null, Day(40), ClockKind.InGameDays, 30,
            regenerateNow, bossKind, bossAlive, bossPlaceKnown, missing, occupied);
        Assert.Equal(expected, outcome);
    }

    [Fact]
    public void DungeonCountdownShowsTheFullDelayWhileInside()
    {
        // Inside, the full 30 is shown. Outside, 5 of the 30 days have passed since day 10,
        // leaving 25.
        Assert.Equal(30, DungeonRegrowRules.UnitsLeft(Day(10), Day(15), ClockKind.InGameDays, 30, inside: true));
        Assert.Equal(25, DungeonRegrowRules.UnitsLeft(Day(10), Day(15), ClockKind.InGameDays, 30, inside: false));
        // A point 4 across and 1 up lies within the clearance of 8, so the spot is not clear.
        Assert.False(DungeonRegrowRules.SpotClear(new Vec3(0, 5000, 0), 8, new[] { new Vec3(4, 5001, 0) }));
    }

    [Theory]
    [InlineData(false, false, DungeonOutcome.Regenerate)]
    [InlineData(true, false, DungeonOutcome.BossAlive)]
    [InlineData(false, true, DungeonOutcome.Occupied)]
    public void KallReturnsOnlyToAnEmptyRoomWithoutHim(bool alive, bool occupied, DungeonOutcome expected)
        => Assert.Equal(expected, KallRoom.Decide(Day(1), Day(40), ClockKind.InGameDays, 30, false, alive, occupied));

    [Fact]
    public void KallStandsWhereTheRoomsYawTurnsHim()
    {
        // A room at yaw 90 puts Kall at about (1200.48, 5002, 2050) facing 270. His height is 5002
        // whatever the room's height.
        var (position, yaw) = KallRoom.BossSpot(new Vec3(1000, 0, 2000), 90);
        Assert.Equal(1200.48f, position.X, 2);
        Assert.Equal(5002f, position.Y);
        Assert.Equal(2050f, position.Z, 2);
        Assert.Equal(270f, yaw);
        // Yaw -270 also gives 270, so the angle is wrapped.
        Assert.Equal(270f, KallRoom.BossSpot(default, -270).Yaw);
        Assert.True(KallRoom.Inside(new Vec3(1200, 5002, 2080), position));
        // A point at the entrance's X and Z but 5002 high is not at the entrance, while one 20
        // across and 30 up is.
        Assert.False(KallRoom.AtEntrance(new Vec3(1000, 5002, 2000), new Vec3(1000, 0, 2000)));
        Assert.True(KallRoom.AtEntrance(new Vec3(1020, 30, 2000), new Vec3(1000, 0, 2000)));
    }

    [Theory]
    [InlineData(SpotState.Whole, 0, false, "", SpotOutcome.Whole)]
    [InlineData(SpotState.Missing, 0, false, "", SpotOutcome.Restore)]
    [InlineData(SpotState.Damaged, 0, false, "", SpotOutcome.Replace)]
    [InlineData(SpotState.Missing, 10, false, "", SpotOutcome.Waiting)]
    [InlineData(SpotState.Missing, 10, true, "", SpotOutcome.Restore)]
    [InlineData(SpotState.Missing, 0, false, "player", SpotOutcome.Near)]
    [InlineData(SpotState.Missing, 0, false, "held", SpotOutcome.Restore)]
    [InlineData(SpotState.Damaged, 0, false, "held", SpotOutcome.Near)]
    [InlineData(SpotState.Missing, 0, false, "built", SpotOutcome.Built)]
    [InlineData(SpotState.Missing, 0, false, "built above", SpotOutcome.Restore)]
    [InlineData(SpotState.Missing, 0, false, "base", SpotOutcome.Restore)]
    public void WorldObjectsReturnUnlessSomethingHoldsThemBack(SpotState state, int days, bool regenerateNow, string holder, SpotOutcome expected)
    {
        // The spot centre is (0, 10, 0). A player 6 away makes it Near. A piece built 5 away makes
        // it Built, but one at height 4000 does not. A base of radius 50 at the origin does not
        // stop a restore.
        var guard = new GuardInput(new Vec3(0, 10, 0), 10)
        {
            Players = holder == "player" ? new[] { new Vec3(6, 10, 0) } : Array.Empty<Vec3>(),
            HeldByPlayer = holder == "held",
            Clearance = 8,
            Built = holder == "built" ? new[] { new Vec3(5, 10, 0) } : holder == "built above" ? new[] { new Vec3(5, 4000, 0) } : Array.Empty<Vec3>(),
            Bases = holder == "base" ? new[] { new Area(default, 50) } : Array.Empty<Area>(),
        };
        // With 4 days between day 10 and day 14, a 10-day delay waits unless regenerateNow.
        // Holding by a player stops only a damaged spot.
        Assert.Equal(expected, RegrowRules.Decide(state, 10, 14, days, regenerateNow, guard));
    }

    [Fact]
    public void ASpotVisitedTodayWaitsAtLeastADay()
    {
        var guard = new GuardInput(default, 10);
        // Even with a zero delay, the same day waits and the next day restores.
        Assert.Equal(SpotOutcome.Waiting, RegrowRules.Decide(SpotState.Missing, 10, 10, 0, false, guard));
        Assert.Equal(SpotOutcome.Restore, RegrowRules.Decide(SpotState.Missing, 10, 11, 0, false, guard));
        // With no visit stamp, DecideAt waits. Five days from day 40 to day 45 meets the 5-day
        // delay.
        Assert.Equal(SpotOutcome.Waiting, RegrowRules.DecideAt(SpotState.Missing, null, Day(50), ClockKind.InGameDays, 5, false, guard));
        Assert.Equal(SpotOutcome.Restore, RegrowRules.DecideAt(SpotState.Missing, Day(40), Day(45), ClockKind.InGameDays, 5, false, guard));
    }

    [Fact]
    public void ZonesAreCentredOnMultiplesOfTheZoneSize()
    {
        // 31.9 stays in zone 0 and 32 moves to zone 1, while -32 stays in zone 0 and -32.1 goes to
        // -1.
        Assert.Equal((0, 0), RegrowRules.Zone(new Vec3(31.9f, 0, -32f)));
        Assert.Equal((1, -1), RegrowRules.Zone(new Vec3(32f, 0, -32.1f)));
        // From the origin, zone 1 is reached within 32, but zone 2 is not within 63.
        Assert.True(RegrowRules.ZoneNear((1, 0), new Vec3(0, 0, 0), 32));
        Assert.False(RegrowRules.ZoneNear((2, 0), new Vec3(0, 0, 0), 63));
    }

    [Fact]
    public void DriftedPiecesAreMatchedNearestFirst()
    {
        // In list order spot 1 would take object 10 and leave spot 2 without a piece in range.
        var spots = new[] { new DriftSpot(1, new Vec3(0, 0, 0)), new DriftSpot(2, new Vec3(5, 0, 0)) };
        // Each piece sits 1 from its nearest spot, so nearest-first pairing moves nothing.
        var objects = new[] { new DriftObject(10, new Vec3(4, 0, 0), true), new DriftObject(11, new Vec3(-1, 0, 0), true) };
        var settled = DriftRules.Settle(spots, objects);
        Assert.Empty(settled.Moves);
        Assert.Empty(settled.NewObjects);
        Assert.False(settled.BlockMissingRestore);
    }

    [Fact]
    public void DriftPairsALoneLeftoverAndKeepsNewWholePieces()
    {
        var spots = new[] { new DriftSpot(1, new Vec3(0, 0, 0)), new DriftSpot(2, new Vec3(100, 0, 0)) };
        // The non-whole piece 11 is the only leftover and moves onto the unmatched spot 2.
        var lone = DriftRules.Settle(spots, new[] { new DriftObject(10, new Vec3(1, 0, 0), true), new DriftObject(11, new Vec3(50, 0, 0), false) });
        Assert.Equal(new DriftMove(2, 11), Assert.Single(lone.Moves));
        Assert.False(lone.BlockMissingRestore);

        // With one spot, the second whole piece is reported as new.
        var extra = DriftRules.Settle(spots.Take(1).ToArray(), new[] { new DriftObject(10, new Vec3(1, 0, 0), true), new DriftObject(11, new Vec3(50, 0, 0), true) });
        Assert.Equal(new[] { 11 }, extra.NewObjects);

        // Both pieces are far from every spot, so nothing moves and restoring missing pieces is
        // blocked.
        var unsure = DriftRules.Settle(spots, new[] { new DriftObject(12, new Vec3(500, 0, 0), true), new DriftObject(13, new Vec3(600, 0, 0), true) });
        Assert.Empty(unsure.Moves);
        Assert.True(unsure.BlockMissingRestore);
        // A NaN for the third argument is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => DriftRules.Settle(spots, Array.Empty<DriftObject>(), float.NaN));
    }
}
