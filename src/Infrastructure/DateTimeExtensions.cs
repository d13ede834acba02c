/*
 * Formats dates with sub-second digits and turns instants into integer day numbers counted from 1
 * January 2000, where each day starts dayStartShift after midnight. The end-date variants count an
 * instant that falls exactly on a day boundary as part of the previous day.
 */
using System;
using System.Globalization;

namespace JalreTor.Infrastructure
{
    public static class DateTimeExtensions
    {
        public static string ToDetailedString(this DateTime dateTime)
        {
            // The default date/time text is followed by the current culture's decimal separator
            // and four fraction-of-second digits from the "ffff" specifier.
            return string.Format("{0}{1}{2:ffff}", dateTime, CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, dateTime);
        }

        public static DateTimeOffset CreateDateTimeOffset(DateTime localTime, DateTime utcTime)
        {
            // The offset is the local time minus the UTC time. For example, local 14:00 and UTC
            // 12:00 give an offset of +02:00.
            return new DateTimeOffset(localTime, localTime - utcTime);
        }

        public static int AsStartDate(this DateTimeOffset date, TimeSpan dayStartShift)
        {
            // With a 4-hour shift, 2000-01-02 03:00 becomes 2000-01-01 23:00, which is about 0.96
            // days, so Floor gives day 0. Instants before 2000 floor down to negative numbers.
            return Convert.ToInt32(Math.Floor((date.Subtract(dayStartShift) - new DateTimeOffset(2000, 1, 1, 0, 0, 0, date.Offset)).TotalDays));
        }

        public static int AsStartDate(this DateTime date, TimeSpan dayStartShift)
        {
            return Convert.ToInt32(Math.Floor((date.Subtract(dayStartShift) - new DateTime(2000, 1, 1)).TotalDays));
        }

        public static int AsEndDate(this DateTimeOffset date, TimeSpan dayStartShift)
        {
            // With a shift of zero, 2000-01-03 00:00 has start date 2 but end date 1, so an
            // exclusive end at midnight closes the day before.
            return date.Subtract(dayStartShift).TimeOfDay == TimeSpan.Zero ? date.AsStartDate(dayStartShift) - 1 : date.AsStartDate(dayStartShift);
        }

        public static int AsEndDate(this DateTime date, TimeSpan dayStartShift)
        {
            return date.Subtract(dayStartShift).TimeOfDay == TimeSpan.Zero ? date.AsStartDate(dayStartShift) - 1 : date.AsStartDate(dayStartShift);
        }
    }
}
