/*
 * Declares the compute operations the rest of the program uses: querying instances and their
 * attributes, and destroying VMs, spot requests and security groups, with boolean results
 * reporting whether each cleanup succeeded.
 */
using Amazon.EC2;
using Amazon.EC2.Model;
using NLog;

namespace ObriRo.Accessors.Aws.AwsCompute;

internal interface IAwsComputeProxy
{
    InstanceAttribute DescribeInstanceAttribute(string attributeName, string instanceId);

    bool DeleteSecurityGroupsByName(string securityGroupName);

    List<string> FilterLiveInstances(List<Tuple<string, List<string>>> tagsFilter);

    /// <summary>
    /// The second list names VMs whose termination protection is cleared before they are
    /// terminated.
    /// </summary>
    bool DestroyVMs(List<string> vmIds, List<string> vmIdsToDisableApiTermination);

    List<string> GetSecurityGroupsByInstanceIds(List<string> instanceIds);
    
    public List<string> FilterInstancesByIsSpot(List<string> instanceIds, bool isSpot);
    
    public bool DeleteSecurityGroups(List<string> securityGroups);

    public bool CancelSpotInstanceRequestsAndTerminateTheirInstance(Guid? siteIdentifier);
}
