using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CommonLib.HelperCode
{
    public class NotifyPropertyChangedRecursive : NotifyPropertyChanged, INotifyPropertyChangedRecursive
    {
        private readonly PropertyChangedRecursiveEventHandler _handlerPropertyChangedRecursive;
        private readonly PropertyChangedEventHandler _handlerPropertyChanged;
        private readonly Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler> _collectionListeners = new Dictionary<INotifyCollectionChanged, NotifyCollectionChangedEventHandler>();

        public NotifyPropertyChangedRecursive()
        {
            var type = GetType();
            _handlerPropertyChangedRecursive = (sender, propertyNames) => invokePropertyChangedRecursive(sender, type.Name, propertyNames);
            _handlerPropertyChanged = (sender, e) => invokePropertyChangedRecursive(sender, type.Name, e.PropertyName);
            subscribe(type, () => this, type.Name);
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.Name != "Mock"))
            {
                try
                {
                    subscribe(property.PropertyType, () => property.GetValue(this), property.Name);
                }
                catch (Exception)
                {
                }
            }
            PropertyChanging += (propertyName, oldVal, newVal) =>
            {
                unsubscribe(oldVal, propertyName);
                subscribe(newVal, propertyName);
            };
            PropertyChanged += (sender, e) => invokePropertyChangedRecursive(sender, type.Name, e.PropertyName);
        }

        public event PropertyChangedRecursiveEventHandler PropertyChangedRecursive;

        private void invokePropertyChangedRecursive(object sender, string typeName, string propertyNames)
        {
            if (IsPropertyChangesSuppressed) return;

            //We want to stop firing PropertyChangedRecursive if the propertyName is the same as the typeName, cause it's meaningless, and screws UI up.
            //But only when it's an inner propertyName, which is why we check to see if the Name chain still contains the typeName
            if (PropertyChangedRecursive != null && !propertyNames.Contains($".{typeName}."))
                PropertyChangedRecursive?.Invoke(sender, $"{typeName}.{propertyNames}");
        }

        private void unsubscribe(object oldVal, string propertyName)
        {
            if (oldVal is INotifyPropertyChangedRecursive npcr)
            {
                npcr.PropertyChangedRecursive -= _handlerPropertyChangedRecursive;
            }
            else
            {
                //couldn't subscribe to it with the recursive eventHandler.
                //so try with the nonrecursive one.
                if (oldVal is INotifyPropertyChanged npc1)
                    npc1.PropertyChanged -= _handlerPropertyChanged;

                //Next, if this is an INotifyCollectionChanged, it can't be a Recursive one, so listen to collection
                if (oldVal is INotifyCollectionChanged npc)
                {
                    //if we've got a standard handler, let's get it
                    if (_collectionListeners.TryGetValue(npc, out var handler))
                    {
                        npc.CollectionChanged -= handler;
                        _collectionListeners.Remove(npc);
                    }

                    //if our oldVal is IEnumerable, let's loop its items and also unsubscribe
                    //them.

                    if (oldVal is IEnumerable ie)
                    {
                        int i = 0;
                        foreach (var item in ie)
                        {
                            unsubscribe(item, propertyName + $"[{i}]");
                        }
                    }
                }
            }
        }


        private void subscribe(object valueToSubscribeTo, string propertyName)
        {
            if (valueToSubscribeTo == null) return;
            subscribe(valueToSubscribeTo.GetType(), () => valueToSubscribeTo, propertyName);
        }

        private void subscribe(Type propertyType, Func<object> funcValueToSubscribeTo, string propertyName)
        {
            //If our property is a Generic, check the Generic types
            if (propertyType.IsGenericType)
            {
                var genericTypeDefinition = propertyType.GetGenericTypeDefinition();

                //check if it's a KeyValuePair<T1,T2>, if so, recurse over the types
                if (genericTypeDefinition == typeof(KeyValuePair<,>))
                {
                    var v = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Key").GetValue(v, null), "Key." + propertyName);
                    subscribe(propertyType.GetProperty("Value").GetValue(v, null), "Value." + propertyName);

                }
                //check if it's a Tuple<T1>, if so, recurse over the type
                else if (genericTypeDefinition == typeof(Tuple<>))
                {
                    var v = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Item1").GetValue(v, null), "Item1." + propertyName);
                }
                //check if it's a Tuple<T1,T2>, if so, recurse over the type
                else if (genericTypeDefinition == typeof(Tuple<,>))
                {
                    var v = funcValueToSubscribeTo();
                    subscribe(propertyType.GetProperty("Item1").GetValue(v, null), "Item1." + propertyName);
                    subscribe(propertyType.GetProperty("Item2").GetValue(v, null), "Item2." + propertyName);
                }
            }

            //Check if it can be cast to an INotifyPropertyChangedRecursive, then add a handler to it (because this must be the deepest handler)
            //It is also the only reliable way to detect changes to collections.
            if (false
                || typeof(INotifyPropertyChangedRecursive).IsAssignableFrom(propertyType)
                || typeof(INotifyPropertyChanged).IsAssignableFrom(propertyType)
                || typeof(INotifyPropertyChanged).IsAssignableFrom(propertyType)
                )
            {
                var valueToSubscribeTo = funcValueToSubscribeTo();
                var thisName = GetType().Name;
                if (valueToSubscribeTo is INotifyPropertyChangedRecursive npcr)
                {
                    npcr.PropertyChangedRecursive += _handlerPropertyChangedRecursive;
                }
                else
                {
                    //couldn't subscribe to it with the recursive eventHandler.
                    //so try with the nonrecursive one.
                    if (valueToSubscribeTo is INotifyPropertyChanged npc1)
                        npc1.PropertyChanged += _handlerPropertyChanged;

                    //Next, if this is an INotifyCollectionChanged, it can't be a Recursive one, so listen to collection
                    if (valueToSubscribeTo is INotifyCollectionChanged npc && !_collectionListeners.ContainsKey(npc))
                    {
                        var items = (valueToSubscribeTo as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                        NotifyCollectionChangedEventHandler handler = (sender, e) =>
                        {
                            //just reinvoke this property has been changed
                            //we don't want e.propertyName to be called, it should always just be the collection item.
                            var newIndex = e.NewStartingIndex;
                            var oldIndex = e.OldStartingIndex;
                            invokePropertyChangedRecursive(sender, thisName, propertyName);//propertyName == { eg KnownCircuits }

                            //unsubscribe from oldItems
                            var reset = e.Action == NotifyCollectionChangedAction.Reset;
                            foreach (var oldItem in (reset ? items : e.OldItems) ?? new List<object>())
                            {
                                //we're remove [], but it doesn't matter, cause we only need to unsubscribe from our PropertyChanged event
                                unsubscribe(oldItem, propertyName + "[]");
                            }
                            var current = (valueToSubscribeTo as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                            items = current;
                            //subscribe to newItems
                            foreach (var newItem in (reset ? current : e.NewItems) ?? new List<object>())
                            {
                                subscribe(newItem, propertyName + "[]");
                            }
                        };
                        npc.CollectionChanged += handler;

                        //if our propertyType is IEnumerable, let's loop its items and also subscribe
                        //to them.

                        if (valueToSubscribeTo is IEnumerable ie)
                        {
                            int i = 0;
                            //also try subscribing to all items within. if it's recursive, great.
                            foreach (var item in ie)
                            {
                                //dont care if it's null, we're going to handle it in the subscribe method
                                subscribe(item, propertyName + $"[{i}]");
                            }
                        }
                        _collectionListeners.Add(npc, handler);
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (Disposed) return;

            base.Dispose(disposing);

            //Undo subscribing to the event
            PropertyChangedRecursive = null;

            Disposed = true;
        }
    }
}
