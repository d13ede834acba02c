/*
 * Yields every integer from startValue to endValue inclusive, counting up or down. For example,
 * 3.Through(1) gives 3, 2, 1 and 5.Through(5) gives only 5.
 */
using System.Collections.Generic;

namespace JalreTor.Infrastructure
{
    public static class Int32Extensions
    {
        public static IEnumerable<int> Through(this int startValue, int endValue)
        {
            var step = startValue < endValue ? 1 : -1;
            for (var i = startValue; i != endValue + step; i += step)
                yield return i;
        }
    }
}
