using System.Net.Http;

namespace ObriRo.Worker.Helpers
{
    public class HttpClientHelper
    {
        public HttpClientHelper()
        {
        }

        public static HttpClient CreateHttpClient()
        {
            return new HttpClient(CreateHttpHandler());

        }

        private static HttpMessageHandler CreateHttpHandler()
        {
            return new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (
                    httpRequestMessage,
                    x509Certificate2,
                    x509Chain,
                    sslPolicyErrors) => { return true; }
            };
        }
    }

}
