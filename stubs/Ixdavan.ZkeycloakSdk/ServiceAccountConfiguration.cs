// Stand-in for Ixdavan.ZkeycloakSdk (the maker's Keycloak client library, not to be had here): only the members ObriRo calls.
using System.Threading.Tasks;

namespace Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Entities
{
    /// <summary>
    /// A Keycloak service account: the client that signs its JWT client assertions with its private key.
    /// </summary>
    public class ServiceAccountConfiguration
    {
        public ServiceAccountConfiguration(string zkeycloakUrl, string clientId, string privateKeyPem, string keyId)
        {
            ZkeycloakUrl = zkeycloakUrl;
            ClientId = clientId;
            PrivateKeyPem = privateKeyPem;
            KeyId = keyId;
        }

        public string ZkeycloakUrl { get; }
        public string ClientId { get; }
        public string PrivateKeyPem { get; }
        public string KeyId { get; }
    }

    public class ZkeycloakToken
    {
        public string AccessToken { get; set; }
    }
}

namespace Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Repositories
{
    using Ixdavan.ZkeycloakSdk.JwtBearer.Abstractions.Entities;

    public interface IServiceAccountConfigurationsReadRepository
    {
        Task<ServiceAccountConfiguration> GetAsync(string zkeycloakUrl, string clientId = null);
    }
}
