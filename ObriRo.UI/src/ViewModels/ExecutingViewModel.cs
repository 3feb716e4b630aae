/*
 * Base view model that exposes a Busy flag, notifying bindings when it is set and prompting WPF
 * commands to re-check whether they can run.
 */
using System.Windows.Input;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

internal abstract class ExecutingViewModel : ViewModelBase
{
    private bool m_busy;
    public bool Busy
    {
        get => m_busy;
        set
        {
            m_busy = value;
            OnPropertyChanged(nameof(Busy));
            // Without this, buttons bound to commands keep their old enabled state until WPF
            // happens to requery on its own.
            CommandManager.InvalidateRequerySuggested();
        }
    }
    public ExecutingViewModel(NavigationStore navigationStore) : base(navigationStore)
    {

    }
}
