/*
 * Flattens one AdvancedSiteSettings object into a single list of settings-service items.
 * ConvertToSettingsServiceModel splits the object into six smaller settings objects through the
 * private Get* helpers, hands each to its matching converter, and joins their outputs in a fixed
 * order. The sub-converters are created once in the constructor and reused across calls. The
 * helpers are static and only copy or derive values. Bandwidth values are rescaled by FromLbToMb
 * before they reach the throttling converter.
 */
using NLog;
using System.Collections.Generic;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors.SiteSettings;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    internal class AdvancedSiteSettingsConverter : ISettingsConverter<AdvancedSiteSettings>
    {
        /// <summary>
        /// There is one converter per settings area. Each is created in the constructor and held
        /// for the converter's lifetime, so every call shares the same instances.
        /// </summary>
        private readonly WorkloadAutomationConverter              m_workloadAutomationConverter;
        private readonly SitePoliciesConverter                    m_sitePoliciesConverter;
        private readonly SiteEmailSettingsConvertor               m_siteEmailSettingsConvertor;
        private readonly SiteReportsConverter                     m_siteReportsConverter;
        private readonly ThrottlingSettingsConverter              m_throttlingSettingsConvertor;
        private readonly EncryptionDetectionConverter             m_encryptionDetectionConverter;
        
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public AdvancedSiteSettingsConverter()
        {
            m_sitePoliciesConverter = new SitePoliciesConverter();
            m_workloadAutomationConverter = new WorkloadAutomationConverter();
            m_siteEmailSettingsConvertor = new SiteEmailSettingsConvertor();
            m_siteReportsConverter = new SiteReportsConverter();
            m_throttlingSettingsConvertor = new ThrottlingSettingsConverter();
            m_encryptionDetectionConverter = new EncryptionDetectionConverter();
        }

        /// <summary>
        /// The resulting list holds workload automation items first, then email, reports, policies,
        /// throttling and encryption detection items, because each AddRange appends in call order.
        /// settingsObj and the nested configuration objects read by the helpers must be non-null,
        /// since their members are dereferenced without checks.
        /// </summary>
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(AdvancedSiteSettings settingsObj)
        {
            var result = new List<SetSettingItemModel>();
            result.AddRange(m_workloadAutomationConverter.ConvertToSettingsServiceModel(GetWorkloadAutomationSettings(settingsObj)));
            result.AddRange(m_siteEmailSettingsConvertor.ConvertToSettingsServiceModel(GetSiteEmailSettings(settingsObj)));
            result.AddRange(m_siteReportsConverter.ConvertToSettingsServiceModel(GetSiteReportsSettings(settingsObj)));
            result.AddRange(m_sitePoliciesConverter.ConvertToSettingsServiceModel(GetPoliciesSettings(settingsObj)));
            result.AddRange(m_throttlingSettingsConvertor.ConvertToSettingsServiceModel(GetThrottlingSettings(settingsObj)));
            result.AddRange(m_encryptionDetectionConverter.ConvertToSettingsServiceModel(GetEncryptionDetectionSettings(settingsObj))); 
            return result;
        }

        /// <summary>
        /// Copies the six workload automation flags field by field with no transformation.
        /// </summary>
        private static WorkloadAutomationSettings GetWorkloadAutomationSettings(AdvancedSiteSettings settingsObj)
        {
            return new WorkloadAutomationSettings
            {
                AllowAutoVraInstallHostAddedToCluster = settingsObj.AllowAutoVraInstallHostAddedToCluster,
                AllowAutoVraUninstallHostRemovedFromInventory = settingsObj.AllowAutoVraUninstallHostRemovedFromInventory,
                AutoPopulateVraPostExitMaintenanceMode = settingsObj.AutoPopulateVraPostExitMaintenanceMode,
                AutoPopulateVraPostInstallation = settingsObj.AutoPopulateVraPostInstallation,
                EnableVraAutoEvacuateOnHostEnterMaintenanceMode = settingsObj.EnableVraAutoEvacuateOnHostEnterMaintenanceMode,
                IsAutoProtectVmEnabled = settingsObj.IsAutoProtectVmEnabled,
            };
        }
        /// <summary>
        /// Reads only from EmailConfiguration. The recipient list is not joined here;
        /// SiteEmailSettingsConvertor later turns it into a single string.
        /// </summary>
        private static SiteEmailSettings GetSiteEmailSettings(AdvancedSiteSettings settingsObj)
        {
            s_logger.Debug($"AdvancedSiteSettings email configuration before conversion{settingsObj.EmailConfiguration}");
            return new SiteEmailSettings
            {
                SMTPServerAddress = settingsObj.EmailConfiguration.SmtpServerAddress,
                SMTPServerPort = settingsObj.EmailConfiguration.SmtpServerPort,
                SenderAccount = settingsObj.EmailConfiguration.From,
                ToAccounts = settingsObj.EmailConfiguration.ToAddresses,             
                EnableSendingAlerts = settingsObj.EmailConfiguration.IsEnabled
            };
        }
        
        /// <summary>
        /// Only Resolution and TimeOfDayInMinutes are carried over from ResourcesReportSettings.
        /// </summary>
        private static ResourcesReportSettings GetSiteReportsSettings(AdvancedSiteSettings settingsObj)
        {
            s_logger.Debug($"AdvancedSiteSettings reports configuration before conversion {settingsObj.ResourcesReportSettings}");
            return new ResourcesReportSettings
            {
                Resolution = settingsObj.ResourcesReportSettings.Resolution,
                TimeOfDayInMinutes = settingsObj.ResourcesReportSettings.TimeOfDayInMinutes
            };
        }

        /// <summary>
        /// The ransomware detection flag is the only input, and it becomes the EncryptionAnalyzer
        /// setting.
        /// </summary>
        private static EncryptionDetectionSettings GetEncryptionDetectionSettings(AdvancedSiteSettings settingsObj)
        {
            s_logger.Debug($"AdvancedSiteSettings encryption detection configuration before conversion{settingsObj.IsRansomwareDetectionEnabled}");
            return new EncryptionDetectionSettings
            {
                EncryptionAnalyzer = settingsObj.IsRansomwareDetectionEnabled
            };
        }
        
        /// <summary>
        /// Merges BandwidthSettings and IoCongestionControlParameters into one ThrottlingSettings
        /// object. Both bandwidth limits pass through FromLbToMb, and the int cast truncates the
        /// result. For example, 3000 gives 1536000 / 1048576 ≈ 1.46, which becomes 1. The two
        /// limit-enable flags are derived rather than copied: a limit of zero or below marks that
        /// limit as disabled, and a positive value enables it.
        /// </summary>
        private static ThrottlingSettings GetThrottlingSettings(AdvancedSiteSettings settingsObj)
        {
            s_logger.Debug($"AdvancedSiteSettings throttling settings before conversion Bandwidth: {settingsObj.BandwidthSettings}, IO: {settingsObj.IoCongestionControlParameters}");
            return new ThrottlingSettings
            {
                TimeBasedMaxBandwidthInMBps = (int)FromLbToMb(settingsObj.BandwidthSettings.MaxBandwidthInLBpsInTime),
                TimeBasedBandwidthEnabled = settingsObj.BandwidthSettings.TimeBasedBandwidthEnabled,
                TimeBasedBandwidthStartTime = settingsObj.BandwidthSettings.FromTimeInMinutes,
                TimeBasedBandwidthEndTime = settingsObj.BandwidthSettings.ToTimeInMinutes,
                BandwidthRegulationEnabled = settingsObj.BandwidthSettings.Enabled,
                IoThrottlingEnabled = settingsObj.IoCongestionControlParameters.IsEnabled,
                BadIoLatencyVMInMs = settingsObj.IoCongestionControlParameters.BadIoLatencyMs,
                DurationInMs = settingsObj.IoCongestionControlParameters.PeriodDurationMs,
                MaxBandwidthInMBps = (int)FromLbToMb(settingsObj.BandwidthSettings.MaxBandwidthInLBpsOutsideTime),
                MaxBandwidthEnabled = settingsObj.BandwidthSettings.MaxBandwidthInLBpsOutsideTime > 0,
                TimeBasedMaxBandwidthEnabled = settingsObj.BandwidthSettings.MaxBandwidthInLBpsInTime > 0
            };
        }

        /// <summary>
        /// Maps the move, script and replication defaults plus the UUID, SDRS and VM tag flags.
        /// Source and target names differ: DefaultMoveCommitWaitInSec becomes
        /// DefaultCommitTimeoutInSeconds, and AllowCreationOfSelfProtectedVpg becomes
        /// ReplicationOfToSelfEnabled.
        /// </summary>
        private static SitePoliciesSettings GetPoliciesSettings(AdvancedSiteSettings settingsObj)
        {
            return new SitePoliciesSettings
            {
                DefaultCommitTimeoutInSeconds = settingsObj.DefaultMoveCommitWaitInSec,
                DefaultRollbackTimeoutInSeconds = settingsObj.DefaultMoveRollbackWaitInSec,
                DefaultScriptExecutionTimeoutInSeconds = settingsObj.PrePostOperationTimeoutInSec,
                ReplicationPauseTimeInMinutes = settingsObj.ReplicationPauseTimeInMinutesDefault,
                ReplicationOfToSelfEnabled = settingsObj.AllowCreationOfSelfProtectedVpg,
                KeepVmUuid = settingsObj.KeepVmUuid,
                KeepInstanceUuid = settingsObj.KeepInstanceUuid,
                AllowSdrsForVras = settingsObj.AllowSDRSforVRAs,
                CopyVmTagsToRecoverVm = settingsObj.CopyVmTagsToRecoveredVm
            };
        }

        /// <summary>
        /// Multiplies by 512 and divides by 1024 * 1024, so 2048 yields 1.0 and 1024 yields 0.5.
        /// The 512L literal makes the product a long, so large inputs such as int.MaxValue do not
        /// overflow before the division. The 1024.0 keeps the result fractional.
        /// </summary>
        private static double FromLbToMb(int lb)
        {
            return lb * 512L / (1024 * 1024.0);
        }
    }
}
