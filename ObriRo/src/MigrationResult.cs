/*
 * Migration outcomes: Success first, two partial-success values, then specific failures, and a
 * generic Error last. No values are explicit, so each counts from 0.
 */
namespace ObriRo
{
    public enum MigrationResult
    {
        Success,
        PartialSuccess,
        DeleteAwsResourcesFailedPartialSuccess,
        IPAddressAlreadyInUse,
        ServicesFailedToStop,
        NetworkConfigurationFailed,
        NetworkConfigurationValidationFailed,
        DataMigrationFailed,
        DatabaseErrorAfterMigration,
        UIFailedToLoadAfterMigration,
        UninstallInstallationServiceFailed,
        Error
    }
}
