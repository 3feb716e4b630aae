/*
 * Removes a site's snapshot-adapter and satellite instances and its S3 files. DeleteAll runs the
 * steps in order: terminate matching instances and delete their security groups, optionally cancel
 * spot requests, delete the MD5 folder, then delete the per-site scripts folders. Results are
 * combined with non-short-circuit &=, so each step runs even after an earlier one fails, and one
 * false makes the whole result false. Settings come from an AwsTweaks instance created for each
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ObriRo.Accessors.Aws.AwsCompute;
using ObriRo.Accessors.Aws.AwsStorage;
using Filter = Amazon.EC2.Model.Filter;

namespace ObriRo.Accessors.Aws
{
    internal class DeleteZasaHandler
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private readonly AwsComputeProxy m_awsComputeProxy;
        private readonly AwsStorageProxy m_awsStorageProxy;
        private readonly Guid? m_siteIdentifier;
        private readonly AwsTweaks m_awsTweaks;

        internal DeleteZasaHandler(AwsComputeProxy awsComputeProxy, AwsStorageProxy awsStorageProxy, Guid? siteIdentifier)
        {
            m_awsComputeProxy = awsComputeProxy;
            m_awsStorageProxy = awsStorageProxy;
            m_siteIdentifier = siteIdentifier;
            m_awsTweaks = new AwsTweaks();
        }

        internal bool DeleteAll(string bucketName)
        {
            try
            {
                s_logger.Info("starts deleteing AWS resources");
                var success = GetInstancesIdsAndTerminate();
                // Spot requests are cancelled only when the spot tweak is exactly "True".
                if (m_awsTweaks.GetUseSpotInstances())
                {
                    success &= m_awsComputeProxy.CancelSpotInstanceRequestsAndTerminateTheirInstance(m_siteIdentifier);
                }
                // An empty bucket name makes this step return false, so DeleteAll reports failure
                // even though the scripts step treats the same case as success.
                success &= DeleteMd5FilesFromS3(bucketName);
                success &= TryDeleteZasaAndZsatFilesFromS3(bucketName);
                s_logger.Info("finished deleting AWS resources");
                return success;
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to delete all resources");
                return false;
            }
        }

        private bool GetInstancesIdsAndTerminate()
        {
            try
            {
                // Two queries feed the list. The first matches the ZASA instance by Owner and its
                // exact Name tag. The second matches ZSAT instances by Owner and the presence of
                // the "Ixdavan ZSAT" tag key, because null values make GetTagsFilter build a
                // tag-key filter. An instance matching both queries appears twice in the list.
                var instanceIds = GetZasaVmInstanceId();
                var tagsFilter = AwsTags.GetTagsFilterForZcaOwner(m_siteIdentifier);
                tagsFilter.Add(new Tuple<string, List<string>>("Ixdavan ZSAT", null));
                var filteredInstances = m_awsComputeProxy.FilterLiveInstances(tagsFilter);
                instanceIds.AddRange(filteredInstances);
                foreach (var instanceId in instanceIds)
                {
                    s_logger.Info("preparing to delete instance: " + instanceId);
                }
                return TerminateResources(instanceIds);
            } catch (Exception e)
            {
                s_logger.Error(e, "Failed to get all instances ids and terminate them");
                return false;
            }
        }

        private List<string> GetZasaVmInstanceId()
        {
            var tags = AwsTags.GetTagsFilterForZcaOwner(m_siteIdentifier);
            var name = AwsTags.GetZasaInstanceName(m_siteIdentifier);
            tags.Add(new Tuple<string, List<string>>("Name", new List<string> { name }));
            return m_awsComputeProxy.FilterLiveInstances(tags);
        }

        private bool TerminateResources(List<string> instanceIds)
        {
            var success = true;
            if (instanceIds.Count != 0)
            {
                // Instances with termination protection are passed separately, as selected by
                // GetInstanceIdsToDisableApiTermination.
                success = m_awsComputeProxy.DestroyVMs(instanceIds, GetInstanceIdsToDisableApiTermination(instanceIds));
            }
            // Security groups are looked up after destruction using the same ids, and deleted only
            // when any are found. Their result is folded into the same flag.
            var securityGroupIds = m_awsComputeProxy.GetSecurityGroupsByInstanceIds(instanceIds);
            if (securityGroupIds.Count != 0)
            {
                success &= m_awsComputeProxy.DeleteSecurityGroups(securityGroupIds);
            }
            return success;
        }
        
        private List<string> GetInstanceIdsToDisableApiTermination(List<string> instanceIds)
        {
            // Keeps ids whose disableApiTermination attribute is true, and a null attribute
            // response counts as false. That list is then passed through FilterInstancesByIsSpot
            // with false.
            var instanceIdsToDisableApiTermination = instanceIds.Where(i => m_awsComputeProxy.DescribeInstanceAttribute("disableApiTermination", i)?.DisableApiTermination ?? false).ToList();
            return m_awsComputeProxy.FilterInstancesByIsSpot(instanceIdsToDisableApiTermination, false);
        }

        private bool DeleteMd5FilesFromS3(string bucketName)
        {
            if (string.IsNullOrEmpty(bucketName))
            {
                s_logger.Info("bucket name is empty");
                return false;
            }
            try
            {
                var md5Dir = m_awsTweaks.GetMD5MainPathOnS3();
                return m_awsStorageProxy.DeleteStorageObjects(bucketName, md5Dir);
            }
            catch (Exception e)
            {
                s_logger.Error($"Failed to delete md5 files from bucket. Exception: {e}");
                return false;
            }
        }

        private bool TryDeleteZasaAndZsatFilesFromS3(string bucketName)
        {
            if (string.IsNullOrEmpty(bucketName))
            {
                s_logger.Info("bucket name is null or empty");
                return true;
            }
            try
            {
                // Paths are lowercased. With the default tweaks and site g they become
                // "scripts/g/zasa" and "scripts/g/zsatellite", which DeleteStorageObjects turns
                // into the prefixes "scripts/g/zasa/" and "scripts/g/zsatellite/".
                var containerName = $"{m_awsTweaks.GetScriptsContainerName()}/{m_siteIdentifier}";
                var zasaDir = $"{containerName}/{m_awsTweaks.GetZasaProjectName()}".ToLower();
                var zsatDir = $"{containerName}/{m_awsTweaks.GetZsatProjectName()}".ToLower();

                // Both folders are attempted before the results are combined, so a failed first
                // delete does not skip the second.
                var deleteZasaSucceded = m_awsStorageProxy.DeleteStorageObjects(bucketName, zasaDir);
                var deleteZsatSucceded = m_awsStorageProxy.DeleteStorageObjects(bucketName, zsatDir);
                return deleteZasaSucceded && deleteZsatSucceded;
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to delete zasa and zsat files from bucket");
                return false;
            }
        }
    }
}
