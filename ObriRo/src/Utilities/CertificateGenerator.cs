using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObriRo.Utilities
{
    public static class CertificateGenerator
    {
        private const int c_keySizeInBits = 2048;
        private const int c_validityInYears = 10;

        /// <summary>
        /// A self-signed RSA certificate for the host name (an IP address or a DNS name), with an
        /// exportable private key. Its expiry also sets the lifetime of the data protection keys
        /// protected with it.
        /// </summary>
        public static X509Certificate2 GenerateSelfSignedCertificate(string hostName)
        {
            using (RSA rsa = RSA.Create(c_keySizeInBits))
            {
                var request = new CertificateRequest($"CN={hostName}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

                var subjectAlternativeNames = new SubjectAlternativeNameBuilder();
                if (IPAddress.TryParse(hostName, out IPAddress ipAddress))
                {
                    subjectAlternativeNames.AddIpAddress(ipAddress);
                }
                else
                {
                    subjectAlternativeNames.AddDnsName(hostName);
                }
                request.CertificateExtensions.Add(subjectAlternativeNames.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment, false));

                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(c_validityInYears)))
                {
                    // Reloading from PFX gives a certificate whose private key can be exported again.
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                }
            }
        }
    }
}
