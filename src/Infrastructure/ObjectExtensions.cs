/*
 * Converts loosely typed values, such as values read from data records, into typed values.
 * ConvertTo returns the default for null or DBNull only where the target can hold null. It passes
 * through values already of the target type and otherwise uses Convert.ChangeType with the
 * invariant culture. The As* methods cast directly when the boxed type already matches and fall
 * back to Convert. Each AsNullable* variant maps null or DBNull to null before calling its
 * non-nullable counterpart. IsAnyOf tests whether a value is in a list, using the default comparer
 * or one the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalreTor.Infrastructure
{
    public static class ObjectExtensions
    {
        public static T ConvertTo<T>(this object value)
        {
            if (value == null || value == DBNull.Value)
            {
                // Boxing default(T) gives null only for reference types and Nullable<T>, so a null
                // passed to ConvertTo<int> throws while ConvertTo<int?> or ConvertTo<string>
                // returns null.
                if (!Equals(default(T), null))
                    throw new InvalidCastException(string.Format("Cannot assign value null to type {0}.", typeof(T)));
                return default(T);
            }
            if (value is T)
                return (T)value;

            // For a nullable target the value is converted to the underlying type, because
            // ChangeType cannot produce Nullable<T> itself; e.g. ConvertTo<int?> on the string
            // "42" converts to int 42, and the cast then wraps it as int?.
            Type targetType = typeof(T).UnderlyingSystemType;
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(targetType) ?? targetType, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return IsAnyOf(value, EqualityComparer<T>.Default, values);
        }

        public static bool IsAnyOf<T>(this T value, IEqualityComparer<T> comparer, params T[] values)
        {
            // Stops at the first match; an empty values array gives false.
            return values.Any(arrayValue => comparer.Equals(value, arrayValue));
        }

        public static bool IsNull(this object value)
        {
            return value == null || value == DBNull.Value;
        }

        /// <summary>
        /// A null value converts to 0 here, so callers that must tell null apart from zero use
        /// AsNullableByte.
        /// </summary>
        public static byte AsByte(this object value)
        {
            // Convert.ToByte throws OverflowException for numbers outside 0 to 255, e.g. 300.
            return value is byte ? (byte)value : Convert.ToByte(value);
        }

        public static byte? AsNullableByte(this object value)
        {
            return IsNull(value) ? null : (byte?)value.AsByte();
        }
        
        public static int AsInt32(this object value)
        {
            return value is int ? (int)value : Convert.ToInt32(value);
        }

        public static int? AsNullableInt32(this object value)
        {
            return IsNull(value) ? null : (int?)value.AsInt32();
        }

        public static long AsInt64(this object value)
        {
            return value is long ? (long)value : Convert.ToInt64(value);
        }

        public static long? AsNullableInt64(this object value)
        {
            return IsNull(value) ? null : (long?)value.AsInt64();
        }

        public static double AsDouble(this object value)
        {
            return value is double ? (double)value : Convert.ToDouble(value);
        }

        public static double? AsNullableDouble(this object value)
        {
            return IsNull(value) ? null : (double?)value.AsDouble();
        }

        public static DateTime AsDateTime(this object value)
        {
            // Convert.ToDateTime parses a string with the current culture, unlike ConvertTo, which
            // uses the invariant culture.
            return value is DateTime ? (DateTime)value : Convert.ToDateTime(value);
        }

        public static DateTime? AsNullableDateTime(this object value)
        {
            return IsNull(value) ? null : (DateTime?)value.AsDateTime();
        }

        public static bool AsBoolean(this object value)
        {
            return value is bool ? (bool)value : Convert.ToBoolean(value);
        }

        public static bool? AsNullableBoolean(this object value)
        {
            return IsNull(value) ? null : (bool?)value.AsBoolean();
        }
    }
}
