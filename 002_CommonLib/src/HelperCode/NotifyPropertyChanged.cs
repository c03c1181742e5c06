using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CommonLib.HelperCode
{
    public class NotifyPropertyChanged : INotifyPropertyChangingWithExtensionMethods, IDisposable
    {
        /// <summary>
        /// If true, then no PropertyChanged or PropertyChanging events will raised by any object methods or objects.
        /// Defaults to false.
        /// </summary>
        public static bool DisableStaticPropertyChangeEvents = false;
        #region IsPropertyChangesSuppressed
        /// <summary>
        /// If true, then no PropertyChanged or PropertyChanging events will raised from this object.
        /// Defaults to false.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Xml.Serialization.XmlIgnore]
        public bool IsPropertyChangesSuppressed { get; set; } = false;
        #endregion
        #region PropertyChanging

        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// If currentValue != newValue then currentValue is set to equal newValue.
        /// The PropertyChanging and/or PropertyChanged events will be raised appropriately.
        /// </summary>
        /// <typeparam name="TProp"></typeparam>
        /// <param name="currentValue">The value to test for change</param>
        /// <param name="newValue">The new value</param>
        /// <param name="propName">The caller member name (like Name or Location).  Defaults to the CallerMemberName via the CallerMemberName attribute on propName.</param>
        /// <param name="dependents">Any dependent values or objects that must also raise their PropertyChanged events.  This is applied only if the value of the current value has actually changed or if a propName was provided.</param>
        /// <returns>True if a new currentValue was set.  False is a new value was not needed.</returns>
        protected bool setValue<TProp>(ref TProp currentValue, TProp newValue, [CallerMemberName]string propName = null, params string[] dependents)
        {
            return NotifyPropertyChangingWithExtensionMethods.setValue<TProp>(this, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);
        }


        protected bool setValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents)
        {
            return NotifyPropertyChangingWithExtensionMethods.setValue<TProp>(this, equal, ref currentValue, newValue, PropertyChanging, PropertyChanged, propName, dependents);
        } 

        #endregion
        #region PropertyChanged
        /// <summary>
        /// Notifies the PropertyChanged listeners of a change in one or more properties.
        /// This is meant to be used when you really can't use setValue - like when an Append/Set method
        /// uses a private backing store and getValue/setValue can't really be used.
        /// </summary>
        /// <param name="propName">The CallerMemberName (like Name or Location).  Defaults to the CallerMemberName via the CallerMemberName attribute on propName.</param>
        /// <param name="dependents">Any dependent values or objects that must also raise their PropertyChanged events.  This is applied only if the value of the current value has actually changed or if a propName was provided.</param>
        protected void onPropertyChanged([CallerMemberName]string propName = null, params string[] dependents)
        {
            NotifyPropertyChangingWithExtensionMethods.onPropertyChanged(this, PropertyChanged, propName, dependents);
        }
        #endregion

        #region StaticPropertyChanging

        /// <summary>
        /// If currentValue != newValue then currentValue is set to equal newValue.
        /// The PropertyChanging and/or PropertyChanged events will be raised appropriately for the static event handlers.
        /// </summary>
        /// <typeparam name="TProp"></typeparam>
        /// <param name="currentValue">The value to test for change</param>
        /// <param name="newValue">The new value</param>
        /// <param name="propName">The caller member name (like Name or Location).  Defaults to the CallerMemberName via the CallerMemberName attribute on propName.</param>
        /// <param name="dependents">Any dependent values or objects that must also raise their PropertyChanged events.  This is applied only if the value of the current value has actually changed or if a propName was provided.</param>
        /// <returns>True if a new currentValue was set.  False is a new value was not needed.</returns>
        protected static bool setStaticValue<TProp>(ref TProp currentValue, TProp newValue, [CallerMemberName]string propName = null, params string[] dependents)
        {
            return NotifyPropertyChangingWithExtensionMethods.setValue<TProp>(null, ref currentValue, newValue, StaticPropertyChanging, StaticPropertyChanged, propName, dependents);
        }

        protected static bool setStaticValue<TProp>(Func<bool> equal, ref TProp currentValue, TProp newValue, [CallerMemberName] string propName = null, params string[] dependents)
        {
            return NotifyPropertyChangingWithExtensionMethods.setValue<TProp>(null, equal, ref currentValue, newValue, StaticPropertyChanging, StaticPropertyChanged, propName, dependents);
        }

        #endregion
        #region StaticPropertyChanged

        public static event PropertyChangedEventHandler StaticPropertyChanged;
        public static event PropertyChangingEventHandler StaticPropertyChanging;
        #endregion

        #region Dispose
        [System.Xml.Serialization.XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool Disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                PropertyChanged = null;
                PropertyChanging = null;
                Disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
