/*
 * Fetches the current virtual machine's instance metadata as a raw JSON string. It does this with
 * a blocking HTTP GET to the metadata service, using a fixed API version.
 */
namespace ObriRo.Accessors.Azure
{
    using System.Diagnostics.CodeAnalysis;
    using System.Net.Http;

    /// <summary>
    /// The metadata service accessor.
    /// Queries the instance metadata service and returns the raw response.
    /// </summary>
    public class AzureMetadataAccessor : IAzureMetadataAccessor
    {
        /// <inheritdoc />
        [ExcludeFromCodeCoverage]
        public string GetCurrentVmMetadata()
        {
            string url = "http://169.254.169.254/metadata/instance";
            string apiVersion = "2021-02-01";

            using var client = new HttpClient();
            // The instance metadata service rejects requests that lack this header.
            client.DefaultRequestHeaders.Add("Metadata", "true");

            string fullUrl = $"{url}?api-version={apiVersion}&format=json";

            var response = client.GetAsync(fullUrl).GetAwaiter().GetResult();
            // A non-success status throws HttpRequestException instead of returning the error
            // body.
            response.EnsureSuccessStatusCode();

            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }

    }
}
