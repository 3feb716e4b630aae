/*
 * Holds one site's advanced settings as a mutable record of scalar timeouts, feature switches and
 * nested settings objects. Each property reads and writes its own private field with no checks.
 * Because it is a record, the generated Equals and GetHashCode compare every one of these fields.
 * Two instances are therefore equal only when all scalars match and each nested object compares
 * equal by its own Equals. A with-expression copies the fields one by one, so reference-typed
 * nested settings end up shared between the original and the copy.
 */
namespace ObriRo.Accessors.SiteSettings;

public record AdvancedSiteSettings
{
   /// <summary>
   /// Part of the record equality like every other field, so two settings sets with different ids
   /// never compare equal even if all values match.
   /// </summary>
   private Guid m_id;
   /// <summary>
   /// The int timing fields accept zero and negative values; nothing in this record bounds them.
   /// </summary>
   private int m_defaultMoveCommitWaitInSec;
   private int m_defaultMoveRollbackWaitInSec;
   private int m_prePostOperationTimeoutInSec;
   /// <summary>
   /// Declared as UInt32 while its property uses uint; both name the same type, so the property
   /// returns the field without conversion and negative values cannot be stored.
   /// </summary>
   private UInt32 m_replicationPauseTimeInMinutesDefault;
   /// <summary>
   /// Each bool switch starts false in a new instance until a setter or object initializer assigns
   /// it.
   /// </summary>
   private bool m_allowCreationOfSelfProtectedVpg;
   private bool m_keepVmUuid;
   private bool m_keepInstanceUuid;
   private bool m_copyVmTagsToRecoveredVm;
   private bool m_allowSdrsForVras;
   private bool m_autoPopulateVraPostExitMaintenanceMode;
   private bool m_enableVraAutoEvacuateOnHostEnterMaintenanceMode;
   private bool m_allowAutoVraInstallHostAddedToCluster;
   private bool m_autoPopulateVraPostInstallation;
   private bool m_allowAutoVraUninstallHostRemovedFromInventory;
   private bool m_isAutoProtectVmEnabled;
   private bool m_isRansomwareDetectionEnabled;
   private bool m_shouldEnterMMDuringRemediation;
   private bool m_isCallHomeEnabled;
   private bool m_isSaasTransmitterEnabled;
   /// <summary>
   /// In a new instance, reference-typed nested settings stay null until assigned, and record
   /// equality compares them through their own Equals.
   /// </summary>
   private PerformanceGraphScaleValues m_performanceGraphScaleValues;
   private VraIoCongestionControlParams m_ioCongestionControlParameters;
   private EventsEmailConfiguration m_emailConfiguration;
   /// <summary>
   /// BandwidthLimitSettings is itself a record, so two instances here compare equal when their
   /// bandwidth values match, even if they are different objects.
   /// </summary>
   private BandwidthLimitSettings m_bandwidthSettings;
   private CloudPortalConfiguration m_cloudPortalConfiguration;
   private ResourcesReportSettings m_resourcesReportSettings;
   private PublicCloudSiteSettings m_publicCloudSiteSettings;
   private GuestContentSiteSettings m_guestContentSiteSettings;

   /// <summary>
   /// Like every property below, the setter stores the value directly, with no validation and no
   /// change notification.
   /// </summary>
   public Guid Id
   {
      get => m_id;
      set => m_id = value;
   }

   public int DefaultMoveCommitWaitInSec
   {
      get => m_defaultMoveCommitWaitInSec;
      set => m_defaultMoveCommitWaitInSec = value;
   }

   public int DefaultMoveRollbackWaitInSec
   {
      get => m_defaultMoveRollbackWaitInSec;
      set => m_defaultMoveRollbackWaitInSec = value;
   }

   public int PrePostOperationTimeoutInSec
   {
      get => m_prePostOperationTimeoutInSec;
      set => m_prePostOperationTimeoutInSec = value;
   }

   public uint ReplicationPauseTimeInMinutesDefault
   {
      get => m_replicationPauseTimeInMinutesDefault;
      set => m_replicationPauseTimeInMinutesDefault = value;
   }

   public bool AllowCreationOfSelfProtectedVpg
   {
      get => m_allowCreationOfSelfProtectedVpg;
      set => m_allowCreationOfSelfProtectedVpg = value;
   }

