using System.ComponentModel;

namespace MvvmLib
{
    /// <summary>
    /// Watches the property changes of a view model for a view (the wizard pages hold one).
    /// </summary>
    public class PropertyObserver<TPropertySource> where TPropertySource : INotifyPropertyChanged
    {
    }
}
