/*
 * Runs one migration on a background task and reports its progress and outcome to the view.
 * OnEnter zeroes the elapsed counter, starts a one-second timer and awaits Migrate. Each tick adds
 * a second and turns m_MigrationStage into a percentage and status text. The stage field is the
 * state shared between threads: the migration manager rewrites it through a ref argument while the
 * timer reads it. When the manager returns, Migrate maps the MigrationResult to a result or
 * failure view model and navigates to it, and only then does OnEnter stop and dispose the timer.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using NLog;
using ObriRo.Accessors;
using ObriRo.Accessors.Aws;
using ObriRo.Analytics;
using ObriRo.Enums;
using ObriRo.Helpers;
using ObriRo.Managers;
using ObriRo.Managers.Network;
using ObriRo.UI.Commands;
using ObriRo.UI.Models;
using ObriRo.UI.Stores;
using System.Timers;

namespace ObriRo.UI.ViewModels;

internal class MigrationViewModel : ExecutingViewModel
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    private readonly MigrationContext m_context;
    /// <summary>
    /// Kept after the run because CreateMigrationFailedViewModel passes this same instance to the
    /// failure view.
    /// </summary>
    private ZenritoMigrationManager m_migrationManager;
    private System.Timers.Timer m_timer;
    /// <summary>
    /// Null until OnEnter sets it to 0; the tick handler adds to it from then on.
    /// </summary>
    private int? m_elapsedTimeInSeconds;
    private int? m_percentCompleted;
    private string m_status;
    /// <summary>
    /// RunMigration sets this to CollectingData. The migration manager then updates it through the
    /// ref argument while UpdateProgress reads it on each timer tick.
    /// </summary>
    private MigrationStage m_MigrationStage;
    public int? ElapsedTimeInSeconds
    {
        get => m_elapsedTimeInSeconds;
        set
        {
            m_elapsedTimeInSeconds = value;
            OnPropertyChanged(nameof(ElapsedTimeInSeconds));
        }
    }
    public int? PercentCompleted
    {
        get => m_percentCompleted;
        set
        {
            m_percentCompleted = value;
            OnPropertyChanged(nameof(PercentCompleted));
        }
    }
    public string MigrationStatus
    {
        get => m_status;
        set
        {
            m_status = value;
            OnPropertyChanged(nameof(MigrationStatus));
        }
    }
    public MigrationViewModel(
        NavigationStore navigationStore, 
        MigrationContext context):base(navigationStore)
    {
        m_context = context;
        m_migrationManager = new ZenritoMigrationManager();
    }
    /// <summary>
    /// As an async override of a void hook, callers do not wait for it. The timer starts, the
    /// migration and the result navigation run, and the timer is stopped and disposed only after
    /// Migrate returns.
    /// </summary>
    public override async void OnEnter()
    {
        ElapsedTimeInSeconds = 0;
        m_timer = new System.Timers.Timer();
        // With AutoReset true the 1000 ms interval repeats, so ElapsedTimeInSeconds counts whole
        // seconds since start; for example, 90 ticks show 90.
        m_timer.Interval = 1000;
        m_timer.Elapsed += Timer_Elapsed;
        m_timer.AutoReset = true;
        m_timer.Start();
        await Migrate(null);
        m_timer.Stop();
        m_timer.Dispose();
    }
    private void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Lifted int? arithmetic makes 0 become 1, 2, 3 on successive ticks; a null value would
        // stay null.
        ElapsedTimeInSeconds = ElapsedTimeInSeconds + 1;
        // Progress is sampled here, not when the stage changes. The display can lag a stage by up
        // to one second, and a stage shorter than a tick may never appear.
        UpdateProgress();
    }
    /// <summary>
    /// Progress comes only from the current stage, not from measured work. For example,
    /// UploadingInternalDatabase30Percent always shows 59%.
    /// </summary>
    void UpdateProgress()
    {
        (int percentCompleted, string message) = m_MigrationStage switch
        {
            MigrationStage.CollectingData => (0, "Collecting Data"),
            MigrationStage.ValidatingIPAddressAvailability=> (5, "Validating IP Address availability"),
            MigrationStage.StoppingWindowsServices=> (10, "Stopping Windows services"),
            MigrationStage.ChangingIPAddress=>(15, "Changing IP addresses"),
            MigrationStage.BackingUpInternalDatabase => (35, "Backing up Internal Database"),
            MigrationStage.UploadingInternalDatabase => (50, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase10Percent => (53, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase20Percent => (56, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase30Percent => (59, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase40Percent => (62, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase50Percent => (65, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase60Percent => (68, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase70Percent => (71, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase80Percent => (74, "Uploading Internal Database"),
            MigrationStage.UploadingInternalDatabase90Percent => (77, "Uploading Internal Database"),
            MigrationStage.RestoringInternalDatabase=>(80, "Restoring Internal Database"),
            MigrationStage.UploadingConfiguration=>(85, "Uploading configuration"),
            MigrationStage.PostMigrationValidations=>(92, "Validating configuration"),
            MigrationStage.UpdatingTweaks => (94, "Updating tweaks"),
            MigrationStage.StartingZenritoServices=>(95, $"Starting {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} services"),
            MigrationStage.DeletingAwsResources=>(95, "Deleting AWS resources"),
            MigrationStage.RevertingChanges=>(95, "Reverting changes"),
            _ => throw new ArgumentOutOfRangeException(nameof(m_MigrationStage))
        };
        // Status text changes when the percentage or the message changes. The last three stages
        // all map to 95%, each with its own message.
        if (PercentCompleted != percentCompleted || MigrationStatus != message)
        {
            // Written only when something differs, so a stage that holds for many ticks raises no
            // repeated notifications.
            PercentCompleted = percentCompleted;
            MigrationStatus = message;
        }
    }
    /// <summary>
    /// Awaits the background run, then picks the host to show and the view to navigate to. Nothing
    /// here catches, because RunMigration already turns exceptions into MigrationResult.Error.
    /// </summary>
    private async Task Migrate(object parameter)
    {
        Busy = true;
        MigrationResult migrationResult = await RunMigration();
        // On Azure, on AWS or with SkipNetworkMigration, the SSH host address is shown. Otherwise
        // the ZvmNetworkDetails host is shown, which for a VCenter run is the address passed to
        // the manager as IpAssociatedWithZvm.
        var zvmIp = MigrationSettings.HypervisorPlatformType == PlatformType.Azure || MigrationSettings.HypervisorPlatformType == PlatformType.AWS || Tweaks.SkipNetworkMigration 
            ? m_context.ZenritoSshCredentials.Host 
            : m_context.ZvmNetworkDetails.Host;
        var targetProduct = UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType);
        var sourceProduct = UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType);
        // There are two kinds of target view. CreateResultViewModel yields a screen whose only
        // button closes the application, while CreateMigrationFailedViewModel hands the context
        // and manager to MigrationFailedViewModel. The three success results differ only in
        // message text, and an unlisted result throws ArgumentOutOfRangeException instead of
        // navigating.
        ViewModelBase resultViewModel = migrationResult switch
        {
            MigrationResult.Success => CreateResultViewModel(
                true,
                "Migration Completed",
                $"Migration completed successfully. You can now access the {targetProduct} at [{zvmIp}](https://{zvmIp})",
                zvmIp),
            MigrationResult.PartialSuccess => CreateResultViewModel(
                true,
                "Migration Completed",
                $"Migration completed successfully. It may take a few moments for " +
                $"{targetProduct} UI to load. If the issue persists, contact support.",
                zvmIp),
            MigrationResult.DeleteAwsResourcesFailedPartialSuccess => CreateResultViewModel(
                true,
                "Migration Completed",
                "Migration completed successfully. Check logs to view AWS resources that have not been deleted.",
                zvmIp),
            MigrationResult.UninstallInstallationServiceFailed => CreateResultViewModel(
                false,
                "Migration Failed",
                "Failed to delete the installation service pod, please contact Ixdavan support",
                zvmIp),
            MigrationResult.IPAddressAlreadyInUse => CreateResultViewModel(
                false,
                "Migration Failed",
                "Failed to apply the new IP address - Check that the IP address is not in use",
                zvmIp),
            MigrationResult.NetworkConfigurationFailed => CreateMigrationFailedViewModel(
                "Migration Failed",
                "Unable to assign ZVM Appliance with the ZVM Windows IP address"),
            MigrationResult.NetworkConfigurationValidationFailed => CreateMigrationFailedViewModel(
                "Migration Failed",
                "Connectivity error, unable to establish connection to VCenter or peer sites"),
            MigrationResult.DataMigrationFailed => CreateMigrationFailedViewModel(
                "Migration Failed", 
                $"Unable to migrate {sourceProduct} data to the new {targetProduct} "),
            MigrationResult.DatabaseErrorAfterMigration => CreateMigrationFailedViewModel(
                "Migration Failed",
                "Unable to establish connection to the database after migration"),
            MigrationResult.UIFailedToLoadAfterMigration => CreateMigrationFailedViewModel(
                "Migration Ended",
                $"{targetProduct} UI is not available yet, wait a few moments. If the issue is not resolved, " +
                $"click Restore to restore {sourceProduct}"),
            MigrationResult.ServicesFailedToStop => CreateResultViewModel(
                false,
                "Migration could not start", 
                "Ixdavan windows services failed to stop, Please restart the Windows machine and restart the migration",
                zvmIp),
            MigrationResult.Error => CreateResultViewModel(
                false,
                "Migration Failed", 
                "Please contact support",
                zvmIp),
            _ => throw new ArgumentOutOfRangeException(nameof(migrationResult))
        };
        // Navigation happens while the timer is still running; OnEnter stops it after this method
        // returns.
        m_navigationStore.Navigate(resultViewModel);
    }
    private async Task<MigrationResult> RunMigration()
    {
        
        // Set before the task starts so the first tick, one second in, already shows 0% and
        // Collecting Data.
        m_MigrationStage = MigrationStage.CollectingData;
        // The manager's Migrate returns its result directly, so it runs on a thread-pool task to
        // keep the UI thread free. The lambda returns a result in every case.
        return await Task.Factory.StartNew(() =>
        {
            s_logger.Info(
                $"Running ZENRITO migration with parameters: {nameof(m_context.ZenritoSshCredentials)}: "+
                $"{m_context.ZenritoSshCredentials}, {nameof(m_context.NewZvmNetworkDetails)}: "+
                $"{m_context.NewZvmNetworkDetails}, {nameof(m_context.ZvmNetworkDetails)}: "+
                $"{m_context.ZvmNetworkDetails}");
            MigrationResult migrationResult;
            try
            {
                // The ref argument lets the manager move m_MigrationStage forward as it works.
                // BuildNetworkMigrationParameters runs inside the try, so an address that fails to
                // parse also ends up as MigrationResult.Error.
                migrationResult = m_migrationManager.Migrate(
                    m_context.ZenritoSshConnection,
                    BuildNetworkMigrationParameters(),
                     ref m_MigrationStage);
                s_logger.Info($"Migration process finished with status {migrationResult}");
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Migration process failed with exception. Defaulting to Error");
                // Error maps to the generic failure screen with the text Please contact support.
                migrationResult = MigrationResult.Error;
            }

            return migrationResult;
        });
    }

    /// <summary>
    /// Used for results that only need a Close button. Failures also send a migration-failed
    /// analytics event carrying the shown message.
    /// </summary>
    private ResultViewModel CreateResultViewModel(
        bool success,
        string title, 
        string message, 
        string zenritoApplianceHost)
    {
        s_logger.Info($"Creating {(success ? "success" : "failure")} result view");
        if (!success)
        {
            AnalyticsSender.SendMigrationFailedEvent(message);
        }
        // Computed for every result, including failures, but ResultViewModel only shows it when
        // success is true; a failed AWS run still performs the AMI lookup.
        var uninstallDisclaimer = GetDisclaimerMessage(zenritoApplianceHost);
        return new ResultViewModel(
            m_navigationStore, 
            success,
            title,
            message,
            new ButtonControl(
                new RelayCommand(obj =>
                {
                    // Close ends the whole application; the result screen offers no way back.
                    System.Windows.Application.Current.Shutdown();
                }),
                "Close"),
            uninstallDisclaimer);
    }

    /// <summary>
    /// Azure gets fixed text, AWS gets text extended with AMI IDs, and any other platform gets an
    /// empty string, which hides the disclaimer.
    /// </summary>
    private static string GetDisclaimerMessage(string zenritoApplianceHost)
    {
        return MigrationSettings.HypervisorPlatformType switch
        {
            PlatformType.Azure => "To remove Windows ZCA, delete the VM and do not execute an uninstall operation, as it will delete the " +
                                  "VRAs and cause irreversible damage.",
            PlatformType.AWS => GetAwsDisclaimerMessage(zenritoApplianceHost),
            _ => string.Empty
        };
    }
    /// <summary>
    /// Starts from fixed text and tries to append the IDs of the two AMIs found for this migration.
    /// On any exception it logs a warning and returns the fixed text alone.
    /// </summary>
    private static string GetAwsDisclaimerMessage(string zenritoIp)
    {
        var amiMessage = "To remove Windows ZCA, delete the VM and do not execute an uninstall operation, as it will delete the " +
              "VRAs and cause irreversible damage. Note that AMIs for the Windows and Linux ZCA were created to serve as " +
              "backup during the migration process. Delete them manually if they are no longer needed.";
        try
        {
            var accessor = new AwsResourceManagerProxy();
            // Region and instance ID are read from the EC2 instance metadata of the machine this
            // runs on. That instance's IP is passed to the AMI search as the Linux address, and
            // zenritoIp as the Windows one.
            var amazonEc2Client = accessor.CreateAmazonEc2Client(Amazon.Util.EC2InstanceMetadata.Region);
            var currentInstanceIp = accessor.GetInstanceIpByInstanceId(Amazon.Util.EC2InstanceMetadata.InstanceId, amazonEc2Client);
            var winIp = zenritoIp;
            var linuxIp = currentInstanceIp;
            s_logger.Info($"Searching AMI's for: winIp: {winIp} zenritoIp: {linuxIp}");
            var (ZenritoAmi, WinAmi) = accessor.GetMigrationAmis(winIp, linuxIp, amazonEc2Client);
            amiMessage += $"\r\nWindows ZCA AMI ID: {WinAmi} ; Linux ZCA AMI ID: {ZenritoAmi}";
            s_logger.Info($"Windows ZCA AMI ID: {WinAmi} ; Linux ZCA AMI ID: {ZenritoAmi}");
            return amiMessage;
        }
        catch (Exception ex)
        {
            s_logger.Warn(ex, $"Failed getting Aws disclaimer AMI's");
        }
        return amiMessage;
    }

    /// <summary>
    /// Always sends the migration-failed analytics event, including for
    /// UIFailedToLoadAfterMigration, whose title is Migration Ended. The failure view gets the
    /// context and the manager that ran the migration.
    /// </summary>
    private MigrationFailedViewModel CreateMigrationFailedViewModel(string title, string message)
    {
        AnalyticsSender.SendMigrationFailedEvent(message);
        return new MigrationFailedViewModel(
            m_navigationStore,
            title,
            message,
            m_context,
            m_migrationManager);

    }

    /// <summary>
    /// Returns parameters only for VCenter without SkipNetworkMigration, the same condition
    /// SummaryViewModel uses for ReassignIpOperationExecutionNeeded; otherwise null is passed to
    /// the manager.
    /// </summary>
    private NetworkMigrationParameters? BuildNetworkMigrationParameters()
    {
        if (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter && !Tweaks.SkipNetworkMigration)
        {
            // Current addresses come from ZvmNetworkDetails and new Windows addresses from
            // NewZvmNetworkDetails, and IPAddress.Parse throws on malformed text. A null DNS list
            // becomes an empty array on the current side and null on the new side. On the new side
            // only the first DNS entry is used, and an empty list throws when index 0 is read.
            // Each such throw is caught in RunMigration as Error.
            return new NetworkMigrationParameters
            {
                CurrentLinuxAddress = m_context.ZenritoSshCredentials.Host,
                SshCredentials = new SshPasswordCredentials(
                    m_context.ZenritoSshCredentials.Username,
                    m_context.ZenritoSshCredentials.Password),
                
                IpAssociatedWithZvm = IPAddress.Parse(m_context.ZvmNetworkDetails.Host),
                GatewayAssociatedWithZvm = IPAddress.Parse(m_context.ZvmNetworkDetails.Gateway),
                DnsServersAssociatedWithZvm =
                    m_context.ZvmNetworkDetails.DnsServers == null
                        ? Array.Empty<IPAddress>()
                        : m_context.ZvmNetworkDetails.DnsServers
                            .Select<string, IPAddress>(ip => IPAddress.Parse(ip))
                            .ToArray(),
                SubnetAssociatedWithZvm = IPAddress.Parse(m_context.ZvmNetworkDetails.SubnetMask),
                NewWindowsIpAddress = IPAddress.Parse(m_context.NewZvmNetworkDetails.Host),
                NewWindowsGateway = IPAddress.Parse(m_context.NewZvmNetworkDetails.Gateway),
                NewWindowsDNSServer = m_context.NewZvmNetworkDetails.DnsServers == null
                    ? null
                    : IPAddress.Parse(m_context.NewZvmNetworkDetails.DnsServers[0]),
                NewWindowsSubnetMask = IPAddress.Parse(m_context.NewZvmNetworkDetails.SubnetMask),
            };
        }

        return null;
    }
}
