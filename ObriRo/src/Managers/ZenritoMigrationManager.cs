/*
 * Moves a Windows ZVM installation to a remote Zenrito appliance reached over SSH, and can undo
 * the network part of that move. Migrate runs a fixed sequence. It gathers vCenter settings, peer
 * sites and the current ZVM version locally, then stops the Windows services and optionally
 * migrates the network identity. It then refreshes Kubernetes certificates, validates
 * connectivity, copies configuration and data, and validates the database. Finally it restarts
 * remote services and waits for the web UI. Each phase records its MigrationStage through the ref
 * parameter, and most failures return a specific MigrationResult early. RevertMigration uses the
 * NetworkConfigurator that Migrate stored and puts the Windows services back to automatic start.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.ServiceProcess;
using System.Threading;
using ObriRo.Accessors;
using ObriRo.Accessors.Aws;
using ObriRo.Analytics;
using ObriRo.Enums;
using ObriRo.Helpers;
using ObriRo.Managers.Network;
using ObriRo.Utilities;
using ObriRo.Validators;

namespace ObriRo.Managers
{
    public class ZenritoMigrationManager
    {
        /// <summary>
        /// Windows service names shared by the stop and start helpers; IxdavanVba only has its
        /// startup type changed and is never stopped or started.
        /// </summary>
        const string c_zvmServiceName = "IxdavanZvm";
        const string c_vbaServiceName = "IxdavanVba";
        const string c_IxdavanOnlineServicesConnectorServiceName = "IxdavanOnlineServicesConnector";

        /// <summary>
        /// Shared between Migrate and RevertMigration: Migrate assigns it only on the VCenter path,
        /// and RevertMigration reverts network changes through it, so a revert on that path depends
        /// on Migrate having reached the assignment.
        /// </summary>
        private ObriRo.Managers.Network.NetworkConfigurator m_networkConfigurator;

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs the whole migration and returns the first failing outcome or a success variant.
        /// migrationStage is overwritten as each phase begins, so after an early return the
        /// caller's variable names the phase that failed; ZvmConfigurationMigrator.Migrate also
        /// receives it by ref and can advance it. When the platform is VCenter and network
        /// migration is not skipped, networkMigrationParameters must have a value, since it is
        /// dereferenced with !.Value.
        /// </summary>
        public MigrationResult Migrate(
            SshConnection sshConnection,
            NetworkMigrationParameters? networkMigrationParameters,
            ref MigrationStage migrationStage)
        {
            migrationStage = MigrationStage.CollectingData;

            s_logger.Info("Starting the migration process");

            // The elapsed time feeds the partial-success and success analytics events sent further
            // down.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var zvmLocalAccessor = new ZvmLocalAccessor();

            VCenterConnectionSettings? vCenterConnectionSettings = null;

            AnalyticsSender.SendMigrationStartedEvent(
                MigrationSettings.WindowsZvmServiceVersion?.ToString(),
                MigrationSettings.LinuxZvmServiceVersion?.ToString());

            // The vCenter settings are read under the same condition that makes
            // ZenritoPostNetworkConfigValidationManager add its vCenter validator, so that
            // validator always gets settings read here; in every other case null is passed along.
            if (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter &&
                !Tweaks.SkipVCenterConnectivityValidation)
            {
                vCenterConnectionSettings = zvmLocalAccessor.ReadVCenterConnectionSettings();
            }

            List<PeerSite> peerSites;

            // With peer validation enabled the list holds only peers the connector reports as
            // connectable; with it skipped, every peer stored in the local database is taken.
            // Either list later feeds DNS resolution and network validation.
            if (!Tweaks.SkipPeerConnectivityValidation)
            {
                var zvmPeerSitesConnector = new ZvmPeerSitesConnector(zvmLocalAccessor);
                peerSites = zvmPeerSitesConnector.GetConnectablePeerSites();
            }
            else
            {
                var dbAccessor = zvmLocalAccessor.GetDatabaseAccessor();
                peerSites = dbAccessor.GetPeerSites();
            }

            // Read before anything changes, so it describes the Windows ZVM as installed; it
            // becomes the expected version in post-migration validation unless upgrade mode
            // overrides it.
            var zvmVersion = zvmLocalAccessor.GetZvmVersionInformation();

            if (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter &&
                !Tweaks.SkipNetworkMigration)
            {
                migrationStage = MigrationStage.ValidatingIPAddressAvailability;
                var networkMigrationParams = networkMigrationParameters!.Value;
                // Checked before any service is stopped, so an address conflict ends the migration
                // with the Windows services still running.
                if (!WindowsNetworkHelper.IsIPAddressAvailable(networkMigrationParams.NewWindowsIpAddress))
                {
                    s_logger.Error($"IP Address {networkMigrationParams.NewWindowsIpAddress} is already in use");
                    return MigrationResult.IPAddressAlreadyInUse;
                }
            }

            migrationStage = MigrationStage.StoppingWindowsServices;

            // Returns false at the first service that fails to stop, and this return happens
            // before any remote change is made.
            if (!StopServicesAndDisableAutomaticStart())
            {
                return MigrationResult.ServicesFailedToStop;
            }

            // Example: a Linux service version 10.x deploys to Kubernetes, while 9.7 or any other
            // major version uses Docker.
            var platformToDeploy = MigrationSettings.LinuxZvmServiceVersion.Major == 10
                ? ZenritoDeploymentPlatform.Kubernetes
                : ZenritoDeploymentPlatform.Docker;

            IZenritoRemoteAccessor zenritoRemoteAccessor = new ZenritoRemoteAccessor(sshConnection, platformToDeploy);

            // Stays empty unless the VCenter path resolves peers, in which case
            // UpdatePeerIPAddresses has nothing to write.
            var peerSiteAddressesToUpdate = new List<KeyValuePair<Guid, string>>();
            if (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter)
            {
                if (MigrationSettings.ReplacePeerSiteDnsNameWithIPAddress)
                {
                    s_logger.Info("Replacing peer site DNS names with IP addresses");
                    // Resolution also rewrites SiteHostName on the PeerSite objects themselves, so
                    // the network validation below checks those peers by their resolved IPv4
                    // addresses.
                    peerSiteAddressesToUpdate = ResolvePeerIPAddresses(peerSites);
                }

                m_networkConfigurator = new ObriRo.Managers.Network.NetworkConfigurator(sshConnection, zenritoRemoteAccessor, zvmLocalAccessor);

                if (!Tweaks.SkipNetworkMigration)
                {
                    migrationStage = MigrationStage.ChangingIPAddress;
                    // Migrate network related configuration files and changes VMs array network configuration if operating in VM migration mode
                    if (!m_networkConfigurator.PerformNetworkMigration(networkMigrationParameters!.Value))
                    {
                        return MigrationResult.NetworkConfigurationFailed;
                    }
                }

                // Rebuilt on every VCenter run, even when network migration is skipped, so all
                // later remote calls go through the configurator's connection rather than the
                // original sshConnection.
                zenritoRemoteAccessor = new ZenritoRemoteAccessor(m_networkConfigurator.Connection, platformToDeploy);
            }

            // The certificates in default path '/etc/kubernetes/pki/' are valid for 365 days by default, 
            // so when upgrading on a 6 month old machine, certificates should be refreshed.
            // Normally upgrade script in Linux takes care of this but the hypervisor upgrade doesn't trigger
            // the upgrade script, so refreshing certificates manually.
            if (!zenritoRemoteAccessor.RefreshKubernetesCertificates(MigrationSettings.LinuxZvmServiceVersion))
            {
                return MigrationResult.Error;
            }

            if (!Tweaks.SkipNetworkConfigurationValidation)
            {
                // The tuple carries NetworkConfigurationValidationFailed on failure and null on
                // success, which is why the MigrationResult is only read in the failure branch.
                var (result, migrationResult) = PerformNetworkConfigurationValidation(
                    peerSites,
                    vCenterConnectionSettings,
                    zenritoRemoteAccessor);

                if (!result)
                {
                    return migrationResult!.Value;
                }
            }


            var linuxZvmServiceVersion = MigrationSettings.LinuxZvmServiceVersion;
            if (MigrationSettings.HypervisorPlatformType == PlatformType.Azure || MigrationSettings.HypervisorPlatformType == PlatformType.AWS)
            {
                // Only Azure or AWS targets at or above ZvmVersion.Z10U4, compared with the
                // revision ignored, run the uninstall script; VCenter targets and lower versions
                // skip it.
                if (VersionComparer.CompareVersionIgnoreRevision(linuxZvmServiceVersion, ZvmVersion.Z10U4) >= 0)
                {
                    try
                    {
                        s_logger.Info("Running uninstall installation service script");
                        zenritoRemoteAccessor.ExecuteUninstallInstallationService();
                    }
                    catch (Exception ex)
                    {
                        AnalyticsSender.SendMigrationFailedEvent(
                            "Failure in uninstall installation service script");
                        s_logger.Error(ex, "Failed to run UninstallInstallationService");
                        return MigrationResult.UninstallInstallationServiceFailed;
                    }
                }
            }

            // Any exception thrown while copying data or configuration is reported as
            // DataMigrationFailed, whatever stage the migrator had advanced migrationStage to.
            var zvmConfigurationMigrator = new ZvmConfigurationMigrator(zvmLocalAccessor, zenritoRemoteAccessor);
            try
            {
                zvmConfigurationMigrator.Migrate(ref migrationStage);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to migrate data and configuration files");
                return MigrationResult.DataMigrationFailed;
            }

            migrationStage = MigrationStage.PostMigrationValidations;

            // In upgrade mode the expected version and branch become those of the Linux target;
            // otherwise the pre-migration Windows version read earlier is expected.
            var actualZvmVersion = zvmVersion;
            if (MigrationSettings.IsUpgradeMode)
            {
                actualZvmVersion.Item1 = MigrationSettings.LinuxZvmServiceVersion;
                actualZvmVersion.Item2 =
                    VersionInformationHelper.GetBranchName(MigrationSettings.LinuxZvmServiceVersion);
            }

            var zenritoPostMigrationValidationManager =
                new ZenritoPostMigrationValidationManager(zenritoRemoteAccessor, zvmLocalAccessor, actualZvmVersion);

            var zvmDbAccessValidationResult = zenritoPostMigrationValidationManager.Validate();
            // Any result other than Valid, whether the database is unreachable or the encryption
            // key is invalid, maps to DatabaseErrorAfterMigration.
            if (zvmDbAccessValidationResult != PostMigrationValidationResult.Valid)
            {
                return MigrationResult.DatabaseErrorAfterMigration;
            }

            migrationStage = MigrationStage.UpdatingTweaks;

            // isLocalDb drives two things: UpdateTweaksLenient receives true only when the
            // database is not local, and the peer address update runs for a local database or in
            // upgrade mode.
            var isLocalDb = zvmLocalAccessor.IsLocalDb();
            zenritoRemoteAccessor.UpdateTweaksLenient(!isLocalDb);

            if (MigrationSettings.IsUpgradeMode || isLocalDb)
            {
                // Writes the peer addresses resolved before the data migration into the remote
                // configuration; the list is empty when resolution was not requested or no peer
                // resolved to IPv4.
                UpdatePeerIPAddresses(zenritoRemoteAccessor, peerSiteAddressesToUpdate);
            }

            migrationStage = MigrationStage.StartingZenritoServices;

            var configurationServiceRestarted = false;
            // An exception from the restart is logged and then handled the same way as a false
            // return.
            try
            {
                configurationServiceRestarted = zenritoRemoteAccessor.RestartConfigurationService();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to restart the configuration service");
            }

            // On Azure and AWS a failed restart ends as PartialSuccess with a partial-success
            // event; on VCenter it returns UIFailedToLoadAfterMigration and sends no event from
            // this method.
            if (!configurationServiceRestarted)
            {
                // Making sure we won't bring down an existing resource group target.
                if (MigrationSettings.HypervisorPlatformType == PlatformType.Azure || MigrationSettings.HypervisorPlatformType == PlatformType.AWS)
                {
                    AnalyticsSender.SendMigrationPartiallySucceededEvent(
                        stopwatch.Elapsed.TotalSeconds,
                        "Configuration service isn't restarted");
                    return MigrationResult.PartialSuccess;
                }

                return MigrationResult.UIFailedToLoadAfterMigration;
            }

            // Installation of some containers can take a long time (like Keycloak),
            // so wait until the application is fully operational.
            if (MigrationSettings.LinuxZvmServiceVersion.Major == 9 && MigrationSettings.LinuxZvmServiceVersion.Minor == 7)
            {
                // The Keycloak wait is advisory and applies only to a 9.7 target. Neither a
                // timeout nor an exception stops the migration; both are logged and fall through
                // to the web UI wait.
                var isKeycloakInstallationComplete = false;
                try
                {
                    isKeycloakInstallationComplete = WaitForKeycloakInstallationToComplete(zenritoRemoteAccessor);
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex, "Failed to detect keyclock installation completion");
                }

                if (!isKeycloakInstallationComplete)
                {
                    s_logger.Warn("Keycloak installation completion was not detected");
                }
            }

            s_logger.Info("Configuration Service restarted, waiting for Web UI to load");
            // This uses the same platform split as the configuration-service failure above: Azure
            // and AWS get PartialSuccess, VCenter gets UIFailedToLoadAfterMigration.
            if (!WaitForWebUIToLoad(zenritoRemoteAccessor))
            {
                // Making sure we won't bring down an existing resource group target.
                if (MigrationSettings.HypervisorPlatformType == PlatformType.Azure || MigrationSettings.HypervisorPlatformType == PlatformType.AWS)
                {
                    AnalyticsSender.SendMigrationPartiallySucceededEvent(
                        stopwatch.Elapsed.TotalSeconds,
                        "Web UI isn't loaded");
                    return MigrationResult.PartialSuccess;
                }

                return MigrationResult.UIFailedToLoadAfterMigration;
            }

            // VRA upgrade can only be attempted after the UI has fully loaded.
            if (MigrationSettings.IsUpgradeMode)
            {
                // A failed VRA upgrade trigger is only logged; the migration still goes on to the
                // AWS step and can still return Success.
                if (MigrationSettings.UpgradeVra)
                {
                    try
                    {
                        zenritoRemoteAccessor.UpgradeVra();
                    }
                    catch (Exception ex)
                    {
                        s_logger.Error(ex, "Failed to trigger VRA upgrade");
                    }
                }
                else
                {
                    s_logger.Info("Skipped VRA upgrade");
                }
            }

            // Handling AWS specific resources deletion in case of success
            if (MigrationSettings.HypervisorPlatformType == PlatformType.AWS)
            {
                migrationStage = MigrationStage.DeletingAwsResources;

                var awsResourceDeletor = new PostMigrationDeleteAwsResources(zvmLocalAccessor);
                // Deletion is the last step, and a failure here returns
                // DeleteAwsResourcesFailedPartialSuccess in place of Success, so the success event
                // is not sent.
                var deletionResult = awsResourceDeletor.DeleteAwsResources();
                if (!deletionResult)
                {
                    var errorMessage = "Failed to delete some AWS resources";
                    AnalyticsSender.SendMigrationPartiallySucceededEvent(stopwatch.Elapsed.TotalSeconds, errorMessage);
                    s_logger.Info(errorMessage);
                    return MigrationResult.DeleteAwsResourcesFailedPartialSuccess;
                }
            }
            else
            {
                s_logger.Info("Skipped AWS instances validation");
            }

            stopwatch.Stop();
            s_logger.Info(
                $"Migration process finished successfully. Elapsed time in seconds is: {stopwatch.Elapsed.TotalSeconds}");

            AnalyticsSender.SendMigrationSucceededEvent(stopwatch.Elapsed.TotalSeconds);
            return MigrationResult.Success;
        }

        /// <summary>
        /// Reverts network changes only under the same condition that made Migrate perform them,
        /// then starts the Windows services again. It returns UnrecoverableError if the network
        /// revert fails, before any service is restarted; otherwise it returns
        /// RevertedChangesUnknownError once the start calls have been made, whose outcomes are not
        /// checked.
        /// </summary>
        public RevertResult RevertMigration()
        {
            if (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter && !Tweaks.SkipNetworkMigration)
            {
                if (!RevertNetworkChanges(m_networkConfigurator))
                {
                    return RevertResult.UnrecoverableError;
                }
            }

            s_logger.Info("Changes reverted successfully");
            StartServicesAndSetAutomaticStart();
            return RevertResult.RevertedChangesUnknownError;
        }


        /// <summary>
        /// Wraps the network validation into the tuple Migrate expects; the validator's error
        /// message is discarded, so only NetworkConfigurationValidationFailed reaches the caller.
        /// </summary>
        private (bool Result, MigrationResult? MigrationResult) PerformNetworkConfigurationValidation(
            List<PeerSite> peerSites,
            VCenterConnectionSettings? vCenterConnectionSettings,
            IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            var zenritoPostNetworkConfigValidationManager = new ZenritoPostNetworkConfigValidationManager(
                peerSites,
                vCenterConnectionSettings,
                zenritoRemoteAccessor);

            if (!zenritoPostNetworkConfigValidationManager.Validate(out string _))
            {
                return (false, MigrationResult.NetworkConfigurationValidationFailed);
            }

            s_logger.Info("Network configuration validation completed successfully");

            return (true, null);
        }

        /// <summary>
        /// Stopping IxdavanZvm or the connector can fail and abort the migration, but the
        /// startup-type changes are not checked for failure. IxdavanVba is switched to Manual here
        /// but is not stopped.
        /// </summary>
        private bool StopServicesAndDisableAutomaticStart()
        {
            s_logger.Info("Stopping IxdavanZvm service");
            // The stops are checked in order, so if the connector fails to stop, IxdavanZvm has
            // already been stopped and all three startup types are left unchanged.
            if (!WindowsServiceHelper.StopService(c_zvmServiceName))
            {
                return false;
            }

            s_logger.Info("Stopping IxdavanOnlineServicesConnector service");
            if (!WindowsServiceHelper.StopService(c_IxdavanOnlineServicesConnectorServiceName))
            {
                return false;
            }

            s_logger.Info("Changing IxdavanZvm service startup type to Manual");
            WindowsServiceHelper.ChangeServiceStartupType(c_zvmServiceName, ServiceStartMode.Manual);

            s_logger.Info("Changing IxdavanVba service startup type to Manual");
            WindowsServiceHelper.ChangeServiceStartupType(c_vbaServiceName, ServiceStartMode.Manual);

            s_logger.Info("Changing IxdavanOnlineServicesConnector service startup type to Manual");
            WindowsServiceHelper.ChangeServiceStartupType(
                c_IxdavanOnlineServicesConnectorServiceName,
                ServiceStartMode.Manual);

            return true;
        }

        /// <summary>
        /// Starts the services that StopServicesAndDisableAutomaticStart stopped, IxdavanZvm and
        /// the connector, and sets all three back to Automatic.
        /// </summary>
        private void StartServicesAndSetAutomaticStart()
        {
            s_logger.Info("Starting IxdavanZvm service");
            // Return values of these calls are ignored, so RevertMigration goes on even if a
            // service fails to start.
            WindowsServiceHelper.StartService(c_zvmServiceName);

            s_logger.Info("Starting IxdavanOnlineServicesConnector service");
            WindowsServiceHelper.StartService(c_IxdavanOnlineServicesConnectorServiceName);

            s_logger.Info("Changing IxdavanZvm service startup type to Automatic");
            WindowsServiceHelper.ChangeServiceStartupType(c_zvmServiceName, ServiceStartMode.Automatic);

            s_logger.Info("Changing IxdavanVba service startup type to Automatic");
            WindowsServiceHelper.ChangeServiceStartupType(c_vbaServiceName, ServiceStartMode.Automatic);

            s_logger.Info("Changing IxdavanOnlineServicesConnector service startup type to Automatic");
            WindowsServiceHelper.ChangeServiceStartupType(
                c_IxdavanOnlineServicesConnectorServiceName,
                ServiceStartMode.Automatic);
        }

        private bool RevertNetworkChanges(NetworkConfigurator networkConfigurator)
        {
            return networkConfigurator.RevertNetworkMigration();
        }

        /// <summary>
        /// Polls every 5 seconds until the remote reports Keycloak installed or
        /// ContainerInstanceStartTimeoutInSeconds has passed. The deadline is checked after each
        /// probe, so one probe runs at or past it. With a 60-second timeout, probes run near 0, 5,
        /// ... 60 seconds, about 13 in all, plus the time each probe takes. Exceptions from the
        /// probe are not caught here.
        /// </summary>
        private bool WaitForKeycloakInstallationToComplete(IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            var containerInstanceTimeout = TimeSpan.FromSeconds(Tweaks.ContainerInstanceStartTimeoutInSeconds);

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            while (true)
            {
                var isKeycloakInstallationCompleted = zenritoRemoteAccessor.IsKeycloakInstallationCompleted();
                if (isKeycloakInstallationCompleted)
                {
                    return true;
                }

                if (stopwatch.ElapsedMilliseconds >= containerInstanceTimeout.TotalMilliseconds)
                {
                    break;
                }

                Thread.Sleep(5000);
            }

            return false;
        }

        /// <summary>
        /// Uses the same polling pattern with MaxNumberOfSecondsToWaitForUIToLoad. Success requires
        /// the status string to equal "200 OK" exactly, so any other status text keeps the loop
        /// waiting. Each probe's status is logged.
        /// </summary>
        private bool WaitForWebUIToLoad(IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            var maxTimeout = TimeSpan.FromSeconds(Tweaks.MaxNumberOfSecondsToWaitForUIToLoad);

            var stopwatch = new Stopwatch();
            stopwatch.Start();

            while (true)
            {
                var httpStatus = zenritoRemoteAccessor.GetWebUIHttpStatus();
                s_logger.Info($"Web UI HTTP status: {httpStatus}");

                if (httpStatus == "200 OK")
                {
                    return true;
                }

                if (stopwatch.ElapsedMilliseconds >= maxTimeout.TotalMilliseconds)
                {
                    break;
                }

                Thread.Sleep(5000);
            }

            return false;
        }

        private List<KeyValuePair<Guid, string>> ResolvePeerIPAddresses(List<PeerSite> peerSites)
        {
            var peerSiteAddressesToUpdate = new List<KeyValuePair<Guid, string>>();

            foreach (var peerSite in peerSites)
            {
                var hostName = peerSite.SiteHostName;

                var ipAddress = IPAddressParser.TryParse(hostName);
                if (ipAddress == null)
                {
                    IPAddress[] addresses;
                    try
                    {
                        addresses = Dns.GetHostAddresses(hostName);
                    }
                    catch (Exception ex)
                    {
                        s_logger.Warn($"Unable to resolve {hostName}, {ex.Message}, {ex.StackTrace}");
                        continue;
                    }

                    if (addresses.Length == 0)
                    {
                        s_logger.Warn("Unable to resolve " + hostName);
                        continue;
                    }

                    var address = IPAddressHelper.SelectAddressPreferIPv4(addresses);
                    if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        var resolvedIpAddress = address.ToString();
                        s_logger.Info("Resolved " + hostName + " to " + resolvedIpAddress);
                        // Mutates the caller's PeerSite, which sits in the same list Migrate later
                        // hands to network validation.
                        peerSite.SiteHostName = resolvedIpAddress;
                        peerSiteAddressesToUpdate.Add(new KeyValuePair<Guid, string>(peerSite.SiteIdentifier, resolvedIpAddress));
                    }
                    else
                    {
                        s_logger.Info("Unable to resolve " + hostName + " to IPv4 address");
                    }
                }
            }

            return peerSiteAddressesToUpdate;
        }

        /// <summary>
        /// Sends one UpdatePeerSiteHostname call per pair, in list order; an exception from any
        /// call propagates out of Migrate, which does not catch it at this step.
        /// </summary>
        private void UpdatePeerIPAddresses(
            IZenritoRemoteAccessor zenritoRemoteAccessor,
            List<KeyValuePair<Guid, string>> peerSiteAddressesToUpdate)
        {
            if (peerSiteAddressesToUpdate.Count > 0)
            {
                foreach (var pair in peerSiteAddressesToUpdate)
                {
                    zenritoRemoteAccessor.UpdatePeerSiteHostname(pair.Key, pair.Value);
                }
            }

        }
    }
}