   public bool KeepVmUuid
   {
      get => m_keepVmUuid;
      set => m_keepVmUuid = value;
   }

   public bool KeepInstanceUuid
   {
      get => m_keepInstanceUuid;
      set => m_keepInstanceUuid = value;
   }

   public bool CopyVmTagsToRecoveredVm
   {
      get => m_copyVmTagsToRecoveredVm;
      set => m_copyVmTagsToRecoveredVm = value;
   }

   /// <summary>
   /// The property capitalisation differs from its backing field m_allowSdrsForVras, so searches
   /// for one spelling miss the other.
   /// </summary>
   public bool AllowSDRSforVRAs
   {
      get => m_allowSdrsForVras;
      set => m_allowSdrsForVras = value;
   }

   public bool AutoPopulateVraPostExitMaintenanceMode
   {
      get => m_autoPopulateVraPostExitMaintenanceMode;
      set => m_autoPopulateVraPostExitMaintenanceMode = value;
   }

   public bool EnableVraAutoEvacuateOnHostEnterMaintenanceMode
   {
      get => m_enableVraAutoEvacuateOnHostEnterMaintenanceMode;
      set => m_enableVraAutoEvacuateOnHostEnterMaintenanceMode = value;
   }

   public bool AllowAutoVraInstallHostAddedToCluster
   {
      get => m_allowAutoVraInstallHostAddedToCluster;
      set => m_allowAutoVraInstallHostAddedToCluster = value;
   }

   public bool AutoPopulateVraPostInstallation
   {
      get => m_autoPopulateVraPostInstallation;
      set => m_autoPopulateVraPostInstallation = value;
   }

   public bool AllowAutoVraUninstallHostRemovedFromInventory
   {
      get => m_allowAutoVraUninstallHostRemovedFromInventory;
      set => m_allowAutoVraUninstallHostRemovedFromInventory = value;
   }

   public bool IsAutoProtectVmEnabled
   {
      get => m_isAutoProtectVmEnabled;
      set => m_isAutoProtectVmEnabled = value;
   }

   public bool IsRansomwareDetectionEnabled
   {
      get => m_isRansomwareDetectionEnabled;
      set => m_isRansomwareDetectionEnabled = value;
   }

   public bool ShouldEnterMMDuringRemediation
   {
      get => m_shouldEnterMMDuringRemediation;
      set => m_shouldEnterMMDuringRemediation = value;
   }

   public bool IsCallHomeEnabled
   {
      get => m_isCallHomeEnabled;
      set => m_isCallHomeEnabled = value;
   }

   public bool IsSaasTransmitterEnabled
   {
      get => m_isSaasTransmitterEnabled;
      set => m_isSaasTransmitterEnabled = value;
   }

   /// <summary>
   /// Returns the stored reference itself, so a caller that changes the returned object changes
   /// this record's state and any with-copy that shares it.
   /// </summary>
   public PerformanceGraphScaleValues PerformanceGraphScaleValues
   {
      get => m_performanceGraphScaleValues;
      set => m_performanceGraphScaleValues = value;
   }

   public VraIoCongestionControlParams IoCongestionControlParameters
   {
      get => m_ioCongestionControlParameters;
      set => m_ioCongestionControlParameters = value;
   }

   public EventsEmailConfiguration EmailConfiguration
   {
      get => m_emailConfiguration;
      set => m_emailConfiguration = value;
   }

   public BandwidthLimitSettings BandwidthSettings
   {
      get => m_bandwidthSettings;
      set => m_bandwidthSettings = value;
   }

   public CloudPortalConfiguration CloudPortalConfiguration
   {
      get => m_cloudPortalConfiguration;
      set => m_cloudPortalConfiguration = value;
   }

   public ResourcesReportSettings ResourcesReportSettings
   {
      get => m_resourcesReportSettings;
      set => m_resourcesReportSettings = value;
   }

   public PublicCloudSiteSettings PublicCloudSiteSettings
   {
      get => m_publicCloudSiteSettings;
      set => m_publicCloudSiteSettings = value;
   }

   public GuestContentSiteSettings GuestContentSiteSettings
   {
      get => m_guestContentSiteSettings;
      set => m_guestContentSiteSettings = value;
   }
}
