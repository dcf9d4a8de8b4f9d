/*
 * Base class for view models that forwards navigation requests to the injected navigation service
 * and implements property-change notification. Subclasses store property values through
 * SetProperty, which raises PropertyChanged only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HeadExtension.Core.Services;

namespace HeadExtension.Core.ViewModels
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        protected readonly INavigationService  _navigationService;

        public BaseViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }

        /// <summary>
        /// Returns the service's task so callers can await the navigation.
        /// </summary>
        public virtual Task NavigateModal(ViewId viewId) 
        {
            return _navigationService.NavigateModal(viewId);
        }

        public virtual Task PopModal() 
        {
           return _navigationService.PopModal();
        }

        public virtual Task PopAllModal()
        {
            return _navigationService.PopAllModal();
        }

        public virtual Task Navigate(ViewId viewId) 
        {
            return _navigationService.Navigate(viewId);
        }

        /// <summary>
        /// EqualityComparer&lt;T&gt;.Default decides equality, so equal values, including two
        /// nulls, return false and notify nobody. Otherwise the value is stored, onChanged runs
        /// before PropertyChanged fires, and the result is true. CallerMemberName fills in the
        /// calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
            [CallerMemberName] string propertyName = "",
            Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // Copying the handler to a local keeps a handler removed on another thread between the
            // null check and the call from turning into a null reference.
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
