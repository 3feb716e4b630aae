/*
 * Constant names of settings sections and their keys, with one nested static class per section. In
 * every class, SectionName's text equals the class name and each key's text equals its identifier.
 * The string value, not the identifier, is the text in use, so renaming an identifier leaves the
 * key unchanged, but editing the string changes it.
 */
namespace Ixdavan.Zvm.Accessors.ZvmServices.SettingsService
{
    /// <summary>
    /// Holds settings names and it's settings sections names.
    /// </summary>
    public static class SiteSettingsMapping
    {
        /// <summary>
        /// This section has a single key, HostVersions.
        /// </summary>
        public static class Compatibility
        {
            public const string SectionName = "Compatibility";

            public const string HostVersions = "HostVersions";
        }

        /// <summary>
        /// SMTP server address and port, the sender account, the recipient accounts, and a switch
        /// that enables sending alerts.
        /// </summary>
        public static class Email
        {
            public const string SectionName = "Email";

            public const string SMTPServerAddress = "SMTPServerAddress";

            public const string SMTPServerPort = "SMTPServerPort";

            public const string SenderAccount = "SenderAccount";

            public const string ToAccounts = "ToAccounts";

            public const string EnableSendingAlerts = "EnableSendingAlerts";
        }

        /// <summary>
        /// This section has a single key, EncryptionAnalyzer.
        /// </summary>
        public static class EncryptionDetection
        {
            public const string SectionName = "EncryptionDetection";

            public const string EncryptionAnalyzer = "EncryptionAnalyzer";
        }

        /// <summary>
        /// A switch for the login banner together with the banner's message text.
        /// </summary>
        public static class LoginBanner
        {
            public const string SectionName = "LoginBanner";

            public const string EnableLoginBanner = "EnableLoginBanner";

            public const string LoginBannerMessage = "LoginBannerMessage";
        }

        /// <summary>
        /// Failover commit policy, default timeouts, replication pause time, and switches for VM
        /// identity, tag copying, SDRS and VRA-to-VRA encryption.
        /// </summary>
        public static class Policies
        {
            public const string SectionName = "Policies";

            public const string FailoverMoveCommitPolicy = "FailoverMoveCommitPolicy";

            /// <summary>
            /// The commit and rollback default timeouts are in minutes, while the script execution
            /// timeout that follows is in seconds; mixing these units gives wrong durations.
            /// </summary>
            public const string DefaultCommitTimeoutInMinutes = "DefaultCommitTimeoutInMinutes";

            public const string DefaultRollbackTimeoutInMinutes = "DefaultRollbackTimeoutInMinutes";

            public const string DefaultScriptExecutionTimeoutInSeconds = "DefaultScriptExecutionTimeoutInSeconds";

            public const string ReplicationPauseTimeInMinutes = "ReplicationPauseTimeInMinutes";

            public const string ReplicationOfToSelfEnabled = "ReplicationOfToSelfEnabled";

            public const string KeepVmUuid = "KeepVmUuid";

            public const string KeepInstanceUuid = "KeepInstanceUuid";

            public const string CopyVmTagsToRecoverVm = "CopyVmTagsToRecoverVm";

            public const string AllowSdrsForVras = "AllowSdrsForVras";

            public const string Vra2VraEncryptionEnabled = "Vra2VraEncryptionEnabled";
        }

        /// <summary>
        /// Besides the sampling rate, this section keeps separate sampling-time keys for Daily and
        /// Hourly, which are the two values of SamplingResolution.
        /// </summary>
        public static class Reports
        {
            public const string SectionName = "Reports";

            public const string ReportsSamplingRate = "ReportsSamplingRate";

            public const string ReportsSamplingTimeDaily = "ReportsSamplingTimeDaily";

            public const string ReportsSamplingTimeHourly = "ReportsSamplingTimeHourly";
        }

        /// <summary>
        /// Site name and location plus the contact's name, email and phone.
        /// </summary>
        public static class SiteInformation
        {
            public const string SectionName = "SiteInformation";

            public const string SiteName = "SiteName";

            public const string SiteLocation = "SiteLocation";

            public const string ContactName = "ContactName";

            public const string ContactEmail = "ContactEmail";

            public const string ContactPhone = "ContactPhone";
        }

        /// <summary>
        /// Throttling keys form three groups: a plain bandwidth cap, a time-window cap, and IO
        /// throttling.
        /// </summary>
        public static class Throttling
        {
            public const string SectionName = "Throttling";

            public const string MaxBandwidthEnabled = "MaxBandwidthEnabled";

            public const string MaxBandwidthInMBps = "MaxBandwidthInMBps";

            /// <summary>
            /// The time-based keys give an enable flag, their own cap with its enable flag, and the
            /// window's start and end times, separate from the plain MaxBandwidth pair.
            /// </summary>
            public const string TimeBasedBandwidthEnabled = "TimeBasedBandwidthEnabled";

            public const string TimeBasedMaxBandwidthEnabled = "TimeBasedMaxBandwidthEnabled";

            public const string TimeBasedMaxBandwidthInMBps = "TimeBasedMaxBandwidthInMBps";

            public const string TimeBasedBandwidthStartTime = "TimeBasedBandwidthStartTime";

            public const string TimeBasedBandwidthEndTime = "TimeBasedBandwidthEndTime";

            public const string BandwidthRegulationEnabled = "BandwidthRegulationEnabled";

            /// <summary>
            /// IO throttling pairs an enable flag with a latency threshold and a duration, both in
            /// milliseconds.
            /// </summary>
            public const string IoThrottlingEnabled = "IoThrottlingEnabled";

            public const string BadIoLatencyVMInMs = "BadIoLatencyVMInMs";

            public const string DurationInMs = "DurationInMs";
        }

        /// <summary>
        /// Switches for VRA auto-population, evacuation, installation and removal, and for
        /// automatic VM protection.
        /// </summary>
        public static class WorkloadAutomation
        {
            public const string SectionName = "WorkloadAutomation";

            public const string AutoPopulateVraPostInstallation = "AutoPopulateVraPostInstallation";

            public const string AutoPopulateVraPostExitMaintenanceMode = "AutoPopulateVraPostExitMaintenanceMode";

            public const string EnableVraAutoEvacuation = "EnableVraAutoEvacuation";

            public const string EnableVraAutoInstallation = "EnableVraAutoInstallation";

            public const string EnableVraRemoval = "EnableVraRemoval";

            public const string EnableVMsAutoProtection = "EnableVMsAutoProtection";
        }
    }
}
