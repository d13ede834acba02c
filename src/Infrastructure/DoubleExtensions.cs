/*
 * Formats a double with at least digits integer digits and exactly decimals fraction digits,
 * optionally cutting off extra decimals instead of rounding them.
 */
using System;

namespace JalreTor.Infrastructure
{
    public static class DoubleExtensions
    {
        public static string ToString(this double value, int digits, int decimals, bool truncate = false, IFormatProvider formatProvider = null)
        {
            // With value 3.14159, digits 2 and decimals 3, the format is "00.000" and the result
            // is "03.142". With truncate set, the value first becomes 3.141, giving "03.141".
            return (truncate ? (Math.Truncate(value * Math.Pow(10, decimals)) / Math.Pow(10, decimals)) : value).ToString(String.Format("{0}.{1}", new string('0', digits), new string('0', decimals)), formatProvider);
        }
    }
}
