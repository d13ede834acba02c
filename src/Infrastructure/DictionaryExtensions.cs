/*
 * Returns the value stored under key, or the default of TValue (null or zero) when the key is
 * absent, because TryGetValue leaves the out value at its default.
 */
using System.Collections.Generic;

namespace JalreTor.Infrastructure
{
    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            dictionary.TryGetValue(key, out value);
            return value;
        }
    }
}
