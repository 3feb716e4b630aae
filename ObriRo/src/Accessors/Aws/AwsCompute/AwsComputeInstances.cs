/*
 * Wraps the EC2 instance and spot-request calls that the compute proxy uses to look up, terminate
 * and cancel resources. Every call blocks on the async SDK task's Result, and most check the HTTP
 * status, logging and throwing a plain Exception on anything but OK. GetInstances, IsVmRemoved and
 * AreAllVmsRemoved build on DescribeInstances, and an empty ID list returns early without sending
 * any request. RemoveVms clears termination protection for chosen instances before sending one
 * terminate request for all of them.
 */
using Amazon.EC2;
using Amazon.EC2.Model;
using System.Linq;

namespace ObriRo.Accessors.Aws.AwsCompute;

internal class AwsComputeInstances : AwsComputeResource
{
    public AwsComputeInstances(AmazonEC2Client ec2Client) : base(ec2Client)
    {
    }

    /// <summary>
    /// Sends the given request unchanged and returns its reservations; a reservation can hold
    /// several instances, so callers flatten them. Because .Result is used, a request the SDK
    /// rejects surfaces as an AggregateException before the status check runs.
    /// </summary>
    internal List<Reservation> DescribeInstances(DescribeInstancesRequest describeInstancesRequest)
    {
        var results = m_ec2Client.DescribeInstancesAsync(describeInstancesRequest).Result;
        if (results.HttpStatusCode != System.Net.HttpStatusCode.OK)
        {
            var msg = $"Describe instance completed with status {results.HttpStatusCode}";
            s_logger.Error(msg);
            throw new Exception(msg);
        }

        s_logger.Info("DescribeInstances response reservations count:  {0}", results.Reservations.Count);
        return results.Reservations;
    }

    /// <summary>
    /// Reads one attribute of one instance; the attribute name string is wrapped in the SDK's
    /// InstanceAttributeName, and a non-OK status throws.
    /// </summary>
    internal InstanceAttribute DescribeInstanceAttribute(string attributeName, string instanceId)
    {
        var request = new DescribeInstanceAttributeRequest
        {
            Attribute = new InstanceAttributeName(attributeName),
            InstanceId = instanceId
        };
        var results = m_ec2Client.DescribeInstanceAttributeAsync(request).Result;
        if (results.HttpStatusCode != System.Net.HttpStatusCode.OK)
        {
            var msg = $"Describe instance attribute returned with status {results.HttpStatusCode}";
            s_logger.Error(msg);
            throw new Exception(msg);
        }

        return results.InstanceAttribute;
    }

    /// <summary>
    /// Returns the ID of every network interface on the instance; no status check is made here, and
    /// only the empty-reservation case throws.
    /// </summary>
    internal List<string> GetAllNetworkInterfacesByVMId(string vmId)
    {
        var request = new DescribeInstancesRequest { InstanceIds = new List<string> { vmId } };
        var response = m_ec2Client.DescribeInstancesAsync(request).Result;
        if (response.Reservations.Count == 0)
        {
            var errorMsg = $"Missing instance: {vmId ?? "<null>"}";
            s_logger.Error(errorMsg);
            throw new Exception(errorMsg);
        }

        // Only the first instance of the first reservation is read, since the request names a
        // single ID.
        var networkInterfaceIds =
            response.Reservations
                .First()
                .Instances
                .First()
                .NetworkInterfaces
                .Select(nic => nic.NetworkInterfaceId);

        return networkInterfaceIds.ToList();
    }

    /// <summary>
    /// Termination protection is switched off first for the IDs in the second list, because a
    /// protected instance would block the terminate call; failures there are logged inside
    /// DisableApiTermination and do not stop the terminate request.
    /// </summary>
    internal void RemoveVms(List<string> vmIds, List<string> vmIdsToDisableApiTermination)
    {
        foreach (var vmId in vmIdsToDisableApiTermination)
        {
            DisableApiTermination(vmId, false);
        }

        // All IDs go in a single terminate request, so one non-OK status fails the whole batch.
        var request = new TerminateInstancesRequest { InstanceIds = vmIds };
        var response = m_ec2Client.TerminateInstancesAsync(request).Result;
        if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
        {
            var errorMsg = $"Terminate instance {string.Join(", ", vmIds)} completed with status {response.HttpStatusCode}";
            s_logger.Error(errorMsg);
            throw new Exception(errorMsg);
        }

        s_logger.Info("Succeeded to remove VMs");
    }

