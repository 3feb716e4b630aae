// Stand-in for the appliance's HTTPS services (Keycloak, the ZVM REST API, vCenter's /sdk): the setup
// that the appliance's installation does, the Keycloak client the Worker signs in as and the TLS
// certificate of https://localhost, and its undoing.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ApplianceHttpsStandIn
{
    public static class StandInSetup
    {
        public const string c_secretsDirectory = "/var/data/ixdavan/zkeycloak/secrets";
        public const string c_clientIdFile = c_secretsDirectory + "/ixdavan-domain-cli-client-id";
        public const string c_privateKeyFile = c_secretsDirectory + "/ixdavan-domain-cli-private-key.pem";
        private const string c_clientId = "ixdavan-domain-cli";
        private const string c_certificateSubject = "CN=localhost, OU=ObriRo appliance stand-in";

        /// <summary>
        /// The stand-in's own files: the public key registered with the token endpoint and the TLS
        /// certificate with its key.
        /// </summary>
        public static string StateDirectory { get; } = Path.Combine(AppContext.BaseDirectory, "standin-state");
        public static string RegisteredClientIdFile { get; } = Path.Combine(StateDirectory, "registered-client-id");
        public static string RegisteredPublicKeyFile { get; } = Path.Combine(StateDirectory, "registered-client-public-key.pem");
        public static string CertificateFile { get; } = Path.Combine(StateDirectory, "localhost.pfx");

        /// <summary>
        /// Writes the Keycloak client id and private key where the Worker reads them, registers the
        /// client's public key with the token endpoint, and creates the TLS certificate for localhost
        /// and trusts it in the current user's root store, which .NET's certificate validation on
        /// Linux trusts besides the system's OpenSSL store.
        /// </summary>
        public static void Run()
        {
            using RSA clientKey = RSA.Create(2048);
            Directory.CreateDirectory(c_secretsDirectory);
            File.WriteAllText(c_clientIdFile, c_clientId);
            File.WriteAllText(c_privateKeyFile, clientKey.ExportPkcs8PrivateKeyPem());

            Directory.CreateDirectory(StateDirectory);
            File.WriteAllText(RegisteredClientIdFile, c_clientId);
            File.WriteAllText(RegisteredPublicKeyFile, clientKey.ExportSubjectPublicKeyInfoPem());

            using RSA certificateKey = RSA.Create(2048);
            var request = new CertificateRequest(c_certificateSubject, certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var alternativeNames = new SubjectAlternativeNameBuilder();
            alternativeNames.AddDnsName("localhost");
            alternativeNames.AddIpAddress(IPAddress.Loopback);
            alternativeNames.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(alternativeNames.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllBytes(CertificateFile, certificate.Export(X509ContentType.Pfx));

            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            RemoveStandInCertificates(store);
            store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        }

        /// <summary>
        /// Deletes what Run wrote: the secrets files (and their folders up to /var/data once empty),
        /// the stand-in's own files and its trusted certificate.
        /// </summary>
        public static void Teardown()
        {
            File.Delete(c_clientIdFile);
            File.Delete(c_privateKeyFile);
            for (string directory = c_secretsDirectory; directory != "/var"; directory = Path.GetDirectoryName(directory))
            {
                if (!Directory.Exists(directory) || Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    break;
                }
                Directory.Delete(directory);
            }

            if (Directory.Exists(StateDirectory))
            {
                Directory.Delete(StateDirectory, true);
            }

            using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            RemoveStandInCertificates(store);
        }

        private static void RemoveStandInCertificates(X509Store store)
        {
            foreach (X509Certificate2 trusted in store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, c_certificateSubject, false))
            {
                store.Remove(trusted);
            }
        }
    }
}
