/*
 * Checks that the Linux VM reached at the given IP address has an IAM role attached, by asking the
 * AWS resource manager proxy for that instance's role. Validate wraps the check, so any exception
 * becomes a failed result with a general message rather than propagating to the caller.
 */
using ObriRo.Accessors.Azure;

namespace ObriRo.Validators
{
    public class AwsZenritoIamRoleValidator : IValidator
    {
        private readonly Accessors.Aws.IAwsResourceManagerProxy m_awsResourceManagerProxy;
        private readonly string m_zenritoIpAddress;
        private const string c_iamRoleMissingErrorMessage = "The Linux ZCA VM must contain IAM role.";
        private const string c_generalErrorMessage = "Unable to validate the IAM role of the Linux ZCA VM. Please contact Ixdavan Support.";
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();


        public AwsZenritoIamRoleValidator(Accessors.Aws.IAwsResourceManagerProxy awsResourceManagerProxy, string zenritoIpAddress)
        {
            m_awsResourceManagerProxy = awsResourceManagerProxy;
            m_zenritoIpAddress = zenritoIpAddress;
        }

        /// <summary>
        ///   Validate that ZENRITO has an IAM role.
        /// </summary>
        /// <remarks>
        ///   Fail cases:
        ///     IAM role is null or empty -> The Linux ZCA VM must contain IAM role.
        /// </remarks>
        ///
        /// <returns>ValidationResult</returns>
        public ValidationResult Validate()
        {
            try
            {
                // Exceptions from the proxy lookup are logged with their details, while the caller
                // sees only the general message.
                return ValidateImpl();
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, c_generalErrorMessage);
                return new ValidationResult(false, c_generalErrorMessage);
            }
        }

        private ValidationResult ValidateImpl()
        {
            var iamRole = m_awsResourceManagerProxy.GetInstanceIamRole(m_zenritoIpAddress);
            // A null role and an empty role name are treated the same, both producing the
            // missing-role failure.
            if (string.IsNullOrEmpty(iamRole))
            {
                return new ValidationResult(false, c_iamRoleMissingErrorMessage);
            }

            s_logger.Info("ZENRITO VM IAM role validation passed successfully");
            return new ValidationResult(true);
        }
    }
}
