using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

namespace CommonLib.HelperCode
{
    public static class NotifyPropertyChangingWithExtensionMethods
    {
        public static bool setValue<TProp>(this INotifyPropertyChangingWithExtensionMethods source,
            ref TProp currentValue, TProp newValue,
            PropertyChangingEventHandler changingEvt, PropertyChangedEventHandler changedEvent,
            [CallerMemberName]string propName = null, params string[] dependents)
        {
            if (!Equals(currentValue, newValue))
            {
                //Note, onPropertyChanging implicitly gets the "old" value by reading 
                //property field we are about to update after we've called it,
                //but before we set the currentValue = newValue
                //Which is why we have to send the value, because we are about to reset it
                source.onPropertyChanging(changingEvt, currentValue, newValue, propName);
                currentValue = newValue;
                source.onPropertyChanged(changedEvent, propName, dependents);

                return true;
            }

            return false;
        }

        public static bool setValue<TProp>(this INotifyPropertyChangingWithExtensionMethods source, Func<bool> equal,
            ref TProp currentValue, TProp newValue, PropertyChangingEventHandler changingEvt, PropertyChangedEventHandler changedEvent, 
            [CallerMemberName]string propName = null, params string[] dependents)
        {
            if (!equal())
            {
                //Note, onPropertyChanging implicitly gets the "old" value by reading 
                //property field we are about to update after we've called it,
                //but before we set the currentValue = newValue
                //Which is why we have to send the value, because we are about to reset it
                source.onPropertyChanging(changingEvt, currentValue, newValue, propName);
                currentValue = newValue;
                source.onPropertyChanged(changedEvent, propName, dependents);

                return true;
            }

            return false;
        }


        //||| A safe INotifyPropertyChanging extension
        public static void onPropertyChanging<T>(this INotifyPropertyChangingWithExtensionMethods source, PropertyChangingEventHandler changingEvt, T oldVal, T newVal, [CallerMemberName]string propertyName = null)
        {
            if (source != null && source.IsPropertyChangesSuppressed || changingEvt == null) return;
            if (Application.Current?.Dispatcher != null && Thread.CurrentThread != Application.Current?.Dispatcher.Thread)
            {
                Application.Current.Dispatcher.InvokeAsync(() => changingEvt?.Invoke(propertyName, oldVal, newVal));
            }
            else
                changingEvt?.Invoke(propertyName, oldVal, newVal);
        }

        public static void onPropertyChanged(this INotifyPropertyChangingWithExtensionMethods source, PropertyChangedEventHandler changedEvent, [CallerMemberName]string propName = null, params string[] dependents)
        {
            var propertyNames = new string[] { propName }.Concat(dependents);

            if ((source?.IsPropertyChangesSuppressed ?? false) || changedEvent == null) return;
            if (Application.Current?.Dispatcher != null && Thread.CurrentThread != Application.Current?.Dispatcher.Thread)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    foreach (var _propName in propertyNames)
                        changedEvent?.Invoke(source, new PropertyChangedEventArgs(_propName));

                });
            }
            else
                foreach (var _propName in propertyNames)
                    changedEvent?.Invoke(source, new PropertyChangedEventArgs(_propName));
        }

        public class CallActionOnDispose : IDisposable
        {
            private readonly Action _callback;
            public CallActionOnDispose(Action callback) => _callback = callback;
            public void Dispose() => _callback();
        }

        public static IDisposable SuppressPropertyChangeEvents(this INotifyPropertyChangingWithExtensionMethods source)
        {
            if (source.IsPropertyChangesSuppressed)//this was already disabled, and we shouldn't be calling it. Some other method should be handling disabling source, not this one
                throw new InvalidOperationException("Somehow this was called when we had already disabled the change events.");

            source.IsPropertyChangesSuppressed = true;
            return new CallActionOnDispose(() => source.IsPropertyChangesSuppressed = false);
        }
    }
}
