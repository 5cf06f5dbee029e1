/*
 * Cuts DateTime and TimeOnly values down to the minute or second by dropping the smaller parts,
 * keeping DateTime.Kind. Also formats dates and times as strings built from the given separators,
 * using 24-hour hours.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PelteVia;

[EditorBrowsable(EditorBrowsableState.Never)]
public static class DateTimeExtensions
{
    public static DateTime RoundToMinute(this DateTime dateTime)
    {
        // Truncates rather than rounds: 10:45:59.900 becomes 10:45:00, and ticks below a
        // millisecond are dropped as well.
        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, 0, dateTime.Kind);
    }

    public static DateTime RoundToSecond(this DateTime dateTime)
    {
        return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, 0, dateTime.Kind);
    }

    public static TimeOnly RoundToMinute(this TimeOnly dateTime)
    {
        return new TimeOnly(dateTime.Hour, dateTime.Minute, 0, 0);
    }

    public static TimeOnly RoundToSecond(this TimeOnly dateTime)
    {
        return new TimeOnly(dateTime.Hour, dateTime.Minute, dateTime.Second, 0);
    }

    public static string ToFileString(this DateTime dateTime, char separator = '-', char dateTimeSeparator = '_')
    {
        // The separators are spliced into a custom format string, so with the defaults a time of
        // 14:05:09 ends in _14-05-09. A ':' or '/' separator is read as the culture's time or date
        // separator.
        return dateTime.ToString($"yyyy{separator}MM{separator}dd{dateTimeSeparator}HH{separator}mm{separator}ss");
    }

    public static string ToFileString(this DateOnly dateOnly, char separator = '-')
    {
        return dateOnly.ToString($"yyyy{separator}MM{separator}dd");
    }

    public static string ToFileString(this TimeOnly timeOnly, char separator = '-')
    {
        return timeOnly.ToString($"HH{separator}mm{separator}ss");
    }
}
