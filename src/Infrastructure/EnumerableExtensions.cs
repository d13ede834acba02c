/*
 * LINQ-style helpers that run an action per element (optionally with its index), build hash sets,
 * append elements, and split a sequence into fixed-size arrays. Batch checks its arguments at the
 * call and then hands the work to a separate iterator method, so bad arguments throw right away
 * instead of on first enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace JalreTor.Infrastructure
{
    public static class EnumerableExtensions
    {
        public static void Each<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
        {
            if (action == null)
                throw new ArgumentNullException("action");
            // A null source is treated as empty, but a null action always throws.
            if (source != null)
                foreach (var s in source)
                    action(s);
        }

        public static void Each<TSource>(this IEnumerable<TSource> source, Action<TSource, int> action)
        {
            var i = 0;
            // The lambda captures i and increments it after each call, so the indexes run 0, 1, 2
            // and so on in enumeration order.
            source.Each(a => action(a, i++));
        }

        public static HashSet<TSource> ToHashSet<TSource>(this IEnumerable<TSource> source)
        {
            return new HashSet<TSource>(source);
        }

        public static HashSet<TResult> ToHashSet<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> selector)
        {
            return new HashSet<TResult>(source.Select(selector));
        }

        /// <summary>
        /// The given elements are added lazily after the last element of source.
        /// </summary>
        public static IEnumerable<TSource> Append<TSource>(this IEnumerable<TSource> source, params TSource[] elements)
        {
            return source.Concat(elements);
        }

        public static IEnumerable<TSource[]> Batch<TSource>(this IEnumerable<TSource> source, int batchSize)
        {
            return source.Batch(batchSize, CancellationToken.None);
        }

        public static IEnumerable<TSource[]> Batch<TSource>(this IEnumerable<TSource> source, int batchSize, CancellationToken cancellationToken)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (batchSize <= 0)
                throw new ArgumentException("BatchSize should be greater than 0.", "batchSize");

            // PerformBatch is an iterator, so its body runs only when it is enumerated. This
            // method is not an iterator, which is why the checks above run immediately.
            return PerformBatch(source, batchSize, cancellationToken);
        }

        private static IEnumerable<TSource[]> PerformBatch<TSource>(IEnumerable<TSource> source, int batchSize, CancellationToken cancellationToken)
        {
            var list = new List<TSource>();
            foreach (var element in source)
            {
                // Cancellation is checked once per element read from the source, not once per
                // batch.
                cancellationToken.ThrowIfCancellationRequested();
                list.Add(element);
                if (list.Count == batchSize)
                {
                    // ToArray copies the list, so each yielded batch stays independent after the
                    // list is cleared and reused.
                    yield return list.ToArray();
                    list.Clear();
                }
            }
            // The leftover partial batch is emitted here. For example, 7 elements with batchSize 3
            // give batches of 3, 3 and 1. An empty source yields nothing.
            if (list.Count > 0)
                yield return list.ToArray();
        }
    }
}
