/*
 * Decides whether the process runs on AWS by sending one blocking GET to the instance metadata
 * service. A forced-mode tweak skips the probe, and any failure means not AWS.
 */
using System;
using System.Net.Http;
using NLog;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Detector for cloud-init images
    /// </summary>
    public static class AwsPlatformDetector
    {
        /// <summary>
        /// Logger of this class
        /// </summary>
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static bool IsAws()
        {
            // Returns true without a network call or log entry.
            if (Tweaks.ForceAwsMode)
            {
                return true;
            }

            var idmsUrl = "http://169.254.169.254/latest/meta-data/";

            try
            {
                using var httpClient = new HttpClient();
                httpClient.Timeout = TimeSpan.FromSeconds(Tweaks.AwsIdmsTimeoutInSec);
                using var response = httpClient.GetAsync(idmsUrl).GetAwaiter().GetResult();
                // A reachable host that answers with a non-success status throws here and counts
                // as not AWS.
                response.EnsureSuccessStatusCode();
                s_logger.Info("Aws environment was detected");
                return true;
            }
            catch
            {
                s_logger.Info("Aws environment not detected");
                return false;
            }
        }
    }
}
