/*
 * Wraps the AWS SDK for the rest of the program. It builds EC2 and S3 clients that authenticate
 * with the host's instance profile, answers instance and image lookups through blocking
 * DescribeInstances and DescribeImages calls, and removes leftover resources after migration. Most
 * lookups take an EC2 client from the caller. GetInstanceIamRole instead builds and disposes its
 * own client in the region read from EC2 instance metadata. Each lookup catches its own errors,
 * logs them and returns false or empty strings, so callers must treat an empty result as either
 * "not found" or "failed". DeleteAwsResources builds both clients, hands them to AwsComputeProxy
 * and AwsStorageProxy, and folds the results of the cleanup steps into one boolean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.Util;
using NLog;
using ObriRo.Accessors.Aws.AwsCompute;
using ObriRo.Accessors.Aws.AwsStorage;
using ObriRo.Helpers;
using Filter = Amazon.EC2.Model.Filter;

namespace ObriRo.Accessors.Aws
{
    public class AwsResourceManagerProxy : IAwsResourceManagerProxy
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Credentials are read from the instance profile of the EC2 host running this code rather
        /// than from stored keys.
        /// </summary>
        public AmazonEC2Client CreateAmazonEc2Client(RegionEndpoint region)
        {
            // Timeout and retry count come from Tweaks, and every client this class creates shares
            // them. Responses keep empty collections instead of null (the SDK v4 default).
            AWSConfigs.InitializeCollections = true;
            var config = new AmazonEC2Config { Timeout = TimeSpan.FromSeconds(Tweaks.AwsTimeoutInSec), MaxErrorRetry = Tweaks.AwsMaxErrorRetry, RegionEndpoint = region };
            try
            {
                return new AmazonEC2Client(new InstanceProfileAWSCredentials(), config);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed creating EC2 client connection");
                // The exception is rethrown after logging, so a caller such as DeleteAwsResources
                // sees the failure instead of getting a client back.
                throw;
            }
        }

        /// <summary>
        /// S3 counterpart of CreateAmazonEc2Client. It uses the same Tweaks timeout and retry
        /// values, the same instance-profile credentials and the same log-and-rethrow handling.
        /// </summary>
        public AmazonS3Client CreateAmazonS3Client(RegionEndpoint region)
        {
            // The flag is set again here so it holds even when no EC2 client was made first.
            AWSConfigs.InitializeCollections = true;
            var config = new AmazonS3Config { Timeout = TimeSpan.FromSeconds(Tweaks.AwsTimeoutInSec), MaxErrorRetry = Tweaks.AwsMaxErrorRetry, RegionEndpoint = region };
            try
            {
                return new AmazonS3Client(new InstanceProfileAWSCredentials(), config);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed creating S3 client connection");
                throw;
            }
        }

        /// <summary>
        /// Tests is the IP is part of AWS regional IP block
        /// </summary>
        /// <param name="instanceIp">IP to test</param>
        /// <param name="ec2Client">AWS regional EC2 client</param>
        /// <returns>True/False</returns>
        public bool IsIpInRegion(string instanceIp, AmazonEC2Client ec2Client)
        {
            // The check is a DescribeInstances query for this private IP in the client's region.
            // True means at least one instance there has that address, so an address that no
            // instance holds gives false.
            var describeInstancesRequest = new DescribeInstancesRequest
            {
                Filters = new List<Filter>
                {
                    new Filter("private-ip-address", new List<string> { instanceIp })
                }
            };

            try
            {
                var res = ec2Client.DescribeInstancesAsync(describeInstancesRequest).GetAwaiter().GetResult();
                var count = res.Reservations.Count;
                // Only the first reservation is inspected. A query error is logged and also yields
                // false, so false cannot tell "no such instance" apart from a failed call.
                if (count > 0 && res.Reservations[0].Instances.Count > 0)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed getting instance by IP " + instanceIp);
                return false;
            }
            return false;
        }

        /// <summary>
        /// gets the instance ID of a EC2 instance with a given private Ip
        /// </summary>
        /// <param name="instanceIp">private Ip</param>
        /// <param name="ec2Client">EC2 client</param>
        /// <returns>EC2 instance ID</returns>
        public string GetInstanceIdByPrivateIp(string instanceIp, AmazonEC2Client ec2Client)
        {
            var describeInstancesRequest = new DescribeInstancesRequest
            {
                Filters = new List<Filter>
                {
                    new Filter("private-ip-address", new List<string> { instanceIp })
                }
            };

            try
            {
                var describeInstancesResult = ec2Client.DescribeInstancesAsync(describeInstancesRequest).GetAwaiter().GetResult();
                // When several instances match, the id of the first instance in the first
                // reservation is returned. First() throws when nothing matches, and the catch
                // turns that, like any API error, into the empty string, which callers must check
                // for.
                return describeInstancesResult.Reservations.First().Instances.First().InstanceId;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed getting instance by IP " + instanceIp);
            }
            return "";
        }

        /// <summary>
        /// gets the vpc details of a EC2 instance with a given instance id
        /// </summary>
        /// <param name="instanceId"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        public (string, string) DescribeInstanceVpcSubnet(string instanceId, AmazonEC2Client client)
        {
            var describeInstancesRequest = new DescribeInstancesRequest
            {
                InstanceIds = new List<string> { instanceId }
            };

            try
            {
                // Indexing [0] throws when the id matches no instance. The catch then leads to the
                // empty pair below.
                var instance = client.DescribeInstancesAsync(describeInstancesRequest).GetAwaiter().GetResult().Reservations[0].Instances[0];
                return (instance.VpcId, instance.SubnetId);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed getting instance data by instance id " + instanceId);
            }
            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// return migration tool AMIs by private ip address of original and migrated VMs.
        /// </summary>
        /// <param name="winIp">the ip of the Windows VM</param>
        /// <param name="linuxIp">the ip of the Linux VM</param>
        /// <param name="ec2Client">the ec2 client</param>
        /// <returns>List of migration tool AMIs</returns>
        public (string linuxAmisId, string winAmisId) GetMigrationAmis(string winIp, string linuxIp, AmazonEC2Client ec2Client)
        {
            // Both filters must match: the image carries the resource tag, and its migration tag
            // value equals exactly "WIN-IP-<winIp>, LINUX-IP-<linuxIp>", including the comma and
            // space.
            var describeImagesRequest = new DescribeImagesRequest
            {
                Filters = new List<Filter>
                {
                    new Filter("tag:IXDAVAN_TAG", new List<string>{ "IXDAVAN_EC2_RESOURCE" }),
                    new Filter("tag:IXDAVAN_MIGRATION", new List<string>{ "WIN-IP-" + winIp + ", LINUX-IP-" + linuxIp})
                }
            };
            s_logger.Info("Searching for tag: WIN-IP-" + winIp + ", LINUX-IP-" + linuxIp);
            try
            {
                var describeImagesAwaiter = ec2Client.DescribeImagesAsync(describeImagesRequest).GetAwaiter();
                var describeImagesResult = describeImagesAwaiter.GetResult();
                var winImagesIds = new List<string>();
                var linuxImagesIds = new List<string>();
                foreach (var image in describeImagesResult.Images)
                {
                    // Images whose PlatformDetails is null or does not contain "Windows" are
                    // counted as Linux.
                    if (image.PlatformDetails != null && image.PlatformDetails.Contains("Windows"))
                    {
                        winImagesIds.Add(image.ImageId);
                    }
                    else
                    {
                        linuxImagesIds.Add(image.ImageId);
                    }
                }

                // The tuple order is Linux first, then Windows, the reverse of the parameter
                // order. For example, Linux images ami-a and ami-b with no Windows image give
                // ("ami-a, ami-b", "").
                return (string.Join(", ", linuxImagesIds), string.Join(", ", winImagesIds));
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed getting migration tool AMIs Win-ip: " + winIp + " Linux-ip: " + linuxIp);
            }

            return (string.Empty, string.Empty);
        }

        /// <summary>
        /// Get instance ip by instance id
        /// </summary>
        /// <param name="instanceId">instance id</param>
        /// <param name="ec2Client">EC2 client</param>
        /// <returns>the instance ip</returns>
        public string GetInstanceIpByInstanceId(string instanceId, AmazonEC2Client ec2Client)
        {
            var describeInstancesRequest = new DescribeInstancesRequest
            {
                InstanceIds = new List<string> { instanceId }
            };

            try
            {
                var describeInstancesAwaiter = ec2Client.DescribeInstancesAsync(describeInstancesRequest).GetAwaiter();
                // Returns the private address of the first matching instance. First() throws on no
                // match, which ends in string.Empty below.
                return describeInstancesAwaiter.GetResult().Reservations.First().Instances.First().PrivateIpAddress;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed getting instance Ip by Instance Id " + instanceId);
            }

            return string.Empty;
        }

        /// <summary>
        /// return instance IAM role name
        /// </summary>
        /// <param name="instanceIp">instance ip address</param>
        /// <returns>the role name</returns>
        public string GetInstanceIamRole(string instanceIp)
        {
            // Only instances in the host's own region can be found, because the client is built
            // for that region. The using declaration disposes it when the method returns.
            using var ec2Client = CreateAmazonEc2Client(EC2InstanceMetadata.Region);
            var request = new DescribeInstancesRequest
            {
                Filters = new List<Filter>
            {
                new Filter("private-ip-address", new List<string> { instanceIp })
            }
            };

            try
            {
                var describeInstancesResult = ec2Client.DescribeInstancesAsync(request).GetAwaiter().GetResult();
                // The value returned is the instance profile ARN. A missing profile or ARN is
                // logged as a warning and gives an empty string, and so does an id with no match,
                // through the index error caught below.
                if (describeInstancesResult.Reservations[0].Instances[0].IamInstanceProfile == null || describeInstancesResult.Reservations[0].Instances[0].IamInstanceProfile.Arn == null)
                {
                    s_logger.Warn("Failed finding IAM role for instance ip: " + instanceIp);
                    return string.Empty;
                }
                return describeInstancesResult.Reservations[0].Instances[0].IamInstanceProfile.Arn;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed getting instance by IP " + instanceIp);
            }

            return string.Empty;
        }

        /// <summary>
        /// Both clients are built in the host's region, and the cleanup runs inside Task.Run. The
        /// using declarations keep the clients alive until the awaited work finishes. `&amp;=` on
        /// bool does not short-circuit, so the version-gated step still runs after a failed
        /// security-group delete, and any false leaves the result false.
        /// </summary>
        public async Task<bool> DeleteAwsResources(Guid? siteIdentifier, string bucketName)
        {
            bool result = true;
            using AmazonEC2Client ec2Client = CreateAmazonEc2Client(EC2InstanceMetadata.Region);
            using AmazonS3Client s3Client = CreateAmazonS3Client(EC2InstanceMetadata.Region);
            var awsComputeProxy = new AwsComputeProxy(ec2Client);
            var awsStorageProxy = new AwsStorageProxy(s3Client);

            await Task.Run(() =>
            {
                result &= DeleteZImporterSecurityGroups(awsComputeProxy, siteIdentifier);

                // ZASA and ZSAT resources are removed only when the Windows ZVM service version,
                // compared without its revision, is below Z10U6. For that version or later, only
                // the security groups are deleted.
                if (VersionComparer.CompareVersionIgnoreRevision(MigrationSettings.WindowsZvmServiceVersion, ZvmVersion.Z10U6) < 0)
                {
                    result &= DeleteZasaAndZsats(awsComputeProxy, awsStorageProxy, bucketName, siteIdentifier);
                }
            });

            return result;
        }


        /// <summary>
        /// The group name comes from a tweak. An empty tweak, which is also the default when the
        /// tweak is absent or unreadable, falls back to "ZImporter-SG-&lt;site id&gt;", and a null
        /// site id gives "ZImporter-SG-". Errors are logged with whatever name had been resolved
        /// and become false.
        /// </summary>
        private static bool DeleteZImporterSecurityGroups(AwsComputeProxy awsComputeProxy, Guid? siteIdentifier)
        {
            var awsTweaks = new AwsTweaks();
            var securityGroupName = string.Empty;
            try
            {
                securityGroupName = awsTweaks.GetAwsZImportSecurityGroupName();
                if (securityGroupName == string.Empty)
                {
                    securityGroupName = $"ZImporter-SG-{siteIdentifier}";
                }

                return awsComputeProxy.DeleteSecurityGroupsByName(securityGroupName);
            }
            catch (Exception e)
            {
                s_logger.Error(e, $"Failed to delete ZImporter security group {securityGroupName}");
                return false;
            }
        }

        /// <summary>
        /// Delegates the ZASA/ZSAT cleanup to DeleteZasaHandler.DeleteAll. Any exception, including
        /// one from building the handler's AwsTweaks, is logged and reported as false.
        /// </summary>
        private static bool DeleteZasaAndZsats(AwsComputeProxy awsComputeProxy, AwsStorageProxy awsStorageProxy, string bucketName, Guid? siteIdentifier)
        {
            try
            {
                var deleteHandler = new DeleteZasaHandler(awsComputeProxy, awsStorageProxy, siteIdentifier);
                return deleteHandler.DeleteAll(bucketName);
            }
            catch (Exception e)
            {
                s_logger.Error(e, $"Failed to delete Resources");
                return false;
            }
        }
    }
}
