using System.Collections.Generic;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A lookup that remembers the first value added for each of the most recent keys, up to a size; adding a key
    /// beyond the size forgets the oldest one. A key already held keeps its first value.
    /// </summary>
    public class DictionaryQueue<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private readonly Queue<TKey> _order = new Queue<TKey>();
        private int _size;

        public DictionaryQueue(int size)
        {
            _size = size;
        }

        public void AddKeyAndValue(TKey key, TValue value)
        {
            if (_values.ContainsKey(key))
                return;
            _values.Add(key, value);
            _order.Enqueue(key);
            trim();
        }

        /// <summary> The value held for the key, or the default (null for a nullable) when it isn't held. </summary>
        public TValue ReturnValue(TKey key) => _values.TryGetValue(key, out var value) ? value : default;

        public void UpdateSize(int size)
        {
            _size = size;
            trim();
        }

        public void Clear()
        {
            _values.Clear();
            _order.Clear();
        }

        private void trim()
        {
            while (_order.Count > _size)
                _values.Remove(_order.Dequeue());
        }
    }
}
