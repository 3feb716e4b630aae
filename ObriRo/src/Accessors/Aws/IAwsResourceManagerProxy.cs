using System;
using System.Threading.Tasks;
using Amazon;
using Amazon.Auth.AccessControlPolicy;
using Amazon.EC2;
using Amazon.S3;

namespace ObriRo.Accessors.Aws
{
    /// <summary>
    /// Creates AWS clients for a region and looks up instances by private IP.
    /// </summary>
    public interface IAwsResourceManagerProxy
    {
        /// <summary>
        /// Tests is the IP is part of AWS regional IP block
        /// </summary>
        /// <param name="instanceIp">IP to test</param>
        /// <param name="ec2Client">AWS regional EC2 client</param>
        /// <returns>True/False</returns>
        bool IsIpInRegion(string instanceIp, AmazonEC2Client ec2Client);

        /// <summary>
        /// return migration tool images by private ip address of original and migrated VMs
        /// </summary>
        /// <param name="winIp"> an ip of the Windows VM</param>
        /// <param name="linuxIp"> an ip of the Linux VM</param>
        /// <param name="ec2Client">ec2 client</param>
        /// <returns>list of migration tool AMIs</returns>
        (string linuxAmisId, string winAmisId) GetMigrationAmis(string winIp, string linuxIp, AmazonEC2Client ec2Client);

        (string, string) DescribeInstanceVpcSubnet(string instanceId, AmazonEC2Client client);

        /// <summary>
        /// gets the instance ID of a EC2 instance with a given private Ip
        /// </summary>
        /// <param name="instanceIp">private Ip</param>
        /// <param name="ec2Client">EC2 client</param>
        /// <returns>EC2 instance ID</returns>
        string GetInstanceIdByPrivateIp(string instanceIp, AmazonEC2Client ec2Client);

        /// <summary>
        /// Get instance ip by instance id
        /// </summary>
        /// <param name="instanceId">instance id</param>
        /// <param name="ec2Client">EC2 client</param>
        /// <returns>the instance ip</returns>
        string GetInstanceIpByInstanceId(string instanceId, AmazonEC2Client ec2Client);

        /// <summary>
        /// return instance IAM role name
        /// </summary>
        /// <param name="instanceIp">instance ip address</param>
        /// <returns>the role name</returns>
        string GetInstanceIamRole(string instanceIp);

        /// <summary>
        /// Removes leftover cloud resources for the site. Returns true only if every step
        /// succeeded.
        /// </summary>
        Task<bool> DeleteAwsResources(Guid? siteIdentifier, string bucketName);

        /// <summary>
        /// These factories use instance profile credentials and rethrow any creation failure.
        /// </summary>
        AmazonEC2Client CreateAmazonEc2Client(RegionEndpoint region);
        AmazonS3Client CreateAmazonS3Client(RegionEndpoint region);
    }
}
