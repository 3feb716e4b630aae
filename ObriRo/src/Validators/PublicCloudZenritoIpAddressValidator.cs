/*
 * Checks that the IP address configured in the local ZVM database matches the host given for the
 * target, so migration only proceeds once the target has taken over the original VM's address.
 * Validate reads the address through the database accessor on each call. On a mismatch it returns
 * a failed result that carries a fixed instruction message.
 */
using System;
using ObriRo.Accessors;
using ObriRo.Helpers;

namespace ObriRo.Validators
{
    public class PublicCloudZenritoIpAddressValidator : IValidator
    {
        private readonly IZvmLocalAccessor m_zvmLocalAccessor;
        private readonly string m_zenritoHost;

        /// <summary>
        /// Built once at type initialization from MigrationSettings.HypervisorPlatformType, so a
        /// later change to that setting does not change this text.
        /// </summary>
        private static readonly string c_originalZvmIpAddressNotAssignedToZenritoErrorMessage = 
            $"Before running the migration utility, you must execute the NIC reassignment script for the {MigrationSettings.HypervisorPlatformType} " +
            $"{UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} to use the current " +
            $"{MigrationSettings.HypervisorPlatformType} {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} VM IP.";

        public PublicCloudZenritoIpAddressValidator(IZvmLocalAccessor zvmLocalAccessor, string zenritoHost)
        {
            m_zvmLocalAccessor = zvmLocalAccessor;
            m_zenritoHost = zenritoHost;
        }

        public ValidationResult Validate()
        {
            var configuredIpAddress = m_zvmLocalAccessor.GetDatabaseAccessor().GetConfiguredIPAddress();
            // The comparison ignores case, so hostnames that differ only in letter case, such as
            // HOST-A and host-a, still match.
            if (configuredIpAddress.Equals(m_zenritoHost, StringComparison.InvariantCultureIgnoreCase))
            {
                return new ValidationResult(true);
            }

            return new ValidationResult(false, c_originalZvmIpAddressNotAssignedToZenritoErrorMessage);
        }
    }
}
