/*
 * Entry point for post-migration cleanup. It reads the site id and bucket name from the local ZVM
 * accessor and runs AwsResourceManagerProxy.DeleteAwsResources, blocking on its result.
 */
using System;
using NLog;

namespace ObriRo.Accessors.Aws
{
    public class PostMigrationDeleteAwsResources
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private readonly IZvmLocalAccessor m_zvmLocalAccessor;

        public PostMigrationDeleteAwsResources(IZvmLocalAccessor zvmLocalAccessor)
        {
            m_zvmLocalAccessor = zvmLocalAccessor;
        }

        public bool DeleteAwsResources()
        {
            try
            {
                var awsResourceManager = new AwsResourceManagerProxy();
                var siteIdentifier = m_zvmLocalAccessor.GetSiteId();
                var bucketName = m_zvmLocalAccessor.GetBucketName();
                // .Result wraps failures in AggregateException. Every exception, including one
                // from creating the AWS clients, ends in the catch and a false return.
                return awsResourceManager.DeleteAwsResources(siteIdentifier, bucketName).Result;
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed deleting AWS leftover resources");
                return false;
            }
        }
    }
}
