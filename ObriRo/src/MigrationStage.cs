/*
 * Stages a migration reports, in declared order from collecting data to reverting changes. No
 * values are explicit, so each equals its position from 0, and inserting an entry shifts every
 * later number.
 */
namespace ObriRo
{
    public enum MigrationStage
    {
        CollectingData,
        ValidatingIPAddressAvailability,
        StoppingWindowsServices,
        ChangingIPAddress,
        BackingUpInternalDatabase,
        UploadingInternalDatabase,
        /// <summary>
        /// Nine sub-stages report upload progress, one for each 10 percent from 10 to 90.
        /// </summary>
        UploadingInternalDatabase10Percent,
        UploadingInternalDatabase20Percent,
        UploadingInternalDatabase30Percent,
        UploadingInternalDatabase40Percent,
        UploadingInternalDatabase50Percent,
        UploadingInternalDatabase60Percent,
        UploadingInternalDatabase70Percent,
        UploadingInternalDatabase80Percent,
        UploadingInternalDatabase90Percent,
        RestoringInternalDatabase,
        UploadingConfiguration,
        PostMigrationValidations,
        UpdatingTweaks,
        StartingZenritoServices,
        /// <summary>
        /// AWS resources are deleted only after the ZENRITO services start.
        /// </summary>
        DeletingAwsResources,
        RevertingChanges,
    }
}
