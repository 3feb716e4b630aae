/*
 * Calls a REST API on localhost over HTTPS. It can list VRAs, pick out the installed ones, post an
 * upgrade request, and run the Azure or AWS pre-upgrade validations. Every call goes through
 * SendRequest. SendRequest checks that the method, body and media type fit together, then creates
 * a fresh HttpClient and sets the token as the Authorization header. It blocks until the response
 * arrives and returns the body text. Any status other than 200 throws.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using ObriRo.Worker.Helpers;
using ObriRo.Worker.ZvmRestApi.DataContracts;

namespace ObriRo.Worker.ZvmRestApi
{
    static class ZvmRestApiHelper
    {
        private const string GetVrasUrl = "https://localhost/v1/vras";
        private const string UpgradeVrasUrl = "https://localhost/v1/vras/upgrade";

        private const string AzurePreUpgradeValidationsUrl = "https://localhost/management/api/configuration/v1/settings/RunAzurePreUpgradeValidations";
        private const string AwsPreUpgradeValidationsUrl = "https://localhost/management/api/configuration/v1/settings/RunAwsPreUpgradeValidations";

        public const string JsonMediaType = "application/json";

        /// <summary>
        /// Returns null when the list itself deserializes to null, for example a body of "null".
        /// Otherwise it keeps only Installed entries with a link identifier. For example, three
        /// VRAs where one is Installed with an identifier give a one-element list.
        /// </summary>
        public static List<string> GetInstalledVRAsIdentifiers(string token)
        {
            List<VraApi>? vras = GetAllVRAs(token);

            if (vras == null)
            {
                return null;
            }

            List<string> installedVRAsIdentifiers = new();

            foreach (var vra in vras)
            {
                if (vra.Status == VraStatusApi.Installed && vra.Link != null && vra.Link.Identifier != null)
                {
                    installedVRAsIdentifiers.Add(vra.Link.Identifier);
                }
            }

            return installedVRAsIdentifiers;
        }

        /// <summary>
        /// No filtering is done here; entries whose Status or Link is null are returned as they
        /// are.
        /// </summary>
        public static List<VraApi> GetAllVRAs(string token)
        {
            string responseJson = SendRequest(HttpMethod.Get, GetVrasUrl, null, null, token);

            return JsonConvert.DeserializeObject<List<VraApi>>(responseJson);
        }

        public static string UpgradeVra(string token, List<string> vraIdentifiers)
        {
            // A null list throws here, before any request is sent.
            string messageBody = JsonConvert.SerializeObject(new UpgradeVrasDataApi { VraIdentifiers = vraIdentifiers.ToArray() });
            return SendRequest(HttpMethod.Post, UpgradeVrasUrl, messageBody, JsonMediaType, token);
        }

        /// <summary>
        /// The body text is returned as it is; the Azure manager treats an empty body as a passed
        /// validation.
        /// </summary>
        public static string RunAzurePreUpgradeValidations(string token)
        {
            return SendRequest(HttpMethod.Get, AzurePreUpgradeValidationsUrl, null, null, token);
        }

        /// <summary>
        /// The body text is returned as it is; the AWS manager treats an empty body as a passed
        /// validation.
        /// </summary>
        public static string RunAwsPreUpgradeValidations(string token)
        {
            return SendRequest(HttpMethod.Get, AwsPreUpgradeValidationsUrl, null, null, token);
        }

        private static string SendRequest(HttpMethod httpMethod, string url, string requestBody, string mediaType, string token)
        {
            // GET must carry no body. POST must have a non-null body, though an empty one is
            // allowed, and a media type. Other methods pass these checks and are sent without
            // content.
            if (httpMethod == HttpMethod.Get && !string.IsNullOrEmpty(requestBody))
            {
                throw new ArgumentException("requestBody must be null or empty when httpMethod is set to HttpMethod.Get", nameof(requestBody));
            }

            if (httpMethod == HttpMethod.Post && requestBody == null)
            {
                throw new ArgumentException("requestBody cannot be null when httpMethod is set to HttpMethod.Post", nameof(requestBody));
            }

            if (httpMethod == HttpMethod.Post && mediaType == null)
            {
                throw new ArgumentException("mediaType cannot be null when httpMethod is set to HttpMethod.Post", nameof(mediaType));
            }

            // A new client is created for each request and disposed when the request ends.
            using (HttpClient httpClient = HttpClientHelper.CreateHttpClient())
            {
                var httpRequestMessage = new HttpRequestMessage();
                httpRequestMessage.RequestUri = new Uri(url);
                httpRequestMessage.Method = httpMethod;
                // The token is sent exactly as given, with no scheme prefix added.
                httpRequestMessage.Headers.Add("Authorization", token);

                if (httpMethod == HttpMethod.Post)
                {
                    httpRequestMessage.Content = new StringContent(requestBody, Encoding.UTF8, mediaType);
                }

                // The async send is blocked on synchronously, so the calling thread waits for the
                // full response.
                HttpResponseMessage httpResponse = httpClient.SendAsync(httpRequestMessage).GetAwaiter().GetResult();

                // Only exactly 200 is accepted; other success codes such as 201 or 204 also throw.
                if (httpResponse.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception($"HTTP request failed, status code {httpResponse.StatusCode}, url: {url}");
                }

                return httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
