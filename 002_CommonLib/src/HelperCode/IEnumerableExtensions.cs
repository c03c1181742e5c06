using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Count tests that stop enumerating as soon as the answer is known, a null-safe enumeration, and a throttled async for-each.
    /// </summary>
    public static class IEnumerableExtensions
    {
        private static int countUpTo<T>(IEnumerable<T> source, int limit)
        {
            if (source is ICollection<T> collection)
                return collection.Count;
            if (source is IReadOnlyCollection<T> readOnly)
                return readOnly.Count;

            int count = 0;
            using (var enumerator = source.GetEnumerator())
                while (count < limit && enumerator.MoveNext())
                    count++;
            return count;
        }

        public static bool CountIs<T>(this IEnumerable<T> source, int count) => countUpTo(source, count + 1) == count;

        public static bool CountIsGreaterOrEqualTo<T>(this IEnumerable<T> source, int count) => countUpTo(source, count) >= count;

        public static bool CountIsLesserThan<T>(this IEnumerable<T> source, int count) => countUpTo(source, count) < count;

        public static ObservableCollection<T> ToObservable<T>(this IEnumerable<T> source) => new ObservableCollection<T>(source);

        public static IEnumerable<T> OrEmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();

        /// <summary> Runs body for every item, at most maxDegreeOfParallelism at once; completes when all have. </summary>
        public static async Task ParallelForEachAsync<T>(this IEnumerable<T> source, Func<T, Task> body, int maxDegreeOfParallelism)
        {
            using (var throttle = new SemaphoreSlim(maxDegreeOfParallelism))
            {
                await Task.WhenAll(source.Select(async item =>
                {
                    await throttle.WaitAsync();
                    try { await body(item); }
                    finally { throttle.Release(); }
                }));
            }
        }
    }
}
