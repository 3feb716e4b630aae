/*
 * Checks that the remote appliance reached over SSH can receive a migration, in up to three
 * stages. Version and state checks run first. If they pass, Azure or AWS checks follow, chosen by
 * the hypervisor platform. If those pass too, the version validator's findings are stored in
 * MigrationSettings and, in upgrade mode, ValidateUpgrade runs database and pre-upgrade checks.
 * Each stage stops at its first failing validator and reports that validator's message.
 */
using ObriRo.Accessors;
using ObriRo.Accessors.Aws;
using ObriRo.Accessors.Azure;
using ObriRo.Validators;
using ObriRo.Validators.UpgradeValidations;

namespace ObriRo.Managers
{
    public class ZenritoInitialValidationManager : ValidationManagerBase
    {
        private readonly SshConnection m_sshConnection;

        public ZenritoInitialValidationManager(SshConnection sshConnection)
        {
            m_sshConnection = sshConnection;
        }

        public override bool Validate(out string errorMessage)
        {
            // One remote accessor and one local accessor are shared by every validator built here
            // and are passed on to ValidateUpgrade.
            var zenritoRemoteAccessor = new ZenritoRemoteAccessor(m_sshConnection);
            var zvmLocalAccessor = new ZvmLocalAccessor();

            // Kept in a variable because its IsUpgradeMode and service version properties are read
            // after it has run.
            var zenritoVersionValidator = new ZenritoVersionValidator(zenritoRemoteAccessor, zvmLocalAccessor);

            List<IValidator> initialValidatorsList = new List<IValidator>
            {
                zenritoVersionValidator,
                new ZenritoStateValidator(zenritoRemoteAccessor),
            };

            // The platform checks depend on the upgrade mode found in this stage, so they run only
            // after this stage passes.
            bool initialValidationsSucceeded = RunValidators(initialValidatorsList, out errorMessage);

            if (!initialValidationsSucceeded)
            {
                return initialValidationsSucceeded;
            }

            // On platforms other than Azure and AWS this list stays empty, and RunValidators then
            // succeeds.
            List<IValidator> validatorsList = new List<IValidator>();

            if (MigrationSettings.HypervisorPlatformType == PlatformType.Azure)
            {
                var azureMetadataAccessor = new AzureMetadataAccessor();
                var azureResourceManagerProxy = new AzureResourceManagerProxy();

                validatorsList.Add(new PublicCloudZenritoIpAddressValidator(zvmLocalAccessor, m_sshConnection.Host));
                validatorsList.Add(new AzureZenritoLocationValidator(azureResourceManagerProxy, azureMetadataAccessor, m_sshConnection.Host));
                
                // The managed identity check is added only when the version validator did not
                // report upgrade mode.
                if (!zenritoVersionValidator.IsUpgradeMode)
                {
                    validatorsList.Add(new AzureZenritoManagedIdentityValidator(azureResourceManagerProxy, azureMetadataAccessor, m_sshConnection.Host));
                }
            }
            else if (MigrationSettings.HypervisorPlatformType == PlatformType.AWS)
            {   
                validatorsList.Add(new PublicCloudZenritoIpAddressValidator(zvmLocalAccessor, m_sshConnection.Host));

                AwsResourceManagerProxy awsResourceManagerProxy = new AwsResourceManagerProxy();
                validatorsList.Add(new AwsZenritoLocationValidator(awsResourceManagerProxy, m_sshConnection.Host));
                validatorsList.Add(new AwsZenritoNetworkValidator(awsResourceManagerProxy, m_sshConnection.Host));
                validatorsList.Add(new AwsZenritoIamRoleValidator(awsResourceManagerProxy, m_sshConnection.Host));
            }

            bool validationsSucceeded = RunValidators(validatorsList, out errorMessage);

            // Settings are stored only on success and before ValidateUpgrade runs, so they stay
            // set even if an upgrade check fails afterwards.
            if (validationsSucceeded)
            {
                MigrationSettings.WindowsZvmServiceVersion = zenritoVersionValidator.WindowsZvmServiceVersion;
                MigrationSettings.LinuxZvmServiceVersion = zenritoVersionValidator.LinuxZvmServiceVersion;
                MigrationSettings.IsUpgradeMode = zenritoVersionValidator.IsUpgradeMode;

                if (zenritoVersionValidator.IsUpgradeMode)
                {
                    return ValidateUpgrade(zvmLocalAccessor, zenritoRemoteAccessor, out errorMessage);
                }
            }

            return validationsSucceeded;
        }

        /// <summary>
        /// Runs the common database and Kubernetes address range checks in list order, followed by
        /// a platform pre-upgrade check.
        /// </summary>
        private bool ValidateUpgrade(IZvmLocalAccessor zvmLocalAccessor, IZenritoRemoteAccessor zenritoRemoteAccessor, out string errorMessage)
        {
            List<IValidator> upgradeValidatorsList = new List<IValidator>
            {
                new PeerZvmVersionUpgradeCompatibilityValidator(zvmLocalAccessor.GetDatabaseAccessor()),
                new VraVersionUpgradeCompatibilityValidator(zvmLocalAccessor.GetDatabaseAccessor()),
                new UndoLogRecordsValidator(zvmLocalAccessor.GetDatabaseAccessor()),
                new DatabasePermissionsValidator(zvmLocalAccessor.GetDatabaseAccessor(), zvmLocalAccessor),
                new DatabaseConfigurationValidator(zvmLocalAccessor),
                new ExternalDatabaseFreeSpaceValidator(zvmLocalAccessor.GetDatabaseAccessor(), zvmLocalAccessor),
                new KubernetesIPAddressRangeCompatibilityValidator(zenritoRemoteAccessor)
            };

            // Azure and AWS each add their own pre-upgrade check; other platforms add none.
            if (MigrationSettings.HypervisorPlatformType == PlatformType.Azure)
            {
                var azureValidator = new AzurePreUpgradeValidator(zenritoRemoteAccessor);
                upgradeValidatorsList.Add(azureValidator);
            }

            if (MigrationSettings.HypervisorPlatformType == PlatformType.AWS)
            {
                var awsValidator = new AwsPreUpgradeValidator(zenritoRemoteAccessor);
                upgradeValidatorsList.Add(awsValidator);
            }

            return RunValidators(upgradeValidatorsList, out errorMessage);
        }
    }
}
