/*
 * Base for the EC2 accessors: keeps the shared client as IAmazonEC2 and one static logger that
 * every derived class writes through.
 */
using Amazon.EC2;
using NLog;

namespace ObriRo.Accessors.Aws.AwsCompute;

internal abstract class AwsComputeResource
{
    protected static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    protected readonly IAmazonEC2 m_ec2Client;

    internal AwsComputeResource(AmazonEC2Client ec2Client)
    {
        m_ec2Client = ec2Client;
    }
}
