/*
 * Base for the view models. It stores the navigation store, raises PropertyChanged for bindings,
 * and supplies a Cancel command that asks for confirmation in a dialog. On Yes it logs, sends a
 * MigrationAbortedByUser event and shuts the application down.
 */
using System.ComponentModel;
using ObriRo.UI.Commands;
using System.Windows;
using NLog;
using System.Windows.Input;
using ObriRo.Analytics;
using ObriRo.UI.Dialogs.CancelDialog;
using ObriRo.UI.Dialogs.Service;
using ObriRo.UI.Stores;

using static ObriRo.UI.Dialogs.Service.DialogService;
using static ObriRo.UI.Dialogs.Service.DialogResult;

namespace ObriRo.UI.ViewModels;

internal abstract class ViewModelBase : INotifyPropertyChanged
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    protected readonly NavigationStore m_navigationStore;
    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand CancelCommand { get; }
    
    public ViewModelBase(NavigationStore navigationStore)
    {
        m_navigationStore = navigationStore;
        // CanCancel is virtual, so subclasses such as SummaryViewModel can disable Cancel, for
        // example while busy.
        CancelCommand = new RelayCommand(Cancel, CanCancel);
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
    /// <summary>
    /// Hook that MigrationViewModel and StartupViewModel override to start their background work.
    /// </summary>
    public virtual void OnEnter() { }
    protected void Cancel(object parameter)
    {
        if (OpenDialog<DialogResult>(new CancelDialogViewModel()) == Yes)
        {
            s_logger.Info("Cancel confirmed - Exiting application");
            AnalyticsSender.Send("MigrationAbortedByUser");
            Application.Current.Shutdown();
        }
    }

    protected virtual bool CanCancel(object parameter)
    {
        return true;
    }
}
