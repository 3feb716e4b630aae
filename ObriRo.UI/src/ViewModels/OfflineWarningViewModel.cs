/*
 * Handles the step after the offline warning. The Next command forwards the shared migration
 * context straight to the summary when SkipNetworkMigration is on, or otherwise to the Windows
 * credentials screen.
 */
using System.Windows.Input;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

internal class OfflineWarningViewModel : ExecutingViewModel
{
    private MigrationContext m_migrationContext;

    public ICommand NextCommand { get; set; }
    
    public OfflineWarningViewModel(NavigationStore navigationStore, MigrationContext context) : base(navigationStore)
    {
        m_migrationContext = context;
        NextCommand = new RelayCommand(NextExecute);
    }

    private void NextExecute(object obj)
    {
        if (Tweaks.SkipNetworkMigration)
        {
            m_navigationStore.Navigate(new SummaryViewModel(m_navigationStore, m_migrationContext));
            return;
        }
        m_navigationStore.Navigate(new WindowsCredentialsViewModel(m_navigationStore, m_migrationContext));
    }
}
