/*
 * Converts between DateTime and fractional-day doubles counted from the DoubleDateOffset tick
 * epoch, and formats dates with the current culture's short patterns. Negative doubles use a split
 * encoding: the whole part moves days backward while the fraction still moves forward.
 */
using System.Globalization;

namespace System;

public static class DateTimeEx
{
    private const double NegOADateMinAsDouble = -657435.0;
    private const double OADateMaxAsDouble = 2958466.0;
    private const long DoubleDateOffset = 599264352000000000L;
    private const long OADateMinAsTicks = 31242239136000000L;
    private const double MillisPerDay = 86400000.0;

    /// <summary>
    /// Rounds half away from zero before truncating to whole milliseconds, so 2.5 becomes 3 and
    /// -2.5 becomes -3. A millisecond count whose tick value would overflow a long is rejected.
    /// </summary>
    private static DateTime AddRoundedMilliseconds(this DateTime d, double ms)
    {
        if (ms * TimeSpan.TicksPerMillisecond > long.MaxValue || ms * TimeSpan.TicksPerMillisecond < long.MinValue)
            throw new ArgumentOutOfRangeException();
        ms = ms + (ms <= 0 ? -0.5 : 0.5);
        long ticks = ((long)ms) * TimeSpan.TicksPerMillisecond;
        return d.AddTicks(ticks);
    }

    public static DateTime FromOADate(double d)
    {
        if (d <= NegOADateMinAsDouble || d >= OADateMaxAsDouble)
            throw new ArgumentException(nameof(d), "[-657435,2958466]");
        DateTime dt = new DateTime(DoubleDateOffset);
        // Example: -1.5 ceils to -1, so the date moves back one day and then forward by -1 -
        // (-1.5) = 0.5 day, ending half a day before the epoch.
        if (d < 0)
        {
            double days = Math.Ceiling(d);
            dt = AddRoundedMilliseconds(dt, days * MillisPerDay);
            double totalDays = days - d;
            return AddRoundedMilliseconds(dt, totalDays * MillisPerDay);
        }
        return AddRoundedMilliseconds(dt, d * MillisPerDay);
    }

    public static double ToOADate(this DateTime d)
    {
        long ticks = d.Ticks;
        if (ticks == 0) return 0.0;
        if (ticks < OADateMinAsTicks) return -657434.999;
        TimeSpan diff = new TimeSpan(d.Ticks - DoubleDateOffset);
        double val = diff.TotalDays;
        // Reverses the split encoding for pre-epoch times that have a fraction. For example, -0.5
        // days gives days = -0, so (-2) - (-0.5) = -1.5, which FromOADate maps back to -0.5 days.
        if (ticks < DoubleDateOffset && val != Math.Ceiling(val))
        {
            double days = Math.Ceiling(val);
            return (days - 2) - (val - days);
        }
        // Clamps results at or above the upper bound to just below it, inside the range that
        // FromOADate accepts.
        if (val >= OADateMaxAsDouble) val = 2958465.99999999;
        return val;
    }

    public static string ToShortDateString(this DateTime d)
    {
        return d.ToString(DateTimeFormatInfo.CurrentInfo.ShortDatePattern);
    }

    public static string ToShortTimeString(this DateTime d)
    {
        return d.ToString(DateTimeFormatInfo.CurrentInfo.ShortTimePattern);
    }
}
