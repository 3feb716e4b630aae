/*
 * Looks up security group IDs by name and deletes groups one at a time, blocking on each EC2 call.
 */
using Amazon.EC2;
using Amazon.EC2.Model;

namespace ObriRo.Accessors.Aws.AwsCompute;

internal class AwsComputeSecurityGroups : AwsComputeResource
{
    internal AwsComputeSecurityGroups(AmazonEC2Client ec2Client) : base(ec2Client)
    {
    }

    /// <summary>
    /// Returns the IDs of every group matched by the group-name filter; several groups can share a
    /// name, and the response status is not checked.
    /// </summary>
    internal List<string> GetSecurityGroupsByName(string name)
    {
        var securityGroupsRequest = new DescribeSecurityGroupsRequest
        {
            Filters = new List<Filter>
            {
                new()
                {
                    Name = "group-name",
                    Values = new List<string> { name }
                }
            }
        };
        return m_ec2Client
            .DescribeSecurityGroupsAsync(securityGroupsRequest).Result.SecurityGroups
            .Select(item => item.GroupId).ToList();
    }

    /// <summary>
    /// Delete security group
    /// </summary>
    /// <param name="securityGroupId">security group id</param>
    internal void DeleteSecurityGroup(string securityGroupId)
    {
        // A non-OK status is turned into an exception inside the try, so both SDK errors and
        // status failures are logged and rethrown with throw, which keeps the original stack
        // trace; callers such as the proxy decide whether to continue.
        try
        {
            s_logger.Info("Deleting SecurityGroup Id: " + securityGroupId);
            var request = new DeleteSecurityGroupRequest { GroupId = securityGroupId };
            var results = m_ec2Client.DeleteSecurityGroupAsync(request).Result;
            if (results.HttpStatusCode != System.Net.HttpStatusCode.OK) 
            {
                throw new Exception(
                    $"Delete Security Group with Id: {securityGroupId} completed with status {results.HttpStatusCode}");
            }
            s_logger.Info("Successfully deleted SecurityGroup Id: " + securityGroupId);
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to delete SecurityGroup Id: " + securityGroupId);
            throw;
        }
    }
}
