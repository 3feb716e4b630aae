// Stand-in for the appliance's HTTPS services on https://localhost (port 443): the ixdavan realm's
// Keycloak token endpoint, the ZVM REST API calls the Worker makes, and vCenter's SOAP /sdk (VCenterSdk).
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace ApplianceHttpsStandIn
{
    public sealed class StandInServer : IAsyncDisposable
    {
        public const int c_port = 443;
        private const string c_tokenPath = "/auth/realms/ixdavan/protocol/openid-connect/token";
        private const string c_jwtBearerAssertionType = "urn:ietf:params:oauth:client-assertion-type:jwt-bearer";
        private static readonly TimeSpan s_tokenLifetime = TimeSpan.FromMinutes(5);

        private readonly StandInConfiguration m_configuration;
        private readonly string m_clientId;
        private readonly RsaSecurityKey m_clientPublicKey;
        private readonly ConcurrentDictionary<string, DateTime> m_issuedTokens = new ConcurrentDictionary<string, DateTime>();
        private readonly List<string[]> m_upgradeRequests = new List<string[]>();
        private WebApplication m_application;
        private ILogger m_logger;

        private StandInServer(StandInConfiguration configuration)
        {
            m_configuration = configuration;
            m_clientId = File.ReadAllText(StandInSetup.RegisteredClientIdFile);
            RSA publicKey = RSA.Create();
            publicKey.ImportFromPem(File.ReadAllText(StandInSetup.RegisteredPublicKeyFile));
            m_clientPublicKey = new RsaSecurityKey(publicKey);
        }

        /// <summary>
        /// The VRA identifiers of each upgrade request received, in order.
        /// </summary>
        public IReadOnlyList<string[]> UpgradeRequests
        {
            get
            {
                lock (m_upgradeRequests)
                {
                    return m_upgradeRequests.ToArray();
                }
            }
        }

        /// <summary>
        /// Listens on localhost:443 with the certificate made by StandInSetup.Run and serves the given
        /// configuration until stopped.
        /// </summary>
        public static async Task<StandInServer> StartAsync(StandInConfiguration configuration)
        {
            var server = new StandInServer(configuration);
            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12FromFile(StandInSetup.CertificateFile, null);

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(c_port, listen => listen.UseHttps(certificate)));
            builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
            WebApplication application = builder.Build();

            application.MapPost(c_tokenPath, server.IssueTokenAsync);
            application.MapGet("/v1/vras", (HttpRequest request) => server.IsAuthorized(request) ? Results.Json(configuration.Vras) : Results.Unauthorized());
            application.MapPost("/v1/vras/upgrade", (HttpRequest request, UpgradeVrasRequest body) => server.UpgradeVras(request, body));
            application.MapGet("/management/api/configuration/v1/settings/RunAzurePreUpgradeValidations",
                (HttpRequest request) => server.IsAuthorized(request) ? Results.Text(configuration.AzurePreUpgradeValidationFailures ?? "") : Results.Unauthorized());
            application.MapGet("/management/api/configuration/v1/settings/RunAwsPreUpgradeValidations",
                (HttpRequest request) => server.IsAuthorized(request) ? Results.Text(configuration.AwsPreUpgradeValidationFailures ?? "") : Results.Unauthorized());
            application.MapPost("/sdk", (HttpRequest request) => VCenterSdk.HandleAsync(request, configuration));

            server.m_application = application;
            server.m_logger = application.Services.GetRequiredService<ILoggerFactory>().CreateLogger("ApplianceHttpsStandIn");
            await application.StartAsync();
            server.m_logger.LogInformation("Listening on https://localhost:{Port}", c_port);
            return server;
        }

        public Task WaitForShutdownAsync()
        {
            return m_application.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await m_application.StopAsync();
            await m_application.DisposeAsync();
        }

        /// <summary>
        /// The client-credentials grant with a signed JWT client assertion (RFC 7523): the assertion
        /// names the registered client as issuer and subject, is addressed to this endpoint and
        /// verifies with the client's public key.
        /// </summary>
        private async Task<IResult> IssueTokenAsync(HttpRequest request)
        {
            if (!request.HasFormContentType)
            {
                return TokenError(StatusCodes.Status400BadRequest, "invalid_request", "form content expected");
            }
            IFormCollection form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials")
            {
                return TokenError(StatusCodes.Status400BadRequest, "unsupported_grant_type", "only client_credentials is supported");
            }
            if (form["client_assertion_type"] != c_jwtBearerAssertionType || string.IsNullOrEmpty(form["client_assertion"]))
            {
                return TokenError(StatusCodes.Status401Unauthorized, "invalid_client", "a jwt-bearer client assertion is required");
            }

            TokenValidationResult validation = await new JsonWebTokenHandler().ValidateTokenAsync(form["client_assertion"].ToString(), new TokenValidationParameters
            {
                ValidIssuer = m_clientId,
                ValidAudience = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}",
                IssuerSigningKey = m_clientPublicKey
            });
            string subject = validation.IsValid ? validation.ClaimsIdentity.FindFirst(JwtRegisteredClaimNames.Sub)?.Value : null;
            string clientId = form["client_id"];
            if (subject != m_clientId || (clientId != null && clientId != m_clientId))
            {
                return TokenError(StatusCodes.Status401Unauthorized, "invalid_client", validation.Exception?.Message ?? "unknown client");
            }

            string token = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            m_issuedTokens[token] = DateTime.UtcNow + s_tokenLifetime;
            m_logger.LogInformation("Issued an access token to client {ClientId}", m_clientId);
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = token,
                ["token_type"] = "Bearer",
                ["expires_in"] = (int)s_tokenLifetime.TotalSeconds
            });
        }

        private static IResult TokenError(int statusCode, string error, string description)
        {
            return Results.Json(new Dictionary<string, string> { ["error"] = error, ["error_description"] = description }, statusCode: statusCode);
        }

        private bool IsAuthorized(HttpRequest request)
        {
            string authorization = request.Headers.Authorization;
            return authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                && m_issuedTokens.TryGetValue(authorization.Substring("Bearer ".Length), out DateTime expires) && expires > DateTime.UtcNow;
        }

        private IResult UpgradeVras(HttpRequest request, UpgradeVrasRequest body)
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }
            if (body?.VraIdentifiers == null)
            {
                return Results.BadRequest("VraIdentifiers is required");
            }
            string[] unknown = body.VraIdentifiers.Where(identifier => !m_configuration.Vras.Any(vra => vra.Link?.Identifier == identifier)).ToArray();
            if (unknown.Length > 0)
            {
                return Results.BadRequest($"Unknown VRA identifiers: {string.Join(", ", unknown)}");
            }

            string taskIdentifier = Guid.NewGuid().ToString();
            lock (m_upgradeRequests)
            {
                m_upgradeRequests.Add(body.VraIdentifiers);
            }
            m_logger.LogInformation("Upgrade of VRAs [{VraIdentifiers}] requested, task {TaskIdentifier}", string.Join(", ", body.VraIdentifiers), taskIdentifier);
            return Results.Text(taskIdentifier);
        }

        public class UpgradeVrasRequest
        {
            public string[] VraIdentifiers { get; set; }
        }
    }
}
