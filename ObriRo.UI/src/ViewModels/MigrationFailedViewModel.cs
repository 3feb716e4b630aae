/*
 * Holds the title, message and context of a failed migration for the failure screen, along with
 * two platform-derived display flags. It offers a single command that moves to the revert step.
 * That command passes on the migration manager supplied by the caller.
 */
using System.Windows.Input;
using ObriRo.Managers;
using ObriRo.Helpers;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels
{
    internal class MigrationFailedViewModel : ExecutingViewModel
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public MigrationContext Context { get; set; }
        public ICommand StartRevertCommand { get; set; }

        private ZenritoMigrationManager mMigrationManager;

        public bool ReassignIpOperationExecutionNeeded { get; }

        public bool ShowZenritoUninstallDisclaimer { get; }

        public MigrationFailedViewModel(NavigationStore navigationStore, string title, string message, MigrationContext context, ZenritoMigrationManager migrationManager)
            : base(navigationStore)
        {
            Title = title;
            Message = message;
            Context = context;
            StartRevertCommand = new RelayCommand(StartRevert);
            mMigrationManager = migrationManager;
            // IP reassignment applies only to vCenter, and only when network migration was not
            // skipped.
            ReassignIpOperationExecutionNeeded = MigrationSettings.HypervisorPlatformType == PlatformType.VCenter && !Tweaks.SkipNetworkMigration;
            // True only for ESXi and AWS; vCenter and Azure failures show no uninstall disclaimer.
            ShowZenritoUninstallDisclaimer = MigrationSettings.HypervisorPlatformType == PlatformType.ESXi || MigrationSettings.HypervisorPlatformType == PlatformType.AWS;
        }

        private void StartRevert(object parameter)
        {
            // The revert step gets only the stored migration manager; the context is not passed
            // on.
            m_navigationStore.Navigate(new RevertViewModel(m_navigationStore, mMigrationManager));
        }
    }
}
