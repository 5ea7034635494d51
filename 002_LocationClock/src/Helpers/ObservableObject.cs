/*
 * Base class for bindable objects: SetProperty stores a new value and raises PropertyChanged only
 * when the value actually differs, with the property name supplied by the compiler from the
 * calling member.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace LocationClock.Helpers
{
    public class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns false and does nothing for an equal value; otherwise onChanged runs before
        /// listeners are notified.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // Copied to a local so that a handler removed on another thread between the check and
            // the call cannot cause a null invoke.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

}
