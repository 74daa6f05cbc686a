using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalraRia.Delve.Engine
{
    /// <summary>
    /// When something happened, as a world day, a UTC time, or both.
    /// </summary>
    public readonly struct Stamp
    {
        /// <summary>
        /// A half that is missing keeps a zero or default value, so read HasDay and HasUtc before
        /// Day or Utc.
        /// </summary>
        private Stamp(double day, DateTime utc, bool hasDay, bool hasUtc) { Day = day; Utc = utc; HasDay = hasDay; HasUtc = hasUtc; }

        public double Day { get; }
        public DateTime Utc { get; }
        public bool HasDay { get; }
        public bool HasUtc { get; }

        public static Stamp At(double day, DateTime time)
        {
            if (double.IsNaN(day) || double.IsInfinity(day)) throw new ArgumentException("Expected a finite world day.", nameof(day));
            // Unspecified times are refused because ToUniversalTime would have to guess their
            // offset.
            if (time.Kind == DateTimeKind.Unspecified) throw new ArgumentException("Expected a UTC or local time, not an unspecified one.", nameof(time));
            return new Stamp(day, time.ToUniversalTime(), true, true);
        }

        public static Stamp DayOnly(double day)
        {
            if (double.IsNaN(day) || double.IsInfinity(day)) throw new ArgumentException("Expected a finite world day.", nameof(day));
            return new Stamp(day, default(DateTime), true, false);
        }

        public static Stamp UtcOnly(DateTime time)
        {
            if (time.Kind == DateTimeKind.Unspecified) throw new ArgumentException("Expected a UTC or local time, not an unspecified one.", nameof(time));
            return new Stamp(0, time.ToUniversalTime(), false, true);
        }

        /// <summary>A stamp missing one half has it filled from <paramref name="now"/>.</summary>
        public Stamp CompletedWith(Stamp now) => new Stamp(
            HasDay ? Day : now.Day, HasUtc ? Utc : now.Utc, HasDay || now.HasDay, HasUtc || now.HasUtc);

        public override string ToString() => (HasDay ? "day " + Day.ToString("0.###", CultureInfo.InvariantCulture) : "day ?")
                                           + " / "
                                           + (HasUtc ? Utc.ToString("u", CultureInfo.InvariantCulture) : "utc ?");
    }

    /// <summary>
    /// Delays are read the same way everywhere: clamped, with a fallback for values that are not
    /// finite, and measured in the clock's own unit.
    /// </summary>
    public static class ClockRules
    {
        public const double MinDelay = 0.25;
        public const double MaxDays = 3650;    // Ten in-game years.
        public const double MaxHours = 87600;  // Ten years, in hours.

        /// <summary>
        /// Bad input becomes the fallback, and the result is kept between MinDelay and the clock's
        /// maximum; for example NaN gives 30, 0 gives 0.25, and 5000 days gives 3650.
        /// </summary>
        public static double Clamp(ClockKind clock, double delay, double fallback = 30)
        {
            if (double.IsNaN(delay) || double.IsInfinity(delay)) delay = fallback;
            return Math.Min(clock == ClockKind.RealHours ? MaxHours : MaxDays, Math.Max(MinDelay, delay));
        }

        /// <summary>
        /// How long it has been. In the clock's own unit, and zero when either stamp lacks it.
        /// Never negative.
        /// </summary>
        public static double Elapsed(ClockKind clock, Stamp since, Stamp now)
        {
            if (clock == ClockKind.RealHours)
            {
                if (!since.HasUtc || !now.HasUtc) return 0;
                return Math.Max(0, (now.Utc - since.Utc).TotalHours);
            }
            if (!since.HasDay || !now.HasDay) return 0;
            return Math.Max(0, now.Day - since.Day);
        }

        public static bool Due(ClockKind clock, double delay, Stamp since, Stamp now)
            => Elapsed(clock, since, now) >= Clamp(clock, delay) - 1e-9;

        public static double Remaining(ClockKind clock, double delay, Stamp since, Stamp now)
            => Math.Max(0, Clamp(clock, delay) - Elapsed(clock, since, now));

        /// <summary>
        /// The time remaining, or null when there is no usable stamp to measure from, and whether
        /// the site is due or was requested.
        /// </summary>
        public static (double? remaining, bool due) Inspect(ClockKind clock, double delay, Stamp? since, Stamp now, bool requested)
        {
            // A stamp is usable only when both stamps carry the half this clock reads; otherwise
            // remaining is null rather than a false zero.
            bool haveStamp = since.HasValue && (clock == ClockKind.RealHours
                ? since.Value.HasUtc && now.HasUtc
                : since.Value.HasDay && now.HasDay);
            double? remaining = haveStamp ? Remaining(clock, delay, since.Value, now) : null;
            // A request makes the site due even when there is nothing to measure from.
            return (remaining, requested || (haveStamp && Due(clock, delay, since.Value, now)));
        }

        /// <summary>Whole units still to go, rounded up.</summary>
        public static int WholeUnitsLeft(double remaining) => remaining <= 1e-9 ? 0 : (int)Math.Ceiling(remaining - 1e-9);
    }

    /// <summary>
    /// The engine's own world keys.
    /// </summary>
    public static class DelveKeys
    {
        public const string ChestSinceDay = "delve.chest.since_day";
        public const string ChestSinceUtc = "delve.chest.since_utc";
        public const string ChestFirstBy = "delve.chest.first_by";
        public const string ChestFirstDay = "delve.chest.first_day";
        public const string ChestLastBy = "delve.chest.last_by";
        public const string ChestLastDay = "delve.chest.last_day";

        public const string FullResetRetry = "delve.fullreset.retry";

        private static string Stem(DelveKind kind) => "delve." + kind.ToString().ToLowerInvariant();
        public static string Spots(DelveKind kind) => Stem(kind) + ".spots";
        public static string VisitDay(DelveKind kind) => Stem(kind) + ".visit_day";
        public static string VisitUtc(DelveKind kind) => Stem(kind) + ".visit_utc";

        public static IReadOnlyList<string> Fixed { get; } = Array.AsReadOnly(new[]
        { ChestSinceDay, ChestSinceUtc, ChestFirstBy, ChestFirstDay, ChestLastBy, ChestLastDay, FullResetRetry });

        /// <summary>The day is stored plus one, so zero marks a day that was never stored.</summary>
        public static float EncodeDay(Stamp? stamp) => stamp.HasValue && stamp.Value.HasDay ? (float)(stamp.Value.Day + 1) : 0;
        /// <summary>
        /// Zero ticks marks a time that was never stored.
        /// </summary>
        public static long EncodeUtc(Stamp? stamp) => stamp.HasValue && stamp.Value.HasUtc ? stamp.Value.Utc.Ticks : 0;

        public static Stamp? Decode(float dayPlusOne, long utcTicks)
        {
            bool day = dayPlusOne > 0 && !float.IsNaN(dayPlusOne) && !float.IsInfinity(dayPlusOne);
            // Out-of-range ticks are treated as absent, not as an error.
            bool utc = utcTicks > 0 && utcTicks <= DateTime.MaxValue.Ticks;
            // Subtracting one undoes the plus-one from EncodeDay.
            if (day && utc) return Stamp.At(dayPlusOne - 1, new DateTime(utcTicks, DateTimeKind.Utc));
            if (day) return Stamp.DayOnly(dayPlusOne - 1);
            if (utc) return Stamp.UtcOnly(new DateTime(utcTicks, DateTimeKind.Utc));
            return null;
        }
    }
}
