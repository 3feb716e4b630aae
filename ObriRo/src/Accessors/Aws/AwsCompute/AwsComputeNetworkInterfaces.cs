/*
 * Checks whether an EC2 network interface exists and deletes one, blocking on the async client
 * through Result and Wait. Blocked calls surface service errors inside an AggregateException, so
 * the existence check reads its inner errors and maps the not-found code to false. Every other
 * failure is logged and rethrown to the caller.
 */
using Amazon.EC2;
using Amazon.EC2.Model;
using System.Linq;

namespace ObriRo.Accessors.Aws.AwsCompute;

/// <summary>
/// Network interface lookups and deletion.
/// </summary>
internal class AwsComputeNetworkInterfaces : AwsComputeResource
{
    /// <summary>
    /// Error code the service returns for an unknown interface id, compared exactly against
    /// ErrorCode.
    /// </summary>
    private const string c_networkInterfaceIdNotFound = "InvalidNetworkInterfaceID.NotFound";

    internal AwsComputeNetworkInterfaces(AmazonEC2Client ec2Client) : base(ec2Client)
    {
    }

    /// <summary>
    /// Check if network interface exists
    /// </summary>
    /// <param name="networkInterfaceId"> Network interface id</param>
    internal bool IsNetworkInterfaceExists(string networkInterfaceId)
    {
        try
        {
            // Result wraps any service error in an AggregateException, handled by the first catch;
            // an empty interface list also gives false.
            return m_ec2Client
                .DescribeNetworkInterfacesAsync(new DescribeNetworkInterfacesRequest
                {
                    NetworkInterfaceIds = new List<string> { networkInterfaceId }
                }).Result.NetworkInterfaces.Any();
        }
        catch (AggregateException ae)
        {
            var notFound = false;
            foreach (var e in ae.InnerExceptions)
            {
                if (e is AmazonEC2Exception ex)
                {
                    if (ex.ErrorCode == c_networkInterfaceIdNotFound)
                    {
                        s_logger.Info("NetworkInterfaceId: " + networkInterfaceId + " not existing");
                        
                        notFound = true;
                        continue;
                    }

                    s_logger.Error(ex, "Error while checking if network interface exists, ErrorCode: " + ex.ErrorCode);
                    
                    // Other EC2 errors are logged without stopping the scan, since a later inner
                    // error may still be the not-found code.
                    continue;
                }
                s_logger.Error(e, "Non-AmazonEC2Exception occurred");
            }

            // A single not-found error turns the whole failure into a false result, even if other
            // inner errors were logged.
            if (notFound)
            {
                return false;
            }
            // Rethrows the original AggregateException when no inner error was not-found.
            throw;
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Error while checking if network interface exists");
            throw;
        }
    }

    /// <summary>
    /// Delete network interface
    /// </summary>
    /// <param name="id">Network interface id</param>
    internal void DeleteNetworkInterface(string id)
    {
        try
        {
            var request = new DeleteNetworkInterfaceRequest { NetworkInterfaceId = id };
            // Wait rethrows a failure as an AggregateException, which the catch logs and passes
            // on.
            m_ec2Client.DeleteNetworkInterfaceAsync(request).Wait();
            s_logger.Info("Successfully removed NIC {0}", id);
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to remove NIC {0}", id);
            throw;
        }
    }
}
