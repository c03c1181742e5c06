/*
 * Holds per-zone data for binding in three shapes: ZoneInfo with double layer values and optional
 * display overrides, ZoneInfo<T> with generic layer values, and SoilTestZoneInfo with sample,
 * rate, cost and credit collections plus pixels. Only Name, NewColor and ZoneColor are dependency
 * properties; every other member is a plain auto-property that raises no change notification. Each
 * constructor creates its collections and hooks CollectionChanged on some of them, and those
 * handlers write the whole collection to the console. Layer descriptions combine the zone number
 * with the layer value only when that value is finite.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    public class ZoneInfo : DependencyObject
    {
        /// <summary>
        /// When null, the matching display property falls back to the formatted layer value; a
        /// non-null string replaces that value.
        /// </summary>
        private string _layer1DisplayValue;
        private string _layer2DisplayValue;

        public ZoneInfo()
        {
            Rates = new ObservableCollection<Pair>();
            Rates.CollectionChanged += rates_CollectionChanged;
        }

        /// <summary>
        /// Prints every pair on each change, not just the changed items. Each Key and Value read
        /// goes through Pair's Dispatcher call. The handler is attached only to the collection made
        /// in the constructor, so assigning a new Rates stops this logging.
        /// </summary>
        private void rates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Pair rate in Rates)
            {
                Console.WriteLine("+++Rates - " + rate.Key + ": " + rate.Value.ToString());
            }
        }

        public int Id { get; set; }
        public double Value { get; set; }
        public double Layer1Value { get; set; }
        public double Layer2Value { get; set; }

        public string Layer1DisplayValue
        {
            get
            {
                // Example: with no override and Layer1Value 3.14159 this returns "3.14". The "F2"
                // format uses the current culture, so the decimal separator can differ. Setting
                // null restores this fallback.
                if (_layer1DisplayValue == null)
                {
                    return Layer1Value.ToString("F2");
                }
                return _layer1DisplayValue;
            }
            set
            {
                _layer1DisplayValue = value;
            }
        }

        public string Layer2DisplayValue
        {
            get
            {
                if (_layer2DisplayValue == null)
                {
                    return Layer2Value.ToString("F2");
                }
                return _layer2DisplayValue;
            }
            set
            {
                _layer2DisplayValue = value;
            }
        }

        public int Layer1Zone { get; set; }
        public int Layer2Zone { get; set; }

        public string Layer1Description
        {
            get
            {
                // The test is on Layer1Value even when a display override is set. Example: zone 2
                // with value 3.14159 gives "2 (3.14)"; a NaN or infinite value gives just "2" and
                // the override is never shown.
                if (!double.IsInfinity(Layer1Value) && !double.IsNaN(Layer1Value))
                {
                    return Layer1Zone.ToString() + " (" + Layer1DisplayValue + ")";
                }
                return Layer1Zone.ToString();
            }
        }

        public string Layer2Description
        {
            get
            {
                if (!double.IsInfinity(Layer2Value) && !double.IsNaN(Layer2Value))
                {
                    return Layer2Zone.ToString() + " (" + Layer2DisplayValue + ")";
                }
                return Layer2Zone.ToString();
            }
        }

        public double Area { get; set; }
        public ObservableCollection<Pair> Rates { get; set; }
        public Color OriginalColor { get; set; }

        public string Name
        {
            get
            {
                try
                {
                    // The callback casts to string and the result is then passed to ToString. A
                    // null Name therefore throws inside the try, and the getter returns "unnamed".
                    return this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(a => (string)GetValue(NameProperty)), NameProperty).ToString();
                }
                catch
                {
                    return NameProperty.DefaultMetadata.DefaultValue.ToString();
                }
            }
            set
            {
                SetValue(NameProperty, value);
            }
        }

        public Color NewColor
        {
            get
            {
                try
                {
                    // Reads through the Dispatcher like Name; any exception yields the White
                    // default.
                    return (Color)this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(a => GetValue(NewColorProperty)), NewColorProperty);
                }
                catch
                {
                    return (Color)NewColorProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(NewColorProperty, value);
            }
        }

        public static readonly DependencyProperty NameProperty = DependencyProperty.Register("Name", typeof(string), typeof(ZoneInfo), new UIPropertyMetadata("unnamed"));
        public static readonly DependencyProperty NewColorProperty = DependencyProperty.Register("NewColor", typeof(Color), typeof(ZoneInfo), new UIPropertyMetadata(Colors.White));
    }

    /// <summary>
    /// Same layout as ZoneInfo with generic layer values. It has no display overrides and no
    /// finiteness check, so both descriptions are just the zone number. NewColor is its only
    /// dependency property.
    /// </summary>
    public class ZoneInfo<T> : DependencyObject
    {
        public ZoneInfo()
        {
            Rates = new ObservableCollection<Pair>();
            Rates.CollectionChanged += rates_CollectionChanged;
        }

        private void rates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Pair rate in Rates)
            {
                Console.WriteLine("+++Rates - " + rate.Key + ": " + rate.Value.ToString());
            }
        }

        public int Id { get; set; }
        public T Value { get; set; }
        public T Layer1Value { get; set; }
        public T Layer2Value { get; set; }
        public int Layer1Zone { get; set; }
        public int Layer2Zone { get; set; }

        public string Layer1Description
        {
            get
            {
                return Layer1Zone.ToString();
            }
        }

        public string Layer2Description
        {
            get
            {
                return Layer2Zone.ToString();
            }
        }

        public double Area { get; set; }
        public ObservableCollection<Pair> Rates { get; set; }
        public Color OriginalColor { get; set; }

        public Color NewColor
        {
            get
            {
                try
                {
                    return (Color)this.Dispatcher.Invoke(DispatcherPriority.Background, new DispatcherOperationCallback(a => GetValue(NewColorProperty)), NewColorProperty);
                }
                catch
                {
                    return (Color)NewColorProperty.DefaultMetadata.DefaultValue;
                }
            }
            set
            {
                SetValue(NewColorProperty, value);
            }
        }

        /// <summary>
        /// Registered once per closed T, so each type argument has its own owner type for
        /// "NewColor".
        /// </summary>
        public static readonly DependencyProperty NewColorProperty = DependencyProperty.Register("NewColor", typeof(Color), typeof(ZoneInfo<T>), new UIPropertyMetadata(Colors.White));
    }

    public class SoilTestZoneInfo : DependencyObject
    {
        public SoilTestZoneInfo()
        {
            // Only SampleValues and Rates get logging handlers; Costs and Credit are created
            // without one. SampleCount starts at 0 and nothing here keeps it tied to
            // SampleValues.Count.
            SampleValues = new ObservableCollection<Pair>();
            SampleValues.CollectionChanged += sampleValues_CollectionChanged;
            Rates = new ObservableCollection<Pair>();
            Costs = new ObservableCollection<Pair>();
            Credit = new ObservableCollection<Pair>();
            Rates.CollectionChanged += rates_CollectionChanged;
            Pixels = new List<Point<int>>();
            SampleCount = 0;
        }

        private void sampleValues_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Pair sample in SampleValues)
            {
                Console.WriteLine("+++SampleValues - " + sample.Key + ": " + sample.Value.ToString());
            }
        }

        private void rates_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (Pair rate in Rates)
            {
                Console.WriteLine("+++Rates - " + rate.Key + ": " + rate.Value.ToString());
            }
        }

        public int Id { get; set; }
        public double Value { get; set; }
        public double YieldGoal { get; set; }
        public double Layer1Value { get; set; }
        public double Layer2Value { get; set; }
        public int Layer1Zone { get; set; }
        public int Layer2Zone { get; set; }

        public string Layer1Description
        {
            get
            {
                if (!double.IsInfinity(Layer1Value) && !double.IsNaN(Layer1Value))
                {
                    // Unlike ZoneInfo there is no display override: a finite value is always
                    // formatted with "F2", for example zone 1 with 12.5 gives "1 (12.50)".
                    return Layer1Zone.ToString() + " (" + Layer1Value.ToString("F2") + ")";
                }
                return Layer1Zone.ToString();
            }
        }

        public string Layer2Description
        {
            get
            {
                if (!double.IsInfinity(Layer2Value) && !double.IsNaN(Layer2Value))
                {
                    return Layer2Zone.ToString() + " (" + Layer2Value.ToString("F2") + ")";
                }
                return Layer2Zone.ToString();
            }
        }

        public double Area { get; set; }
        public ObservableCollection<Pair> SampleValues { get; set; }
        public ObservableCollection<Pair> Rates { get; set; }
        public ObservableCollection<Pair> Costs { get; set; }
        public ObservableCollection<Pair> Credit { get; set; }
        public int SampleCount { get; set; }

        public Color ZoneColor
        {
            get
            {
                // Reads GetValue directly rather than through the Dispatcher, so only the owning
                // thread can read it; unset, it returns Green.
                return (Color)GetValue(ZoneColorProperty);
            }
            set
            {
                SetValue(ZoneColorProperty, value);
            }
        }

        public List<Point<int>> Pixels { get; set; }

        public static readonly DependencyProperty ZoneColorProperty = DependencyProperty.Register("ZoneColor", typeof(Color), typeof(SoilTestZoneInfo), new UIPropertyMetadata(Colors.Green));
    }
}
