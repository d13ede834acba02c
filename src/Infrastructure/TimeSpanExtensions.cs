/*
 * Formats a TimeSpan starting from a largest component, either given by the caller or taken as the
 * span's largest nonzero part, and ending with seconds that have a fraction. Parts are joined with
 * the culture's time separator, and the numbers are formatted through the
 * DoubleExtensions.ToString overload.
 */
using System;
using System.Globalization;

namespace JalreTor.Infrastructure
{
    public static class TimeSpanExtensions
    {
        public static string ToString(this TimeSpan timeSpan, TimeComponent? maxTimeComponent, int digits = 1, int decimals = 4, bool truncate = false, CultureInfo culture = null)
        {
            var actualCulture = culture ?? CultureInfo.CurrentCulture;
            var ts = actualCulture.DateTimeFormat.TimeSeparator;
            // TimeSpan custom formats need literal characters escaped, so the separator is
            // prefixed with a backslash on both sides of "mm".
            var fs = "\\" + ts + "mm\\" + ts;

            if (digits < 0)
                throw new ArgumentException("Digits cannot be less than zero.");
            if (decimals < 0)
                throw new ArgumentException("Decimals cannot be less than zero.");

            // A null maxTimeComponent falls back to the largest nonzero part, so 0:05:07 is shown
            // from minutes and a zero span is shown in seconds.
            var actualTimeComponent = maxTimeComponent ?? GetDefaultTimeComponent(timeSpan);
            if (actualTimeComponent == TimeComponent.Day)
                return timeSpan.Days.ToString("D" + digits) + timeSpan.ToString("\\.hh" + fs) + FormatSeconds(timeSpan, 2, decimals, truncate, actualCulture);
            if (actualTimeComponent == TimeComponent.Hour)
                return Convert.ToInt32(Math.Truncate(timeSpan.TotalHours)).ToString("D" + digits) + timeSpan.ToString(fs) + FormatSeconds(timeSpan, 2, decimals, truncate, actualCulture);
            if (actualTimeComponent == TimeComponent.Minute)
                return Convert.ToInt32(Math.Truncate(timeSpan.TotalMinutes)).ToString("D" + digits) + ts + FormatSeconds(timeSpan, 2, decimals, truncate, actualCulture);
            if (actualTimeComponent == TimeComponent.Second)
                return timeSpan.TotalSeconds.ToString(digits, decimals, truncate, actualCulture);
            else
                return timeSpan.TotalMilliseconds.ToString(digits, decimals, truncate, actualCulture);
        }

        private static TimeComponent GetDefaultTimeComponent(TimeSpan timeSpan)
        {
            if (timeSpan.Days != 0)
                return TimeComponent.Day;
            else if (timeSpan.Hours != 0)
                return TimeComponent.Hour;
            else if (timeSpan.Minutes != 0)
                return TimeComponent.Minute;
            else
                return TimeComponent.Second;
        }

        private static string FormatSeconds(TimeSpan timeSpan, int digits, int decimals, bool truncate, IFormatProvider formatProvider)
        {
            // Whole seconds plus the sub-second remainder; for example, 4 s and 500 ms give 4.5.
            // Abs keeps a minus sign out of the seconds part.
            var seconds = Math.Abs(timeSpan.Seconds + (timeSpan.TotalMilliseconds % 1000) / 1000);
            return seconds.ToString(digits, decimals, truncate, formatProvider);
        }
    }
}
