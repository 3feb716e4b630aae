using Amazon.EC2;
using System.Threading.Tasks;
using System;
using Amazon.S3;
using Amazon;

namespace ObriRo.Accessors.Aws
{
    /// <summary>
    /// Creates AWS clients for a region and looks up instances by private IP.
    /// </summary>
    public interface IAwsResourceManagerProxy
    {
        public AmazonEC2Client CreateAmazonEc2Client(RegionEndpoint region);

        public AmazonS3Client CreateAmazonS3Client(RegionEndpoint region);

        public bool IsIpInRegion(string instanceIp, AmazonEC2Client ec2Client);

        public string GetInstanceIdByPrivateIp(string instanceIp, AmazonEC2Client ec2Client);

        public (string region, string vpcId) DescribeInstanceVpcSubnet(string instanceId, AmazonEC2Client client);

        public string GetInstanceIamRole(string instanceIp);

        public string GetInstanceIpByInstanceId(string instanceId, AmazonEC2Client ec2Client);

        /// <summary>
        /// Asynchronous; returns false when the resources could not be deleted.
        /// </summary>
        public Task<bool> DeleteAwsResources(Guid? siteIdentifier, string bucketName);
    }
}
