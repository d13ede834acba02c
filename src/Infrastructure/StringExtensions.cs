/*
 * Removes a required suffix from a string and splits text into lines whatever line-ending style it
 * uses.
 */
using System;

namespace JalreTor.Infrastructure
{
    public static class StringExtensions
    {
        public static String RemoveFromEnd(this String value, String valueToRemove)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // A string that lacks the suffix throws an ArgumentException instead of being returned
            // unchanged.
            if (!value.EndsWith(valueToRemove))
                throw new ArgumentException(string.Format("Value '{0}' does not end with '{1}'.", value, valueToRemove));
            return value.Substring(0, value.Length - valueToRemove.Length);
        }

        public static String[] SplitIntoLines(this String value, StringSplitOptions stringSplitOptions = StringSplitOptions.None)
        {
            // "\r\n" comes first so that when separators match at the same position a Windows line
            // break counts as one separator, not as "\r" and "\n" with an empty line between them.
            return value.Split(new[] { "\r\n", "\r", "\n" }, stringSplitOptions);
        }
    }
}
