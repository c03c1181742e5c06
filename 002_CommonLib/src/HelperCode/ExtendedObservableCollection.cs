/*
 * An ObservableCollection that adds, removes, replaces and sorts many items at once. It changes
 * the inner Items list directly and raises one Reset notification per call instead of one event
 * per item. The bulk add, remove and replace methods also raise Count and Item[] property changes,
 * while Sort raises only the Reset.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace CommonLib.HelperCode
{
    public class ExtendedObservableCollection<T> : ObservableCollection<T>
    {
        public ExtendedObservableCollection()
        {
        }

        public ExtendedObservableCollection(List<T> list) : base(list)
        {
        }

        public ExtendedObservableCollection(IEnumerable<T> collection) : base(collection)
        {
        }

        /// <summary>
        /// Flattens all given sequences into one list before touching Items; CheckReentrancy throws
        /// if called from a CollectionChanged handler while more than one handler is attached.
        /// </summary>
        public void AddRange(params IEnumerable<T>[] dataToAdd)
        {
            this.CheckReentrancy();

            // Unlike SetItems, null sequences are not skipped here.
            var addedItems = dataToAdd.SelectMany(x => x).ToList();

            this.Items.AddAll(addedItems);

            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void RemoveRange(IEnumerable<T> dataToRemove)
        {
            this.CheckReentrancy();

            // ToList copies the input first, so this collection itself can be passed; absent items
            // are ignored and only the first occurrence of each is removed.
            foreach (var item in dataToRemove.ToList())
            {
                this.Items.Remove(item);
            }

            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Clears and refills in one pass, skipping null sequences; calling it with no arguments
        /// empties the collection with a single Reset.
        /// </summary>
        public void SetItems(params IEnumerable<T>[] arrayOfItemLists)
        {
            this.CheckReentrancy();
            this.Items.Clear();

            foreach (var item in arrayOfItemLists.Where(i => i != null).SelectMany(i => i))
            {
                this.Items.Add(item);
            }

            this.OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Items is cast to List&lt;T&gt;, which is the list the base constructors create; these
        /// overloads skip CheckReentrancy and raise no Count or Item[] changes.
        /// </summary>
        public void Sort()
        {
            (this.Items as List<T>).Sort();
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Sort(IComparer<T> comparer)
        {
            (this.Items as List<T>).Sort(comparer);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// Only count items starting at index are sorted; the others keep their positions.
        /// </summary>
        public void Sort(int index, int count, IComparer<T> comparer)
        {
            (this.Items as List<T>).Sort(index, count, comparer);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void Sort(Comparison<T> comparison)
        {
            (this.Items as List<T>).Sort(comparison);
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
