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

        public static void AddAll<T>(this ICollection<T> target, IEnumerable<T> items)
        {
            if (items == null)
                return;
            if (target is List<T> list)
            {
                list.AddRange(items);
                return;
            }
            foreach (var item in items)
                target.Add(item);
        }

        /// <summary> Adds the item and returns it, so it can be added and used in one expression. </summary>
        public static TItem AddR<T, TItem>(this ICollection<T> target, TItem item) where TItem : T
        {
            target.Add(item);
            return item;
        }

        /// <summary> Removes the given items; they may be a query over the target itself, as they are read before removing. </summary>
        public static void RemoveAll<T, TItem>(this ICollection<T> target, IEnumerable<TItem> items) where TItem : T
        {
            foreach (var item in items.ToList())
                target.Remove(item);
        }

        /// <summary> The value held for the key, or null when there is none. </summary>
        public static TValue? ValueOrNull<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key) where TValue : struct
        {
            return dictionary.TryGetValue(key, out var value) ? value : null;
        }

        public static void Upsert<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            dictionary[key] = value;
        }
    }
}
