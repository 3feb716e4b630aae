using System;
using System.Windows.Input;

namespace ObriRo.UI.Commands;

/// <summary>
/// A command built from delegates. CanExecute is re-run whenever WPF requeries commands, for
/// example after CommandManager.InvalidateRequerySuggested.
/// </summary>
internal class RelayCommand : ICommand
{
    private readonly Action<object> m_execute;
    private readonly Predicate<object> m_canExecute;

    public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
    {
        m_execute = execute;
        m_canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object parameter)
    {
        return m_canExecute == null || m_canExecute(parameter);
    }

    public void Execute(object parameter)
    {
        m_execute(parameter);
    }
}
