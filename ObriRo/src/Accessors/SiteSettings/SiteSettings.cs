using System;
using System.Collections.Generic;

namespace ObriRo.Accessors.SiteSettings
{
    /// <summary>
    /// Defines the site settings used for cloud portal.
    /// </summary>
    public record CloudPortalConfiguration
    {
        /// <summary>
        /// Gets or sets the external host URL.
        /// </summary>
        public String? CloudPortalExternalHostName { get; set; }
    }

    /// <summary>
    /// Defines the site settings used for sending email notifications.
    /// </summary>
    public record EventsEmailConfiguration
    {
        /// <summary>
        /// Gets or sets whether the notification is enabled on not.
        /// </summary>
        public Boolean IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server address.
        /// </summary>
        public String? SmtpServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server port number.
        /// </summary>
        public UInt32 SmtpServerPort { get; set; }

        /// <summary>
        /// Gets or sets the sender email address.
        /// </summary>
        public String? From { get; set; }

        /// <summary>
        /// Gets or sets recipient addresses as a comma separated string.
        /// </summary>
        /// <remarks>
        /// Deprecated. Use ToAddresses property instead.
        /// </remarks>
        [Obsolete("Use ToAddresses property instead.")]
        public String? To { get; set; }

        /// <summary>
        /// Gets or sets a list of recipient addresses. 
        /// </summary>
        public List<EmailToAddress>? ToAddresses { get; set; }

        /// <summary>
        /// Gets or sets whether the backup notification is enabled on not.
        /// </summary>
        public Boolean BackupNotificationEnabled { get; set; }

        /// <summary>
        /// Gets or sets the backup notification schedule type.
        /// </summary>
        public SchedulePeriodType BackupNotificationScheduleType { get; set; }

        /// <summary>
        /// Gets or sets the day of week for the backup notification.
        /// </summary>
        public DayOfWeek BackupNotificationScheduleDayOfWeek { get; set; }

        /// <summary>
        /// Gets or sets the time of day for the backup notification.
        /// </summary>
        public Int32 BackupNotificationScheduleTimeOfDay { get; set; }
    }

    /// <summary>
    /// A simplified entity to represent a email target address.
    /// </summary>
    /// <remarks>
    /// This entity is used in "ForEach" directive.
    /// </remarks>
    public record EmailToAddress
    {
        /// <summary>
        /// Gets or sets a recipient address.
        /// </summary>
        public String? ToAddress { get; set; }
    }

    /// <summary>
    /// Defines the site settings related to guest content indexing functionality.
    /// </summary>
    public record GuestContentSiteSettings
    {
        /// <summary>
        /// Gets or sets identifier of a repository used to index guest content. 
        /// </summary>
        public LtrRepositoryIdentifier? IndexRepositoryId { get; set; }
    }

    /// <summary>
    /// Defines identifier of LTR repository.
    /// </summary>
    public record LtrRepositoryIdentifier
    {
        /// <summary>
        /// Gets or sets the repository identifier.
        /// </summary>
        public Guid Identifier { get; set; }
    }

    /// <summary>
    /// Defines maximum scale values used when drawing the performance graph.
    /// </summary>
    /// <remarks>
    /// For Azure it's IO/bandwidth (when managed disks are used) or IOPS/bandwidth (when managed disks are not used)
    /// </remarks>
    /// <remarks>
    /// For Aws its IOPS/Throughput 
    /// </remarks>
    public record PerformanceGraphScaleValues
    {
        /// <summary>
        /// Gets or sets maximum number of IOPS.
        /// </summary>
        public Int32 Iops { get; set; }

        /// <summary>
        /// Gets or sets maximum bandwidth value in MB.
        /// </summary>
        public Int32 BandwidthInMb { get; set; }

        /// <summary>
        /// Gets or sets Aws maximum bandwidth value in MB.
        /// </summary>
        public Int32 ThroughputInMb { get; set; }

        /// <summary>
        /// Gets or sets the desirable RPO limit in seconds.
        /// </summary>
        /// <remarks>
        /// This value is used as the upper limit when drawing the RPO line on
        /// the performance graph even if the actual RPO of a particular job is higher.
        /// </remarks>
        public Int32 RpoInSeconds { get; set; }

        /// <summary>
        /// Gets or sets the default CPU usage percent on a recovery proxy.
        /// </summary>
        /// <remarks>
        /// This value is round up to the nearest 50.
        /// </remarks>
        public Int32 Cpu { get; set; }

        /// <summary>
        /// Gets or sets the default memory usage in MB on a recovery proxy
        /// when the recovery proxy is in the same zone as the proxy.
        /// </summary>
        /// <remarks>
        /// This value is round up to the nearest 50.
        /// </remarks>
        public Int32 VraLocalMemory { get; set; }

        /// <summary>
        /// Gets or sets the default memory usage in MB on a recovery proxy
        /// when the recovery proxy is in a different zone
        /// and is connected over a VPN.
        /// </summary>
        /// <remarks>
        /// This value is round up to the nearest 50.
        /// </remarks>
        public Int32 VraRemoteMemory { get; set; }
    }

    /// <summary>
    /// Defines the settings related to cloud.
    /// </summary>
    public record PublicCloudSiteSettings
    {
        /// <summary>
        /// Gets or sets a public cloud instance type identifier.
        /// </summary>
        public PublicCloudInstanceTypeIdentifier? PublicCloudInstanceTypeIdentifier { get; set; }

        /// <summary>
        /// Gets or sets Azure specific settings.
        /// </summary>
        public AzureSiteSettings? AzureSiteSettings { get; set; }
    }

    /// <summary>
    /// Defines the type of public cloud instance (Azure/AWS).
    /// </summary>
    public record PublicCloudInstanceTypeIdentifier
    {
        /// <summary>
        /// A public cloud instance type identifier (Azure/AWS). 
        /// </summary>
        public String? InstanceType { get; set; }
    }

    /// <summary>
    /// Defines the settings related to Azure.
    /// </summary>
    public record AzureSiteSettings
    {
        /// <summary>
        /// Gets or sets a default recovery resource group id.
        /// </summary>
        public ResourceGroupIdentifier? DefaultRecoveryResourceGroupId { get; set; }
    }
}
