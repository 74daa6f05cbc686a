using System;

namespace ZalraRia.Delve.Engine
{
    /// <summary>
    /// The world's clock read as days: the world time in seconds over the day length gives a
    /// fractional day, and a new whole day begins at each dawn.
    /// </summary>
    public static class WorldClock
    {
        /// <summary>Both halves of now: the fractional world day and the real UTC time.</summary>
        public static Stamp Now(double worldSeconds, double dayLengthSeconds, DateTime utcNow)
            => Stamp.At(worldSeconds / dayLengthSeconds, utcNow);

        /// <summary>The whole world day a time falls in, counted from 0.</summary>
        public static int DayIndex(double worldSeconds, double dayLengthSeconds)
            => (int)Math.Floor(worldSeconds / dayLengthSeconds);

        /// <summary>True when a dawn fell after <paramref name="lastSeconds"/> and by <paramref name="seconds"/>.</summary>
        public static bool DawnBetween(double lastSeconds, double seconds, double dayLengthSeconds)
            => DayIndex(seconds, dayLengthSeconds) > DayIndex(lastSeconds, dayLengthSeconds);

        /// <summary>
        /// Real-hour clocks are read at every check, in-game day clocks at each dawn; a pending
        /// skip-delay request is read at once.
        /// </summary>
        public static bool ShouldSweep(ClockKind clock, bool dawn, bool regenerateNow)
            => regenerateNow || dawn || clock == ClockKind.RealHours;

        /// <summary>A world time stored as ticks (tenths of a microsecond), as a day-only stamp.</summary>
        public static Stamp FromGameTicks(long ticks, double dayLengthSeconds)
            => Stamp.DayOnly((double)ticks / TimeSpan.TicksPerSecond / dayLengthSeconds);
    }
}
