/*
 * Compares the network placement of the Linux instance, found by its private IP, with that of the
 * local instance identified by EC2 instance metadata. Validate wraps ValidateImpl and turns any
 * exception into a logged general-error result. ValidateImpl reads the local instance id and
 * region and builds one EC2 client for that region through the proxy. It then resolves the Linux
 * instance id and asks the proxy for the VPC and subnet of both instances with that same client.
 * Each missing value ends the check with its own message before any VPC or subnet comparison runs.
 */
using Amazon.Util;
using ObriRo.Accessors.Azure;
using ObriRo.Accessors.Aws;

namespace ObriRo.Validators
{
    /// <summary>
    /// Requires the Linux instance and the instance running this tool to share both VPC and subnet.
    /// VPC is compared first, so a VPC mismatch is reported even when the subnets also differ.
    /// </summary>
    public class AwsZenritoNetworkValidator : IValidator
    {
        private readonly IAwsResourceManagerProxy m_awsResourceManagerProxy;
        private readonly string m_zenritoIpAddress;
        /// <summary>
        /// This message is used whenever a local-instance value is missing, whether from instance
        /// metadata or from the proxy's VPC and subnet lookup of the local instance.
        /// </summary>
        private const string c_metadataErrorMessage = "Unable to fetch Windows ZCA metadata from the AWS metadata service. Wait a few moments and try running the utility again.";
        private const string c_generalErrorMessage = "Unable to validate the VPC and Subnet of the Linux ZCA VM. Please contact Ixdavan Support.";
        private const string c_vpcMismatchMessage = "The Linux ZCA VM and the Windows ZCA VM are not in the same VPC. To execute the migration process, both the Linux ZCA VM and the Windows ZCA VM must have the same VPC.";
        private const string c_subnetMismatchMessage = "The Linux ZCA VM and the Windows ZCA VM are not in the same subnet. To execute the migration process, both the Linux ZCA VM and the Windows ZCA VM must have the same subnet.";
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        public AwsZenritoNetworkValidator(IAwsResourceManagerProxy awsResourceManagerProxy, string zenritoIpAddress)
        {
            m_awsResourceManagerProxy = awsResourceManagerProxy;
            m_zenritoIpAddress = zenritoIpAddress;
        }

        /// <summary>
        /// There is only one catch clause here, so an HTTP failure while reading metadata also ends
        /// with the general message, not the metadata one.
        /// </summary>
        public ValidationResult Validate()
        {
            try
            {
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
            var windowsInstanceId = EC2InstanceMetadata.InstanceId;
            var region = EC2InstanceMetadata.Region;
            // The Windows side comes from local instance metadata. Missing values there are
            // reported as a metadata problem, not a general error.
            if (string.IsNullOrEmpty(windowsInstanceId) || region == null)
            {
                return new ValidationResult(false, c_metadataErrorMessage);
            }

            // Both lookups below reuse this client, so both instances are looked up only in the
            // region taken from local metadata.
            var ec2Client = m_awsResourceManagerProxy.CreateAmazonEc2Client(region);

            var linuxInstanceId = GetInstanceIdByPrivateIp(m_zenritoIpAddress, ec2Client);
            s_logger.Info("Zenrito instance id: " + linuxInstanceId);
            // A null or empty id stops here with the general message, before any VPC or subnet
            // lookup is made.
            if (string.IsNullOrEmpty(linuxInstanceId))
            {
                return new ValidationResult(false, c_generalErrorMessage);
            }

            // The Linux instance is described first and the local instance second. Both calls
            // complete before either result is checked.
            var (linuxInstanceVpc, linuxInstanceSubnet) = m_awsResourceManagerProxy.DescribeInstanceVpcSubnet(linuxInstanceId, ec2Client);
            var (windowsInstanceVpc, windowsInstanceSubnet) = m_awsResourceManagerProxy.DescribeInstanceVpcSubnet(windowsInstanceId, ec2Client);
            s_logger.Info("Zenrito instance Vpc: " + linuxInstanceVpc + " Subnet: " + linuxInstanceSubnet);
            s_logger.Info("Windows instance Vpc: " + windowsInstanceVpc + " Subnet: " + windowsInstanceSubnet);

            // Missing Linux network data counts as a general error, while missing Windows data
            // counts as a metadata error.
            if (string.IsNullOrEmpty(linuxInstanceVpc) || string.IsNullOrEmpty(linuxInstanceSubnet))
            {
                return new ValidationResult(false, c_generalErrorMessage);
            }
            if (string.IsNullOrEmpty(windowsInstanceVpc) || string.IsNullOrEmpty(windowsInstanceSubnet))
            {
                return new ValidationResult(false, c_metadataErrorMessage);
            }
            // This is C#'s ordinal string comparison, so for example two VPC ids differing only in
            // letter case count as a mismatch.
            if (linuxInstanceVpc != windowsInstanceVpc)
            {
                return new ValidationResult(false, c_vpcMismatchMessage);
            }
            if (linuxInstanceSubnet != windowsInstanceSubnet)
            {
                return new ValidationResult(false, c_subnetMismatchMessage);
            }

            s_logger.Info("ZENRITO VM network validation passed successfully");
            return new ValidationResult(true);
        }

        /// <summary>
        /// Passes the address to the proxy's GetInstanceIdByPrivateIp together with the client
        /// bound to the local region.
        /// </summary>
        private string GetInstanceIdByPrivateIp(string instanceIp, Amazon.EC2.AmazonEC2Client ec2Client)
        {
            return m_awsResourceManagerProxy.GetInstanceIdByPrivateIp(instanceIp, ec2Client);
        }
    }
}
