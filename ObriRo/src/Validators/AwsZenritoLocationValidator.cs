/*
 * Checks, through an injected AWS proxy, whether the Linux address given at construction is
 * reported in the region read from the local EC2 instance metadata. Validate wraps ValidateImpl so
 * that no exception escapes. HTTP failures become the metadata message, and any other exception
 * becomes the general message, each logged first. ValidateImpl reads the region and builds an EC2
 * client for it through the proxy. The proxy's answer then decides between success and the
 * region-mismatch result.
 */
using ObriRo.Accessors.Azure;
using ObriRo.Accessors.Aws;
using System.Net.Http;
using Amazon.Util;

namespace ObriRo.Validators
{
    /// <summary>
    /// Passes only when the Linux IP is found in the region of the instance running this tool, as
    /// reported by EC2 instance metadata.
    /// </summary>
    public class AwsZenritoLocationValidator : IValidator
    {
        /// <summary>
        /// The HttpRequestException path and the null-region path both use this message, so both
        /// report a metadata problem rather than a general one.
        /// </summary>
        private const string PlatformErrorMessage = "Unable to fetch Windows ZCA metadata from the AWS metadata service. Wait a few moments and try running the utility again.";
        private const string GeneralErrorMessage = "Unable to validate the region of the Linux ZCA VM. Please contact Ixdavan Support.";
        private const string RegionMismatchMessage = "The Linux ZCA VM and the Windows ZCA VM are not located in the same region. To execute the migration process, both the Linux ZCA VM and the Windows ZCA VM must be located in the same region.";
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IAwsResourceManagerProxy m_awsResourceManagerProxy;
        private readonly string m_zenritoIpAddress;

        public AwsZenritoLocationValidator(IAwsResourceManagerProxy awsResourceManagerProxy, string zenritoIpAddress)
        {
            m_awsResourceManagerProxy = awsResourceManagerProxy;
            m_zenritoIpAddress = zenritoIpAddress;
        }

        /// <summary>
        /// HttpRequestException is caught before the general Exception clause, so failed HTTP calls
        /// get the metadata message instead of the general one.
        /// </summary>
        public ValidationResult Validate()
        {
            try
            {
                return ValidateImpl();
            }
            catch (HttpRequestException httpRequestException)
            {
                s_logger.Error(httpRequestException, PlatformErrorMessage);
                return new ValidationResult(false, PlatformErrorMessage);
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, GeneralErrorMessage);
                return new ValidationResult(false, GeneralErrorMessage);
            }
        }

        private ValidationResult ValidateImpl()
        {
            // A null region means instance metadata was unavailable, so the check cannot continue.
            if (EC2InstanceMetadata.Region == null)
            {
                return new ValidationResult(false, PlatformErrorMessage);
            }

            var ec2Client = m_awsResourceManagerProxy.CreateAmazonEc2Client(EC2InstanceMetadata.Region);

            // Any false answer from the proxy is reported as a region mismatch. The code does not
            // tell apart an address found in another region from one found nowhere.
            if (IsVmExistByIp(m_zenritoIpAddress, ec2Client))
            {
                s_logger.Info("ZENRITO VM location validation passed successfully");
                return new ValidationResult(true);
            }

            return new ValidationResult(false, RegionMismatchMessage);
        }

        /// <summary>
        /// Passes the address to the proxy's IsIpInRegion together with the client already bound to
        /// the local region.
        /// </summary>
        private bool IsVmExistByIp(string zenritoIpAddress, Amazon.EC2.AmazonEC2Client ec2Client)
        {
            return m_awsResourceManagerProxy.IsIpInRegion(zenritoIpAddress, ec2Client);
        }
    }
}