    /// <summary>
    /// Both sequences are turned into lists for the request; the proxy passes an empty ID list so
    /// that only the filters select requests.
    /// </summary>
    internal List<SpotInstanceRequest> DescribeSpotInstanceRequests(IEnumerable<string> spotInstanceRequestIds, IEnumerable<Filter> filters)
    {
        var request = new DescribeSpotInstanceRequestsRequest
        {
            SpotInstanceRequestIds = spotInstanceRequestIds.ToList(),
            Filters = filters.ToList(),
        };
        var response = m_ec2Client.DescribeSpotInstanceRequestsAsync(request).Result;
        if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
        {
            var msg = $"Describe spot instance requests completed with status {response.HttpStatusCode}";
            s_logger.Error(msg);
            throw new Exception(msg);
        }

        return response.SpotInstanceRequests;
    }

    internal void CancelSpotInstanceRequests(IEnumerable<string> spotInstanceRequestIds)
    {
        // The sequence is listed once so it is enumerated a single time; an empty list returns
        // without calling EC2.
        var spotInstanceRequestIdList = spotInstanceRequestIds.ToList();
        if (!spotInstanceRequestIdList.Any())
        {
            return;
        }

        var request = new CancelSpotInstanceRequestsRequest { SpotInstanceRequestIds = spotInstanceRequestIdList };
        var response = m_ec2Client.CancelSpotInstanceRequestsAsync(request).Result;
        if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
        {
            var msg = $"Cancel spot instance requests completed with status {response.HttpStatusCode}";
            s_logger.Error(msg);
            throw new Exception(msg);
        }

        s_logger.Info("Succeeded to cancel spot instance requests");
    }

    /// <summary>
    /// An empty list returns an empty result without a request, which AreAllVmsRemoved relies on;
    /// otherwise the reservations are flattened into one instance list.
    /// </summary>
    internal List<Instance> GetInstances(List<string> instanceIds)
    {
        if (instanceIds.Count == 0)
        {
            return new List<Instance>();
        }
        var request = new DescribeInstancesRequest { InstanceIds = instanceIds };
        return DescribeInstances(request).SelectMany(reservation => reservation.Instances).ToList()
               ?? new List<Instance>();
    }

    internal bool IsVmRemoved(string vmId)
    {
        return AreAllVmsRemoved(new List<string> { vmId });
    }

    /// <summary>
    /// True when every returned instance counts as terminated; if no instances come back, All
    /// yields true, so VMs that are not found also count as removed.
    /// </summary>
    internal bool AreAllVmsRemoved(List<string> vmIds)
    {
        return GetInstances(vmIds)
            .All(CheckIfInstanceTerminated);
    }
    
    /// <summary>
    /// Sets the instance's DisableApiTermination attribute to the given value; every exception,
    /// including the one thrown for a non-OK status, is caught and logged, so callers never see a
    /// failure.
    /// </summary>
    private void DisableApiTermination(string instanceId, bool disableApiTermination)
    {
        try
        {
            s_logger.Info("Disabling Api termination for instanceId {0}", instanceId);
            
            var request = new ModifyInstanceAttributeRequest
            {
                InstanceId = instanceId,
                DisableApiTermination = disableApiTermination
            };
            
            var response = m_ec2Client.ModifyInstanceAttributeAsync(request).Result;
            if (response.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                var errorMsg =
                    $"ModifyInstanceAttributeRequest for instance {instanceId} completed with status {response.HttpStatusCode}";
                s_logger.Error(errorMsg);
                throw new Exception(errorMsg);
            }
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Error when trying to change disable Api termination for instanceId " + instanceId);
        }
    }

    /// <summary>
    /// An instance counts as terminated when its state code is 48 or its state name equals
    /// InstanceStateName.Terminated.
    /// </summary>
    private static bool CheckIfInstanceTerminated(Instance instance) =>
        instance.State.Code == 48 ||
        InstanceStateName.Terminated.Equals(instance.State.Name);
}
