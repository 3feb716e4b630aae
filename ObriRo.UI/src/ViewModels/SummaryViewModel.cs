/*
 * Presents the settings chosen for the migration and lets the user adjust two of them. The toggles
 * write straight into the MigrationSettings globals that the migration later reads. The
 * constructor snapshots some globals and changes one, so its order matters. MigrateCommand opens
 * MigrationViewModel with the same context.
 */
using System;
using NLog;
using System.Windows.Input;
using ObriRo.Helpers;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;

namespace ObriRo.UI.ViewModels;

internal class SummaryViewModel : ExecutingViewModel
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    private bool m_isUpgradeEnabled;

    private bool m_isVraUpgradeAllowed;

    private bool m_isVraUpgradeSelected;

    private bool m_isReplacePeerSiteDnsNameEnabled;

    private bool m_isReplacePeerSiteDnsNameSelected;

    public ICommand MigrateCommand { get; set; }

    public MigrationContext Context { get; set; }

    public bool ReassignIpOperationExecutionNeeded { get; }

    public bool IsVraUpgradeEnabled { get; }

    /// <summary>
    /// Computed on each read from the current platform; no change notification is raised for it.
    /// </summary>
    public string SourceProduct
    {
        get => $"Source: {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)}";
    }

    public string TargetProduct
    {
        get => $"Target: {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)}";
    }

    public bool IsUpgradeEnabled
    {
        get => m_isUpgradeEnabled;
        set
        {
            m_isUpgradeEnabled = value;
            OnPropertyChanged(nameof(IsUpgradeEnabled));
        }
    }

    public bool IsVraUpgradeAllowed => m_isVraUpgradeAllowed;

    public bool IsVraUpgradeSelected
    {
        // Selection is masked by the allowance captured at construction. With UpgradeVra false
        // then and IsUpgradeMode true, the field is true but this reads false.
        get => m_isVraUpgradeSelected && m_isVraUpgradeAllowed;
        set
        {
            m_isVraUpgradeSelected = value;
            // Writes the global directly, regardless of IsVraUpgradeAllowed.
            MigrationSettings.UpgradeVra = value;
            OnPropertyChanged(nameof(IsVraUpgradeSelected));
        }
    }

    public bool IsReplacePeerSiteDnsNameVisible
    {
        get
        {
            return MigrationSettings.HypervisorPlatformType == PlatformType.VCenter &&
                   MigrationSettings.HasPeerSiteUsingDnsName;
        }
    }

    /// <summary>
    /// True only on AWS without the AwsSshConnectWithPassword tweak; IsPassword is its exact
    /// opposite.
    /// </summary>
    public bool IsPemKey
    {
        get
        {
            return MigrationSettings.HypervisorPlatformType == PlatformType.AWS &&
                !Tweaks.AwsSshConnectWithPassword;
        }
    }
    
    public bool IsPassword => !IsPemKey;

    public bool IsReplacePeerSiteDnsNameEnabled => m_isReplacePeerSiteDnsNameEnabled;

    public bool IsReplacePeerSiteDnsNameSelected
    {
        get => m_isReplacePeerSiteDnsNameSelected;
        set
        {
            m_isReplacePeerSiteDnsNameSelected = value;
            MigrationSettings.ReplacePeerSiteDnsNameWithIPAddress = value;
            OnPropertyChanged(nameof(IsReplacePeerSiteDnsNameSelected));
        }
    }

    public Version ZvmVersion => MigrationSettings.WindowsZvmServiceVersion;
    public Version ZenritoVersion => MigrationSettings.LinuxZvmServiceVersion;
    public SummaryViewModel(NavigationStore navigationStore, MigrationContext context) : 
        base(navigationStore)
    {
        // Migrate is available only while the view is not busy.
        MigrateCommand = new RelayCommand(_ =>
            {
                m_navigationStore.Navigate(new MigrationViewModel(navigationStore, context));
            },
            obj => !Busy);
        Context = context;
        m_isUpgradeEnabled = MigrationSettings.IsUpgradeMode;
        // Captured before anything writes UpgradeVra, so later selections do not change whether
        // the upgrade is allowed.
        m_isVraUpgradeAllowed = MigrationSettings.UpgradeVra;
        // Reads the global before it is forced to true below. If it was already true, the option
        // shows checked and locked; if it was false, it becomes true and stays editable.
        m_isReplacePeerSiteDnsNameEnabled = !MigrationSettings.ReplacePeerSiteDnsNameWithIPAddress;
        MigrationSettings.ReplacePeerSiteDnsNameWithIPAddress = true;
        m_isReplacePeerSiteDnsNameSelected = MigrationSettings.ReplacePeerSiteDnsNameWithIPAddress;
        m_isVraUpgradeSelected = false;
        if (MigrationSettings.IsUpgradeMode)
        {
            m_isVraUpgradeSelected = true;
        }

        // The same condition under which MigrationViewModel builds network migration parameters.
        ReassignIpOperationExecutionNeeded =
            MigrationSettings.HypervisorPlatformType == PlatformType.VCenter &&
            !Tweaks.SkipNetworkMigration;

        IsVraUpgradeEnabled = 
            MigrationSettings.IsUpgradeMode && MigrationSettings.HypervisorPlatformType == PlatformType.VCenter;

    }

    /// <summary>
    /// Cancel is blocked while busy, the same condition MigrateCommand uses.
    /// </summary>
    protected override bool CanCancel(object parameter)
    {
        return !Busy;
    }
}
