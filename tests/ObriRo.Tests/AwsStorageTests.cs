/*
 * Checks that deleting an S3 folder removes every key under it when the listing takes several
 * pages. The test reserves a free loopback port and serves a fake bucket on it from a background
 * task. It then points an AmazonS3Client at that address with path-style URLs and no retries, so
 * one failed request fails the test. The fake bucket records each key a delete names, and the test
 * compares that record with the five keys it serves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using ObriRo.Accessors.Aws.AwsStorage;
using Xunit;

namespace ObriRo.Tests
{
    public class AwsStorageTests
    {
        private static readonly XNamespace s_s3 = "http://s3.amazonaws.com/doc/2006-03-01/";
        /// <summary>
        /// Two keys a page makes the five keys take three listings: first from no marker, then
        /// after folder/part0/file1, then after folder/part1/file3. The last one returns a single
        /// key with IsTruncated false.
        /// </summary>
        private const int c_keysPerPage = 2;
        /// <summary>
        /// Far above the three listings the test needs. Past it the bucket answers 403
        /// AccessDenied, so a client that never stops listing fails the test instead of hanging it.
        /// </summary>
        private const int c_maximumListings = 10;

        [Fact]
        public void DeleteStorageObjects_DeletesEveryPageOfTheFolder()
        {
            // Gives folder/part0/file0, folder/part0/file1, folder/part1/file2, folder/part1/file3
            // and folder/part2/file4, so keys in subfolders under the prefix must be deleted too.
            string[] keys = Enumerable.Range(0, 5).Select(i => $"folder/part{i / 2}/file{i}").ToArray();
            var deletedKeys = new List<string>();
            // Binding to port 0 lets the system pick a free port. The listener is stopped again so
            // the HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var bucket = new HttpListener();
            bucket.Prefixes.Add($"http://127.0.0.1:{port}/");
            bucket.Start();
            Task.Run(() => ServeBucket(bucket, keys, deletedKeys));

            // As AwsResourceManagerProxy sets it when it creates its clients.
            AWSConfigs.InitializeCollections = true;
            using var s3Client = new AmazonS3Client(new BasicAWSCredentials("access-key", "secret-key"),
                new AmazonS3Config { ServiceURL = $"http://127.0.0.1:{port}", ForcePathStyle = true, MaxErrorRetry = 0 });
            bool deleted = new AwsStorageProxy(s3Client).DeleteStorageObjects("bucket", "folder");

            Assert.True(deleted);
            // Comparing the sequences also requires the deletes to come in listing order.
            Assert.Equal(keys, deletedKeys);
        }

        /// <summary>
        /// Plays the S3 bucket: lists the keys under the prefix after the marker, a few a page, with no NextMarker
        /// (S3 sends none without a delimiter), and deletes the keys a multi-object delete (a POST) names. A client still
        /// listing after many pages is refused.
        /// </summary>
        private static void ServeBucket(HttpListener bucket, string[] keys, List<string> deletedKeys)
        {
            int listings = 0;
            while (bucket.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = bucket.GetContext();
                }
                catch (Exception)
                {
                    // Disposing the listener when the test ends makes GetContext throw, which ends
                    // the loop and the task.
                    return;
                }

                XElement answer;
                if (context.Request.HttpMethod == "POST")
                {
                    XElement request = XElement.Load(context.Request.InputStream);
                    // Matches Key elements by local name only, so the namespace of the delete
                    // request does not matter.
                    List<string> named = request.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value).ToList();
                    deletedKeys.AddRange(named);
                    answer = new XElement(s_s3 + "DeleteResult", named.Select(key => new XElement(s_s3 + "Deleted", new XElement(s_s3 + "Key", key))));
                }
                else if (++listings > c_maximumListings)
                {
                    context.Response.StatusCode = 403;
                    answer = new XElement("Error", new XElement("Code", "AccessDenied"), new XElement("Message", "Too many listings"));
                }
                else
                {
                    string prefix = context.Request.QueryString["prefix"] ?? "";
                    string marker = context.Request.QueryString["marker"] ?? "";
                    // Takes only keys strictly after the marker in ordinal order. An empty marker
                    // sorts below every non-empty key, so the first listing starts at the
                    // beginning.
                    string[] after = keys.Where(key => key.StartsWith(prefix) && string.CompareOrdinal(key, marker) > 0).ToArray();
                    answer = new XElement(s_s3 + "ListBucketResult",
                        new XElement(s_s3 + "Name", "bucket"),
                        new XElement(s_s3 + "Prefix", prefix),
                        new XElement(s_s3 + "Marker", marker),
                        new XElement(s_s3 + "MaxKeys", 1000),
                        new XElement(s_s3 + "IsTruncated", after.Length > c_keysPerPage ? "true" : "false"),
                        after.Take(c_keysPerPage).Select(key => new XElement(s_s3 + "Contents",
                            new XElement(s_s3 + "Key", key),
                            new XElement(s_s3 + "LastModified", "2026-01-01T00:00:00.000Z"),
                            new XElement(s_s3 + "Size", 1))));
                }

                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/xml";
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }
    }
}
