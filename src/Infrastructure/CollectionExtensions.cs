/*
 * Adds each element of items to the collection one at a time through its Add method, in
 * enumeration order.
 */
using System.Collections.Generic;

namespace JalreTor.Infrastructure
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var i in items)
                collection.Add(i);
        }
    }
}
