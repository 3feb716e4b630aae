/*
 * Base for the S3 storage classes, holding the S3 client passed in by the subclass constructor and
 * a shared logger.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using NLog;

namespace ObriRo.Accessors.Aws.AwsStorage
{
    internal abstract class AwsStorageResource
    {
        protected readonly IAmazonS3 m_s3Client;
        protected static readonly Logger s_logger = LogManager.GetCurrentClassLogger();


        internal AwsStorageResource(IAmazonS3 s3Client)
        {
            m_s3Client = s3Client;
        }
    }
}
