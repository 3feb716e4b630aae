// Stand-in for Ixdavan.ZkeycloakSdk (the maker's Keycloak client library, not to be had here): only the members ObriRo calls.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Entities;
using Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Repositories;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;

namespace Ixdavan.ZkeycloakSdk.JwtBearer
{
    /// <summary>
    /// Gets an access token from the ixdavan realm of Keycloak with the client-credentials grant,
    /// the client proving itself with a JWT signed by its private key (RFC 7523).
    /// </summary>
    public class ZkeycloakTokenRequest
    {
        private const string c_realmName = "ixdavan";
        private HttpClient m_httpClient = new HttpClient();
        private TimeSpan m_timeout = TimeSpan.FromSeconds(100);
        private string m_zkeycloakUrl;
        private string m_scope;
        private IServiceAccountConfigurationsReadRepository m_repository;
        private string m_clientId;

        public ZkeycloakTokenRequest WithHttpClient(HttpClient httpClient)
        {
            m_httpClient = httpClient;
            return this;
        }

        public ZkeycloakTokenRequest WithTimeout(TimeSpan timeout)
        {
            m_timeout = timeout;
            return this;
        }

        public ZkeycloakTokenRequest WithIxdavanRealmToken(string zkeycloakUrl, string scope)
        {
            m_zkeycloakUrl = zkeycloakUrl;
            m_scope = scope;
            return this;
        }

        public ZkeycloakTokenRequest WithSignedJwtClient(IServiceAccountConfigurationsReadRepository repository, string clientId)
        {
            m_repository = repository;
            m_clientId = clientId;
            return this;
        }

        public async Task<ZkeycloakToken> ReceiveAsync()
        {
            ServiceAccountConfiguration serviceAccount = await m_repository.GetAsync(m_zkeycloakUrl, m_clientId);
            string tokenEndpoint = $"{serviceAccount.ZkeycloakUrl.TrimEnd('/')}/realms/{c_realmName}/protocol/openid-connect/token";

            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(serviceAccount.PrivateKeyPem);
            string clientAssertion = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = serviceAccount.ClientId,
                Audience = tokenEndpoint,
                Claims = new Dictionary<string, object>
                {
                    [JwtRegisteredClaimNames.Sub] = serviceAccount.ClientId,
                    [JwtRegisteredClaimNames.Jti] = Guid.NewGuid().ToString()
                },
                Expires = DateTime.UtcNow.AddMinutes(1),
                SigningCredentials = new SigningCredentials(new RsaSecurityKey(rsa) { KeyId = serviceAccount.KeyId }, SecurityAlgorithms.RsaSha256)
            });

            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = serviceAccount.ClientId,
                ["client_assertion_type"] = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer",
                ["client_assertion"] = clientAssertion
            };
            if (m_scope != null)
            {
                form["scope"] = m_scope;
            }

            m_httpClient.Timeout = m_timeout;
            using HttpResponseMessage response = await m_httpClient.PostAsync(tokenEndpoint, new FormUrlEncodedContent(form));
            string responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Token request failed, status code {response.StatusCode}: {responseText}");
            }
            return new ZkeycloakToken { AccessToken = (string)JObject.Parse(responseText)["access_token"] };
        }
    }
}
