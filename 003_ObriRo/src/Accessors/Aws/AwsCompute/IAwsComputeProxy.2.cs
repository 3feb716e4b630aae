using Amazon.EC2.Model;
using System;
using System.Collections.Generic;

namespace ObriRo.Accessors.Aws.AwsCompute
{
    /// <summary>
    /// EC2 operations used when removing AWS resources for a site.
    /// </summary>
    public interface IAwsComputeProxy
    {
        InstanceAttribute DescribeInstanceAttribute(string attributeName, string instanceId);

        bool DeleteSecurityGroupsByName(string securityGroupName);

        List<string> FilterLiveInstances(List<Tuple<string, List<string>>> tagsFilter);

        List<string> GetSecurityGroupsByInstanceIds(List<string> instanceIds);

        List<string> FilterInstancesByIsSpot(List<string> instanceIds, bool isSpot);

        /// <summary>
        /// Instances listed in the second list have API termination protection turned off before
        /// they are destroyed.
        /// </summary>
        bool DestroyVMs(List<string> vmIds, List<string> vmIdsToDisableApiTermination);

        bool DeleteSecurityGroups(List<string> securityGroups);

        bool CancelSpotInstanceRequestsAndTerminateTheirInstance(Guid? siteIdentifier);
    }
}
