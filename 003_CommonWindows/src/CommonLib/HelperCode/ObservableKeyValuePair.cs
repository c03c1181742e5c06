/*
 * Wraps key/value data in WPF dependency objects so it can take part in binding. Pair holds a
 * string key and a double value. Its getters read through the object's Dispatcher and return the
 * registered default on any exception. ObservableKeyValuePair<K, V> reads its values directly, and
 * SerializableKeyValuePair is a plain settable struct with no change notification.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    public class Pair : DependencyObject
    {
        public Pair(string key, double value)
        {
            this.Key = key;
            this.Value = value;
        }

        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(string), typeof(Pair), new UIPropertyMetadata(string.Empty));

        public string Key
        {
            get
            {
                try
                {
                    // Runs GetValue on the Dispatcher at Background priority. The KeyProperty
                    // passed as the callback argument is ignored by the lambda. Any exception
                    // yields string.Empty.
                    return (string)this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(a => GetValue(KeyProperty)), KeyProperty);

                }
                catch
                {
                    return (string)KeyProperty.DefaultMetadata.DefaultValue;
                }

            }
            set
            {
                // SetValue checks thread access, so unlike the getter this must run on the thread
                // that created the Pair.
                SetValue(KeyProperty, value);
            }
        }

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(Pair), new UIPropertyMetadata(0D));

        public double Value
        {
            get
            {
                try
                {
                    return (double)this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(a => GetValue(ValueProperty)), ValueProperty);

                }
                catch
                {
                    return (double)ValueProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
    }

    [Serializable]
    public struct SerializableKeyValuePair<K, V>
    {
        public K Key { get; set; }
        public V Value { get; set; }
    }

    [Serializable]
    public class ObservableKeyValuePair<K, V> : DependencyObject
    {
        public K Key
        {
            get
            {
                return (K)GetValue(KeyProperty);
            }
            set
            {
                SetValue(KeyProperty, value);
            }
        }

        public V Value
        {
            get
            {
                // GetValue is called without going through the Dispatcher, so a read from a thread
                // other than the owner throws.
                return (V)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

        /// <summary>
        /// Static fields exist once per closed generic type, so each K, V combination registers its
        /// own Key and Value under a distinct owner type and the names never clash.
        /// </summary>
        public static readonly DependencyProperty KeyProperty = DependencyProperty.Register("Key", typeof(K), typeof(ObservableKeyValuePair<K, V>));
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(V), typeof(ObservableKeyValuePair<K, V>));

        public ObservableKeyValuePair()
        {
        }
    }
}
