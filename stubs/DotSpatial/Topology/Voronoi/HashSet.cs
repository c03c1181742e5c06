// Stand-in for DotSpatial.Topology.Voronoi.HashSet (not served): a set of distinct items, handing on
// to System.Collections.Generic.HashSet.
using System.Collections;
using System.Collections.Generic;

namespace DotSpatial.Topology.Voronoi
{
    public class HashSet<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.HashSet<T> _items = new System.Collections.Generic.HashSet<T>();

        /// <summary>Adds the item; false when it was there already.</summary>
        public bool Add(T item)
        {
            return _items.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
