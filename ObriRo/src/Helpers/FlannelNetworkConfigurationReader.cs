using Newtonsoft.Json.Linq;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Helper class to read properties of flannel configuration
    /// </summary>
    public static class FlannelNetworkConfigurationReader
    {
        /// <summary>
        /// Retrieve the IP address range from flannel configuration
        /// </summary>
        /// <param name="configuration">flannel configuration string</param>
        /// <returns>IP address range</returns>
        public static string GetIPAddressRangeString(string configuration)
        {
            var flannelConfigurationJson = JObject.Parse(configuration);
            // A missing "Network" key makes the indexer return null, and the call then throws.
            var ipAddressRangeString = flannelConfigurationJson["Network"].Value<string>();

            return ipAddressRangeString;
        }
    }
}
