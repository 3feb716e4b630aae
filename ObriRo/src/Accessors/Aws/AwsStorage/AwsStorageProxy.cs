/*
 * Deletes every object under a folder of an S3 bucket by listing all keys beneath it and sending
 * them in multi-object delete batches through AwsStorageS3. The listing passes a null delimiter,
 * so keys in nested subfolders are included. A failed batch is logged and recorded, but later
 * batches are still sent, and the method returns false if any batch failed. Errors from the
 * listing itself are not caught here and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.S3;
using Amazon.S3.Model;
using NLog;

namespace ObriRo.Accessors.Aws.AwsStorage
{
    internal class AwsStorageProxy : IAwsStorageProxy
    {
        private readonly AwsStorageS3 m_storageS3;

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        internal AwsStorageProxy(AmazonS3Client s3Client)
        {
            m_storageS3 = new AwsStorageS3(s3Client);
        }

        /// <summary>
        /// This method returns true if all the files in the directory are deleted
        /// </summary>
        /// <param name="storageName"></param>
        /// <param name="relativePathInStorage"></param>
        /// <returns></returns>
        public bool DeleteStorageObjects(string storageName, string relativePathInStorage)
        {
            s_logger.Info("Going to delete objects from bucket " + storageName + ", relative path " + relativePathInStorage);
            var exceptions = new List<Exception>();
            var objectsToDelete = m_storageS3.GetListOfStorageObjectsUnderFolder(storageName, relativePathInStorage, null);

            DeleteObjectsRequest multiObjectDeleteRequest = new DeleteObjectsRequest();
            multiObjectDeleteRequest.BucketName = storageName;

            foreach (StorageObject objectToDeleteKey in objectsToDelete)
            {
                try
                {
                    // A batch is sent when it already holds 1000 keys, the S3 per-request maximum,
                    // before the next key is added. For 2500 keys, 1000 are sent when key 1001
                    // arrives, 1000 more when key 2001 arrives, and the last 500 after the loop.
                    if (multiObjectDeleteRequest.Objects.Count == 1000)
                    {
                        s_logger.Info("Sending deletion request with 1000 objects");
                        m_storageS3.DeleteStorageObjects(multiObjectDeleteRequest);
                        multiObjectDeleteRequest.Objects.Clear();
                    }
                    multiObjectDeleteRequest.AddKey(objectToDeleteKey.Key);
                }
                catch (Exception e)
                {
                    s_logger.Error(e, "Failed to delete storage objects");
                    exceptions.Add(e);
                    // The failed batch is dropped, and the current key starts the next one.
                    multiObjectDeleteRequest.Objects.Clear();
                    multiObjectDeleteRequest.AddKey(objectToDeleteKey.Key);
                }
            }

            // Sends the remainder. An empty folder sends no request at all and still returns true.
            if (multiObjectDeleteRequest.Objects != null && multiObjectDeleteRequest.Objects.Count > 0)
            {
                try
                {
                    s_logger.Info($"Sending deletion request with {multiObjectDeleteRequest.Objects.Count} objects");
                    m_storageS3.DeleteStorageObjects(multiObjectDeleteRequest);
                }
                catch (Exception e)
                {
                    s_logger.Error(e, "Failed to delete storage objects");
                    exceptions.Add(e);
                }
            }
            else
            {
                s_logger.Info("No extra files to delete from " + relativePathInStorage);
            }
            
            if (exceptions.Any())
            {
                return false;
            }

            return true;
        }

    }
}
