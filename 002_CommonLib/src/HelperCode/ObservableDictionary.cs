using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Collections.ObjectModel
{
    /// <summary>
    /// A dictionary that tells bindings when its content changes (CollectionChanged, and PropertyChanged for
    /// Count, Keys, Values and the indexer).
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        protected readonly Dictionary<TKey, TValue> Dictionary = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public TValue this[TKey key]
        {
            get => Dictionary.TryGetValue(key, out var value) ? value : default;
            set
            {
                bool existed = Dictionary.TryGetValue(key, out var old);
                Dictionary[key] = value;
                if (existed)
                    OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace,
                        new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, old)));
                else
                    OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
            }
        }

        public ICollection<TKey> Keys => Dictionary.Keys;
        public ICollection<TValue> Values => Dictionary.Values;
        public int Count => Dictionary.Count;
        public bool IsReadOnly => false;

        public void Add(TKey key, TValue value)
        {
            Dictionary.Add(key, value);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        }

        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);

        public bool Remove(TKey key)
        {
            if (!Dictionary.TryGetValue(key, out var old))
                return false;
            Dictionary.Remove(key);
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, old)));
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);

        public void Clear()
        {
            if (Dictionary.Count == 0)
                return;
            Dictionary.Clear();
            OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool ContainsKey(TKey key) => Dictionary.ContainsKey(key);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)Dictionary).Contains(item);
        public bool TryGetValue(TKey key, out TValue value) => Dictionary.TryGetValue(key, out value);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)Dictionary).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => Dictionary.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected virtual void OnChanged(NotifyCollectionChangedEventArgs e)
        {
            CollectionChanged?.Invoke(this, e);
            foreach (var name in new[] { nameof(Count), nameof(Keys), nameof(Values), "Item[]" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// An ObservableDictionary that can be copied (for undo/redo) and changed in transactions: between
    /// BeginTransaction and EndTransaction no change is announced; EndTransaction announces them as one reset.
    /// A clone is a new dictionary holding the same values (the values themselves are not copied).
    /// </summary>
    public class ObservableDictionaryCloneable<TKey, TValue> : ObservableDictionary<TKey, TValue>, ICloneable
    {
        private int _transactionDepth;
        private bool _changedDuringTransaction;

        public TValue GetValueIfExist(TKey key) => TryGetValue(key, out var value) ? value : default;

        public void BeginTransaction()
        {
            _transactionDepth++;
        }

        /// <returns>True when the outermost transaction ends with changes, which were then announced.</returns>
        public bool EndTransaction()
        {
            if (_transactionDepth == 0)
                throw new InvalidOperationException("EndTransaction was called without a BeginTransaction.");
            if (--_transactionDepth != 0 || !_changedDuringTransaction)
                return false;
            _changedDuringTransaction = false;
            HasChanged();
            return true;
        }

        /// <summary> Announces the whole content as changed (a reset); held back like any change during a transaction. </summary>
        public void HasChanged() => OnChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));

        protected override void OnChanged(NotifyCollectionChangedEventArgs e)
        {
            if (_transactionDepth > 0)
                _changedDuringTransaction = true;
            else
                base.OnChanged(e);
        }

        public object Clone()
        {
            var clone = new ObservableDictionaryCloneable<TKey, TValue>();
            foreach (var pair in Dictionary)
                clone.Dictionary.Add(pair.Key, pair.Value);
            return clone;
        }
    }
}
