/*
 * Shell view model that exposes the navigation store's current view model and mirrors the global
 * NotInStartup flag. It subscribes to both stores' change events and forwards them as its own
 * property notifications.
 */
using NLog;
using System.ComponentModel;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels
{
    internal class MainViewModel : ViewModelBase
    {
        private GlobalStateStore m_globalStateStore;

        public ViewModelBase CurrentViewModel => m_navigationStore.CurrentViewModel;
        public bool NotInStartup { get; set; }

        public MainViewModel(NavigationStore navigationStore, GlobalStateStore globalStateStore)
            : base(navigationStore)
        {
            navigationStore.CurrentViewModelChanged += OnCurrentViewModelChanged;
            m_globalStateStore = globalStateStore;
            m_globalStateStore.GlobalPropertyChanged += OnGlobalPropertyChanged;
        }

        private void OnCurrentViewModelChanged()
        {
            // OnEnter runs before the view is notified, so the new step starts its work first. For
            // example, the host validation step begins validating before its view binds.
            CurrentViewModel.OnEnter();
            OnPropertyChanged(nameof(CurrentViewModel));
        }

        private void OnGlobalPropertyChanged(object sender, PropertyChangedEventArgs eventArgs)
        {
            if (eventArgs.PropertyName == nameof(m_globalStateStore.NotInStartup))
            {
                NotInStartup = m_globalStateStore.NotInStartup;
                // NotInStartup is a plain auto-property, so the copy needs this explicit
                // notification.
                OnPropertyChanged(nameof(NotInStartup));
            }
        }
    }
}
