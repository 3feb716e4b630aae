/*
 * Implements IAwsComputeProxy by combining three accessors that share one EC2 client: instances,
 * network interfaces and security groups. Most destructive operations log failures and return
 * false, while the query methods let exceptions propagate. DestroyVMs runs a fixed sequence: check
 * which VMs still exist, collect their network interfaces, terminate them, poll until all are
 * terminated, then delete the interfaces. Spot cleanup cancels open or active spot requests for a
 * site before terminating any instances they launched.
 */
using Amazon.EC2;
using Amazon.EC2.Model;
using NLog;
using System.Linq;
using Instance = Amazon.EC2.Model.Instance;

namespace ObriRo.Accessors.Aws.AwsCompute;

internal class AwsComputeProxy : IAwsComputeProxy
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    private readonly AwsComputeInstances m_awsComputeInstances;
    private readonly AwsComputeNetworkInterfaces m_awsComputeNetworkInterfaces;
    private readonly AwsComputeSecurityGroups m_awsComputeSecurityGroups;

    /// <summary>
    /// All three accessors are built over the same client instance.
    /// </summary>
    public AwsComputeProxy(AmazonEC2Client ec2Client)
    {
        m_awsComputeInstances = new AwsComputeInstances(ec2Client);
        m_awsComputeNetworkInterfaces = new AwsComputeNetworkInterfaces(ec2Client);
        m_awsComputeSecurityGroups = new AwsComputeSecurityGroups(ec2Client);
    }

    public InstanceAttribute DescribeInstanceAttribute(string attributeName, string instanceId)
    {
        return m_awsComputeInstances.DescribeInstanceAttribute(
            attributeName,
            instanceId);
    }

    /// <summary>
    /// Deletes every security group whose name matches, one at a time, continuing past failures;
    /// returns true only if none failed, and true when no group matches. A failure of the name
    /// lookup itself is not caught here.
    /// </summary>
    public bool DeleteSecurityGroupsByName(string securityGroupName)
    {
        var securityGroupsIds = m_awsComputeSecurityGroups.GetSecurityGroupsByName(securityGroupName);
        var errors = new List<Exception>();
        foreach (var securityGroupId in securityGroupsIds)
        {
            try
            {
                var msg = "Deleting security group " + securityGroupId + "...";
                s_logger.Info(msg);

                m_awsComputeSecurityGroups.DeleteSecurityGroup(securityGroupId);

                s_logger.Info(msg + "... done");
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to delete securityGroupId=" + securityGroupId);
                errors.Add(e);
            }
        }

        return !errors.Any();
    }

    /// <summary>
    /// Returns IDs of instances matching both the not-terminated filters from AwsTags and the given
    /// tag filters; each tuple is a filter name with its accepted values.
    /// </summary>
    public List<string> FilterLiveInstances(List<Tuple<string, List<string>>> tagsFilter)
    {
        var filters = AwsTags.GetNotTerminatedInstancesFilter();
        return GetInstancesFromFilter(filters, tagsFilter);
    }

    /// <summary>
    /// Collects the distinct security group IDs attached to the given instances; a group shared by
    /// two instances appears once, and the set gives no fixed order. An empty ID list returns an
    /// empty list without calling EC2.
    /// </summary>
    public List<string> GetSecurityGroupsByInstanceIds(List<string> instanceIds)
    {
        var result = new List<string>();
        var securityGroupIdsSet = new HashSet<string>();

        var instances = m_awsComputeInstances.GetInstances(instanceIds);
        foreach (var instance in instances)
        {
            foreach (var securityGroup in instance.SecurityGroups)
            {
                securityGroupIdsSet.Add(securityGroup.GroupId);
            }
        }

        result.AddRange(securityGroupIdsSet);

        return result;
    }
    
    /// <summary>
    /// An instance counts as spot when its SpotInstanceRequestId is non-empty; for example, with
    /// isSpot false only instances without a spot request ID are returned.
    /// </summary>
    public List<string> FilterInstancesByIsSpot(List<string> instanceIds, bool isSpot)
    {
        return m_awsComputeInstances.GetInstances(instanceIds)
                   .Where(i => !string.IsNullOrEmpty(i.SpotInstanceRequestId) == isSpot)
                   .Select(i => i.InstanceId)
                   .ToList() ?? new List<string>();
    }

    /// <summary>
    /// Any exception, including the polling timeout, is logged and turned into false, so a false
    /// result does not say which step failed.
    /// </summary>
    public bool DestroyVMs(List<string> vmIds, List<string> vmIdsToDisableApiTermination)
    {
        try
        {
            s_logger.Info("Started deleting ZASA and ZSATs...");
            var networkInterfaces = new List<string>();
            var vmIdsToRemove = new HashSet<string>();
            var vmIdsToDisableApiTerminationSet = new HashSet<string>();

            foreach (var vmId in vmIds)
            {
                // A VM whose lookup returns no instance, or whose instance is already terminated,
                // is only logged and skipped.
                if (m_awsComputeInstances.IsVmRemoved(vmId))
                {
                    s_logger.Warn("VM {0} does not exist.", vmId ?? "<null>");
                }
                else
                {
                    s_logger.Info("VM to remove: " + vmId);

                    // Interface IDs are gathered before termination from each instance's
                    // description; a VM listed twice adds its interfaces twice, which
                    // DeleteNetworkInterfaces removes with Distinct, while the HashSet keeps one
                    // VM ID.
                    networkInterfaces.AddRange(m_awsComputeInstances.GetAllNetworkInterfacesByVMId(vmId));
                    vmIdsToRemove.Add(vmId);

                    // Only IDs that are also being removed keep the protection change; an ID in
                    // the second list that is not in vmIds, or whose VM is already gone, is
                    // ignored.
                    var vmIdToDisableApiTermination = vmIdsToDisableApiTermination.FirstOrDefault(v => v == vmId);
                    if (vmIdToDisableApiTermination != null)
                    {
                        vmIdsToDisableApiTerminationSet.Add(vmIdToDisableApiTermination);
                    }
                }
            }

            m_awsComputeInstances.RemoveVms(vmIdsToRemove.ToList(), vmIdsToDisableApiTerminationSet.ToList());

            // Interfaces are deleted only after this wait confirms every VM terminated; a timeout
            // here throws and skips interface deletion entirely.
            WaitForVmsToBeRemoved(vmIdsToRemove);

            var succeededToDelete = DeleteNetworkInterfaces(networkInterfaces);

            s_logger.Info("Finished deleting ZASA and ZSATs");

            return succeededToDelete;
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to delete ZASA and ZSATs");
            return false;
        }
    }

    /// <summary>
    /// Deletes the groups in parallel; errors are gathered under a lock because List is not
    /// thread-safe, and any failure makes the result false. An empty list returns true.
    /// </summary>
    public bool DeleteSecurityGroups(List<string> securityGroups)
    {
        s_logger.Info($"Deleting {securityGroups.Count} security groups...");
        var errors = new List<Exception>();
        Parallel.ForEach(securityGroups, securityGroupToDelete =>
        {
            try
            {
                var msg = "Deleting security group " + securityGroupToDelete + "...";
                s_logger.Info(msg);

                m_awsComputeSecurityGroups.DeleteSecurityGroup(securityGroupToDelete);

                s_logger.Info(msg + "... done");
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to delete security group " + securityGroupToDelete);
                lock (errors)
                {
                    errors.Add(e);
                }
            }
        });
        if (errors.Any())
        {
            return false;
        }

        s_logger.Info("Done deleting security groups");
        return true;
    }

    /// <summary>
    /// Finds spot requests in the open or active state whose site tag equals the given identifier,
    /// cancels them all, then terminates the instances they had launched. Returns true when nothing
    /// matches or all steps succeed, and false after logging any exception.
    /// </summary>
    public bool CancelSpotInstanceRequestsAndTerminateTheirInstance(Guid? siteIdentifier)
    {
        try
        {
            var filters = new List<Filter>
            {
                new()
                {
                    Name = "tag:Ixdavan ZASA:Id",
                    Values = new List<string> { siteIdentifier.ToString() }
                },
                new()
                {
                    Name = "state",
                    Values = new List<string> { "open", "active" }
                },
            };
            var spotInstanceRequests = m_awsComputeInstances.DescribeSpotInstanceRequests(new List<string>(), filters);
            if (!spotInstanceRequests.Any())
            {
                return true;
            }

            // The requests are cancelled before their instances are terminated; requests that
            // never launched an instance are still cancelled.
            var spotInstanceRequestIds = spotInstanceRequests.Select(spotInstanceRequest => spotInstanceRequest.SpotInstanceRequestId);
            m_awsComputeInstances.CancelSpotInstanceRequests(spotInstanceRequestIds);

            // Only requests that have launched an instance carry an InstanceId; the rest are
            // skipped here.
            var instancesFromSpotInstanceRequests = spotInstanceRequests
                .Where(spotInstanceRequest => spotInstanceRequest.InstanceId != null)
                .Select(spotInstanceRequest => spotInstanceRequest.InstanceId)
                .ToList();
            if (!instancesFromSpotInstanceRequests.Any())
            {
                return true;
            }

            // No termination protection is cleared for these instances, as the second list is
            // empty.
            m_awsComputeInstances.RemoveVms(instancesFromSpotInstanceRequests, new List<string>());

            return true;
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to cancel spot instance requests and terminate their instances");
            return false;
        }
    }

    /// <summary>
    /// Polls AreAllVmsRemoved until it is true or the timeout from AwsTweaks passes; the timeout is
    /// read in minutes and the interval in seconds. For example, values of 10 and 30 give about
    /// twenty checks before a TimeoutException. Joining the current thread with a timeout just
    /// blocks it for one interval.
    /// </summary>
    private void WaitForVmsToBeRemoved(HashSet<string> vmIdsToRemove)
    {
        var tweaks = new AwsTweaks();
        var actionTimeoutTimeSpan = TimeSpan.FromMinutes(tweaks.GetAwsInstanceActionTimeout());
        var checkInterval = TimeSpan.FromSeconds(tweaks.GetAwsInstanceActionInterval());
        var startTime = DateTime.Now;
        while (DateTime.Now - startTime < actionTimeoutTimeSpan)
        {
            if (m_awsComputeInstances.AreAllVmsRemoved(vmIdsToRemove.ToList()))
            {
                return;
            }

            Thread.CurrentThread.Join(checkInterval);
        }

        throw new TimeoutException(
            $"AWS instances terminations action did not happen after {actionTimeoutTimeSpan:hh\\:mm\\:ss}");
    }

    /// <summary>
    /// Converts each name-and-values tuple into an EC2 Filter, appends the tag filters, and
    /// flattens all reservations into instance IDs.
    /// </summary>
    private List<string> GetInstancesFromFilter(List<Tuple<string, List<string>>> filters,
        List<Tuple<string, List<string>>> tagsFilter)
    {
        var filter = new List<Filter>(
            filters.Select(filter =>
                new Filter
                {
                    Name = filter.Item1,
                    Values = filter.Item2
                })
        );
        var tags = AwsTags.GetTagsFilter(tagsFilter);
        filter.AddRange(tags);

        var request = new DescribeInstancesRequest { Filters = filter };

        return m_awsComputeInstances.DescribeInstances(request)?.SelectMany(
                reservation => reservation.Instances).Select(instance => instance.InstanceId)
            .ToList() ?? new List<string>();
    }

    /// <summary>
    /// Deletes each distinct interface that still exists, continuing past errors; returns false if
    /// any delete or existence check threw. Interfaces already gone are skipped without error.
    /// </summary>
    private bool DeleteNetworkInterfaces(List<string> networkInterfaces)
    {
        var errors = new List<Exception>();
        foreach (var networkInterfaceId in networkInterfaces.Distinct())
        {
            try
            {
                if (m_awsComputeNetworkInterfaces.IsNetworkInterfaceExists(networkInterfaceId))
                {
                    m_awsComputeNetworkInterfaces.DeleteNetworkInterface(networkInterfaceId);
                }
            }
            catch (Exception e)
            {
                s_logger.Error("Failed to remove network interface: " + networkInterfaceId, e);
                errors.Add(e);
            }
        }

        if (errors.Any())
        {
            return false;
        }

        return true;
    }
}
