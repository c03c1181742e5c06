using System.Collections.Generic;
using System.Linq;

namespace CommonLib.HelperCode
{
    public static class ICollectionExtensions
    {
        /// <summary>
        /// Sync a target collection with a source collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="target">The collection original object.</param>
        /// <param name="source">The source collection.</param>
        /// <returns>True if a synchronization has been made. False otherwise.</returns>
        public static bool SyncWith<T>(this ICollection<T> target, IEnumerable<T> source)
        {
            bool success = false;

            List<T> old = new List<T>();
            foreach (T item in target)
            {
                if (!source.Contains(item))
                {
                    old.Add(item);
                    success = true;
                }
            }

            target.RemoveAll<T, T>(old);

            foreach (var item in source)
            {
                if (!target.Contains(item))
                {
                    target.Add(item);
                    success = true;
                }
            }

            return success;
        }
    }
}
