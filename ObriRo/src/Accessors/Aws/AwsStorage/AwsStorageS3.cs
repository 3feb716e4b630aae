/*
 * Performs blocking S3 calls for AwsStorageProxy: multi-object deletes, and paginated listings
 * under a folder prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace ObriRo.Accessors.Aws.AwsStorage
{
    internal class AwsStorageS3 : AwsStorageResource
    {
        private readonly object m_lock = new object();

        internal AwsStorageS3(AmazonS3Client amazonS3Client) : base(amazonS3Client)
        {
        }

        internal void DeleteStorageObjects(DeleteObjectsRequest deleteObjectsRequest)
        {
            try
            {
                // Blocks on the task. A non-OK status is turned into an exception so it takes the
                // same log-and-rethrow path as an SDK error. Errors surfacing through .Result
                // arrive wrapped in AggregateException.
                DeleteObjectsResponse response = m_s3Client.DeleteObjectsAsync(deleteObjectsRequest).Result;
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(string.Format("Delete objects at bucket {0} completed with status {1}", deleteObjectsRequest.BucketName, response.HttpStatusCode));
                }
                
            }
            catch (Exception e)
            {
                s_logger.Error($"Failed to delete objects from bucket: {e}");
                throw;
            }
        }

        internal IList<StorageObject> GetListOfStorageObjectsUnderFolder(string storageName, string folderName, string delimiter = "/")
        {
            // The folder becomes a prefix with a trailing slash, so "scripts/g/zasa" lists keys
            // starting with "scripts/g/zasa/", and a null or empty folder lists the whole bucket.
            // With the default "/" delimiter only direct children come back, because grouped
            // common prefixes are not collected. A null delimiter returns every key below the
            // prefix.
            var directoryName = string.IsNullOrEmpty(folderName) ? "" : $"{folderName}/";

            // Listings on the same instance run one at a time.
            lock (m_lock)
            {
                var truncated = true;
                string marker = null;
                var objects = new List<StorageObject>();

                while (truncated)
                {
                    ListObjectsRequest listRequest = new ListObjectsRequest
                    {
                        BucketName = storageName,
                        Delimiter = delimiter,
                        Prefix = directoryName,
                        Marker = marker
                    };

                    ListObjectsResponse res = m_s3Client.ListObjectsAsync(listRequest).Result;

                    // Every key becomes a File entry. A missing size counts as 0 and a missing
                    // date as DateTime.MinValue.
                    var pageObjects = res.S3Objects.Select(s3Object => StorageObject.CreateAsFile(s3Object.Key, s3Object.Size ?? 0, s3Object.LastModified ?? DateTime.MinValue)).ToList();
                    objects.AddRange(pageObjects);

                    // Pages are fetched until S3 reports no truncation, and a null flag also ends
                    // the loop.
                    truncated = res.IsTruncated ?? false;
                    // S3 returns NextMarker only when a delimiter is set; without one the SDK
                    // fills it with the last key listed.
                    marker = res.NextMarker;
                }

                return objects;
            }
        }
    }
}
