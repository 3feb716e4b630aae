/*
 * Gets a bearer token for the local realm by sending a signed JWT client request. The client id
 * and private key are read from files on the appliance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Ixdavan.Infrastructure.Utils.Threading;
using Ixdavan.ZkeycloakSdk.JwtBearer;
using Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Entities;
using ObriRo.Worker.Helpers;

namespace ObriRo.Worker.Keycloak
{
    internal class KeycloakClient
    {
        /// <summary>
        /// Blocks on the async token request, which has a 10-second timeout. The result is prefixed
        /// with "Bearer " so it can go straight into an Authorization header.
        /// </summary>
        public static string GetToken()
        {
            using HttpClient httpClient = HttpClientHelper.CreateHttpClient();
            ZkeycloakToken tokenResource = AsyncHelper.RunSync(async () => await new ZkeycloakTokenRequest()
                .WithHttpClient(httpClient)
                .WithTimeout(TimeSpan.FromSeconds(10))
                .WithIxdavanRealmToken("https://localhost/auth", null)
                .WithSignedJwtClient(new ZApplianceClientRepository(), null)
                .ReceiveAsync());

            return "Bearer " + tokenResource.AccessToken;
        }
    }

    /// <summary>
    /// Supplies service account settings to the token request, and it loads the client id and
    /// private key lazily.
    /// </summary>
    public class ZApplianceClientRepository : Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Repositories.IServiceAccountConfigurationsReadRepository
    {
        private string m_clientID;
        private string m_privateKey;

        public ZApplianceClientRepository()
        {
            m_clientID = null;
            m_privateKey = null;
        }

        /// <summary>
        /// Each secret is read only while its cached value is null or empty, so a failed read is
        /// tried again on the next call and a successful one is reused. A clientId argument takes
        /// priority over the cached id.
        /// </summary>
        public Task<ServiceAccountConfiguration> GetAsync(string zkeycloakUrl, string clientId = null)
        {
            if (String.IsNullOrEmpty(m_clientID))
            {
                m_clientID = ReadKeycloakFile(@"/var/data/ixdavan/zkeycloak/secrets/ixdavan-domain-cli-client-id");
            }
            if (String.IsNullOrEmpty(m_privateKey))
            {
                m_privateKey = ReadKeycloakFile(@"/var/data/ixdavan/zkeycloak/secrets/ixdavan-domain-cli-private-key.pem");
            }

            return Task.FromResult<ServiceAccountConfiguration>(new ServiceAccountConfiguration(zkeycloakUrl, clientId ?? m_clientID, m_privateKey, "dummyKey"));
        }

        /// <summary>
        /// A missing or zero-length file throws instead of returning empty text, because the secret
        /// may not have been written yet.
        /// </summary>
        private static string ReadKeycloakFile(string filepath)
        {
            FileInfo fileInfo = new FileInfo(filepath);

            if (!fileInfo.Exists || fileInfo.Length == 0)
            {
                throw new Exception("keycloak file " + filepath + " is not ready yet. try again later");
            }

            return File.ReadAllText(filepath);
        }
    }
}
