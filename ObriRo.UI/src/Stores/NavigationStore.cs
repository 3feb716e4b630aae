using System;
using ObriRo.UI.ViewModels;

namespace ObriRo.UI.Stores;

/// <summary>
/// Holds the wizard's current step. MainViewModel listens for changes and shows the new step.
/// </summary>
internal class NavigationStore
{
    private ViewModelBase m_currentViewModel;

    public event Action CurrentViewModelChanged;

    public ViewModelBase CurrentViewModel => m_currentViewModel;

    public void Navigate(ViewModelBase viewModel)
    {
        m_currentViewModel = viewModel;
        CurrentViewModelChanged?.Invoke();
    }
}
