using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Count tests that stop enumerating as soon as the answer is known, and a null-safe enumeration.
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
    }
}
