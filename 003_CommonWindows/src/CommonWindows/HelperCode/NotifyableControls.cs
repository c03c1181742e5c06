/*
 * Gives a WPF UserControl and a Canvas the same property-change plumbing. Each class exposes
 * PropertyChanged and PropertyChanging events, and thin protected setValue and onPropertyChanged
 * wrappers pass those events into the extension methods of
 * INotifyPropertyChangingWithExtensionMethods. A derived control calls setValue from a property
 * setter with its backing field by reference, and the caller's member name fills propName
 * automatically. The events and the suppression flag are marked to be left out of serialization.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Controls;
using CommonLib.HelperCode;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Derived user controls get both events plus the wrappers; the dependents are passed through
    /// to the extension methods unchanged.
    /// </summary>
    public class NotifyableUserControl : UserControl, INotifyPropertyChangingWithExtensionMethods
    {
        // these methods are just for convenience. Although setValue and onPropertyChanged are extension methods, these are shorter, more convenient, and call the relevant base versions
        protected bool setValue<TProp>(ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents) { return this.setValue(ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents); }
        /// <summary>
        /// Forwards the caller's equal delegate to the extension overload that takes one.
        /// </summary>
        protected bool setValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents) { return this.setValue(equal, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents); }
        /// <summary>
        /// Passes propName explicitly, so the name notified stays the caller's property rather than
        /// this method's own name; onChanged runs only when the value actually changed.
        /// </summary>
        protected bool setValue<TProp>(ref TProp currentValue, TProp newValue, Action onChanged, [CallerMemberName] string propName = null) { var changed = setValue(ref currentValue, newValue, propName); if (changed) onChanged?.Invoke(); return changed; }

        /// <summary>
        /// The field target places these attributes on the event's backing field, so subscribers
        /// are not written out with the control.
        /// </summary>
        [field: NonSerialized, IgnoreDataMember, JsonIgnore, XmlIgnore]
        public event PropertyChangedEventHandler PropertyChanged;
        [field: NonSerialized, IgnoreDataMember, JsonIgnore, XmlIgnore]
        public event CommonLib.HelperCode.PropertyChangingEventHandler PropertyChanging;


        /// <summary>
        /// Implemented explicitly, so the flag is reachable only through the interface.
        /// </summary>
        [JsonIgnore, XmlIgnore]
        bool INotifyPropertyChangingWithExtensionMethods.IsPropertyChangesSuppressed { get; set; }
        /// <summary>
        /// Raises PropertyChanged only; PropertyChanging is not passed here.
        /// </summary>
        protected void onPropertyChanged([CallerMemberName] string propName = null, params string[] dependents) { this.onPropertyChanged(PropertyChanged, propName, dependents); }

    }

    /// <summary>
    /// Same plumbing for a Canvas, but without the overload of setValue that takes onChanged.
    /// </summary>
    public class NotifyableCancas : System.Windows.Controls.Canvas, INotifyPropertyChangingWithExtensionMethods
    {
        // these methods are just for convenience. Although setValue and onPropertyChanged are extension methods, these are shorter, more convenient, and call the relevant base versions
        protected bool setValue<TProp>(ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents) { return this.setValue(ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents); }
        protected bool setValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents) { return this.setValue(equal, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents); }

        [field: NonSerialized, IgnoreDataMember, JsonIgnore, XmlIgnore]
        public event PropertyChangedEventHandler PropertyChanged;
        [field: NonSerialized, IgnoreDataMember, JsonIgnore, XmlIgnore]
        public event CommonLib.HelperCode.PropertyChangingEventHandler PropertyChanging;


        [JsonIgnore, XmlIgnore]
        bool INotifyPropertyChangingWithExtensionMethods.IsPropertyChangesSuppressed { get; set; }
        protected void onPropertyChanged([CallerMemberName] string propName = null, params string[] dependents) { this.onPropertyChanged(PropertyChanged, propName, dependents); }

    }
}
