/*
 * Gives view models a Set helper that stores a new property value and raises PropertyChanged with
 * the calling property's name, which CallerMemberName fills in.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Sofa.Core.Util
{
    /// <summary>Base for bindable view models.</summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Stores <paramref name="value"/> and raises PropertyChanged; false when nothing changed.</summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Values that the type's default comparer finds equal leave the field as it is and
            // raise no event.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
