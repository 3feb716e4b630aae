/*
 * Decides whether the process runs on Azure by querying the instance metadata endpoint once,
 * blocking the caller for up to five seconds. A forced-mode tweak skips the query and returns
 * true.
 */
using System;
using System.Net.Http;
using NLog;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Detector for cloud-init images
    /// </summary>
    public static class AzurePlatformDetector
    {
        /// <summary>
        /// Logger of this class
        /// </summary>
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public static bool IsAzure()
        {
            if (Tweaks.ForceAzureMode)
            {
                return true;
            }

            var idmsUrl = "http://169.254.169.254/metadata/instance?api-version=2018-02-01";

            try
            {
                using var httpClient = new HttpClient();
                // The Azure metadata service rejects requests that lack this header, so without it
                // detection would fail even on Azure.
                httpClient.DefaultRequestHeaders.Add("Metadata", "True");
                httpClient.Timeout = TimeSpan.FromSeconds(5);
                using var response = httpClient.GetAsync(idmsUrl).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                s_logger.Info("Azure environment was detected");
                return true;
            }
            catch
            {
                // Timeouts, connection errors and non-success statuses all end here.
                s_logger.Info("Azure environment not detected");
                return false;
            }
        }
    }
}
