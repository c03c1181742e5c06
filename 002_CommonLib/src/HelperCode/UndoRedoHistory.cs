using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Used to make an undo and redo history. Inspired from 
    /// https://codereview.stackexchange.com/questions/21696/undo-redo-with-unique-stack
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class UndoRedoHistory<T> : NotifyPropertyChanged, IEnumerable<T> where T : INotifyPropertyChanged, ICloneable, new()
    {
        /// <summary>
        /// Initializes a new instance of the undo redo stack.
        /// </summary>
        /// <param name="capacity">Specifies number of objects stored in the undo and redo stack. This should be at least 2 to be useful.</param>
        public UndoRedoHistory(int capacity=2)
        {
            if (capacity < 2) throw new ArgumentOutOfRangeException("Capacity need to be at least two for using undo");
            _capacity = capacity;
            onChanged(UndoRedoHistoryEventArg.Init);
        }

        private int _capacity { get; set; }

        public int Count => _items.Count;

        private readonly ObservableCollection<T> _items = new ObservableCollection<T>();

        private readonly object _lockThis = new object();

        public T _current;
        public T Current
        {
            get => _current;
            private set
            {
                if (Count <= 0 && value != null)
                {
                    Push(value);
                }
                else
                {
                    this.setValue(ref _current, value);
                }
            }
        }

        /// <summary>
        /// Gets the item previous to the current but does not switch to it yet.
        /// </summary>
        public T Previous => _items.Count - 2 - _stepsUndone < 0 ? default(T) : _items[_items.Count - 2 - _stepsUndone];

        #region Methods to change the latest state of the object.
        /// <summary>
        /// Pushes a new state to the undo system.
        /// </summary>
        /// <param name="item"></param>
        public void Push(T item)
        {
            push(item, UndoRedoHistoryEventArg.CurrentChanged);
        }

        private void push(T item, UndoRedoHistoryEventArg arg = UndoRedoHistoryEventArg.CurrentChanged)
        {
            //if were undone, remove the redo stack is not empty.
            for (int i = _stepsUndone; i > 0 && _items.Count > 0; i--)
                removeAt(_items.Count - 1);

            //since we've reset redo, set number we have undone to zero again.
            _stepsUndone = 0;

            //if over capacity, remove the oldest one.
            if (_capacity <= _items.Count) removeAt(0);

            //add the new item to list
            _items.Add(item);

            //listen for any property changes on this item so that the undo and redo history can update.
            item.PropertyChanged += listItem_PropertyChanged;

            onChanged(arg);
        }
        /// <summary>
        /// Clones the last state and add it to the stack.
        /// </summary>
        public void CloneAddCurrent()
        {
            var item = clone();
            push(item, UndoRedoHistoryEventArg.ListChangedButCurrentIsSame);
        }

        public void AddEmpty()
        {
            push(new T(), UndoRedoHistoryEventArg.ListChangedButCurrentIsSame);
        }
        #endregion Methods to change the latest state of the object.

        #region Undo and redo.
        public bool _CanUndo;
        public bool CanUndo
        {
            get => _CanUndo;
            private set { this.setValue(ref _CanUndo, value); }
        }

        public bool _canRedo;
        public bool CanRedo
        {
            get => _canRedo;
            private set { this.setValue(ref _canRedo, value); }
        }

        private int _stepsUndone;

        /// <summary>
        /// Undoes one step.
        /// </summary>
        /// <returns></returns>
        public T Undo()
        {
            if (!CanUndo) throw new ArgumentOutOfRangeException("Undo stack is empty");

            _stepsUndone++;

            onChanged(UndoRedoHistoryEventArg.CurrentChanged);

            return Current;
        }


        /// <summary>
        /// Redos one step.
        /// </summary>
        /// <returns></returns>
        public T Redo()
        {
            if (!CanRedo)
                throw new ArgumentOutOfRangeException("Redo stack is empty");

            _stepsUndone--;

            onChanged(UndoRedoHistoryEventArg.CurrentChanged);
            return Current;
        }
        #endregion Undo and redo.


        public void Clear(bool keepCurrent = false)
        {
            var current = (keepCurrent) ? clone() : default(T);
            _stepsUndone = 0;
            foreach (var item in _items) item.PropertyChanged -= listItem_PropertyChanged;
            _items.Clear();
            if (keepCurrent)
            {
                push(current, UndoRedoHistoryEventArg.ListChangedButCurrentIsSame);
            }
            else
            {
                onChanged(UndoRedoHistoryEventArg.Init);
            }
        }








        #region events

        public delegate void OnChangeDelegate( T current, UndoRedoHistoryEventArg arg);
        public event OnChangeDelegate OnChanged;


        private void onChanged(UndoRedoHistoryEventArg arg)
        {
            //sync flags (even though the properties are read-only, there are private setter methods).
            //that way after we call on changed we can check can undo and that sort of thing.
            CanUndo = _stepsUndone < _items.Count - 1;
            CanRedo = _stepsUndone > 0;

            //set the current item.
            Current = _items.Count > 0 ? _items[_items.Count - 1 - _stepsUndone] : default(T);


            //if the transaction is still ongoing, do not fire the event yet. Instead have a flag to fire it if the list changed
            //when the EndTransaction is called. This allows for usage like UndoRedoHisory's with many items with a frequency of use where
            //every cell node can change in one operation, and you want to update that all at once when people call the MainWindow redraw method since
            //they've not already programmed to handle frequent updating.
            if (_transactionInProgress)
            {
                _transactionChangedCollection = true;
                return;
            }

            //fire event if no transaction is ongoing.
            OnChanged?.Invoke(Current, arg);
            
        }


        private void listItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //if were undone, remove the redo stack is not empty. Effectively a new branch is added off where we're at when an object is modified.
            if (CanRedo)
            {
                for (int i = _stepsUndone; i > 0; i--) removeAt(_items.Count - 1);
                _stepsUndone = 0;
            }

            //whether there is a redo or just a change in the same level, either way we need to fire the change event now.
            onChanged(UndoRedoHistoryEventArg.CurrentPropertyChanged);
        }
        #endregion events
        private T clone() => (T)Current.Clone();

        private void removeAt(int index)
        {
            _items[index].PropertyChanged -= listItem_PropertyChanged;
            _items.RemoveAt(index);
        }



        #region Transactions
        /// <summary>
        /// Gets or sets whether there's a transaction already in progress that we're waiting on. Very thread sensitive.
        /// </summary>
        private bool _transactionInProgress { get; set; }
        /// <summary>
        /// Gets or sets whether the collection changed during a transaction so we can react when it ends.
        /// </summary>
        private bool _transactionChangedCollection { get; set; }


        /// <summary>
        /// Call to tell the UndoRedoHistory that you intend to make large changes and that it should not notify the object..
        /// </summary>
        public void BeginTransaction()
        {
            lock (_lockThis)
            {
                _transactionInProgress = true;
            }
        }

        /// <summary>
        /// Ends a transaction, firing the change event if any list changes were made. You may end a transaction that doesn't have any
        /// changes. Nothing will be called if the collection doesn't have any modifications.
        /// </summary>
        /// <returns>Boolean. False if no changes were made during the transaction, so the event was not fired.</returns>
        /// <exception cref="Exception">Exception will be thrown if there is no transaction process currently. This is to notify you of dev errors.</exception>
        public bool EndTransaction()
        {
            var success = false;
            if (_transactionInProgress == false) throw new Exception("DEV ERROR: You should not be ending a transaction at this time because none are currently in process.");

            lock (_lockThis)
            {
                _transactionInProgress = false;

                if (!_transactionChangedCollection) return success;
                
                _transactionChangedCollection = false;
                OnChanged?.Invoke(Current, UndoRedoHistoryEventArg.CurrentChanged);
                success = true;
            }

            return success;
            
        }

        #endregion Transactions

        public IEnumerator GetEnumerator() => _items.GetEnumerator();

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => _items.GetEnumerator();


    }
}
