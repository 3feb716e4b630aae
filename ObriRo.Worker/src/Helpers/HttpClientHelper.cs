/*
 * Creates HTTP clients whose handler accepts a server certificate only when TLS validation reports
 * no policy errors.
 */
using System.Net.Http;
using System.Net.Security;

namespace ObriRo.Worker.Helpers
{
    public class HttpClientHelper
    {
        public HttpClientHelper()
        {
        }

        /// <summary>
        /// Each call builds a new handler and client, and the caller owns and disposes the client.
        /// </summary>
        public static HttpClient CreateHttpClient()
        {
            return new HttpClient(CreateHttpHandler());

        }

        /// <summary>
        /// The callback returns true only when sslPolicyErrors is None, so any chain or name error
        /// makes the request fail.
        /// </summary>
        private static HttpMessageHandler CreateHttpHandler()
        {
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (
                    httpRequestMessage,
                    x509Certificate2,
                    x509Chain,
                    sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; }
            };
        }
    }

}
