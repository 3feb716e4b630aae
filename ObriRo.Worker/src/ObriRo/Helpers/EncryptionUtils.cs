/*
 * Builds an ASP.NET Core Data Protection protector. Its key ring is stored in a secrets directory
 * and encrypted with a certificate loaded from a PFX file. The fixed data directory is tried
 * first. Each call configures and builds a fresh service collection. The returned protector uses a
 * fixed purpose string, so data only unprotects with that same purpose and key ring.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ObriRo.Utilities;

namespace ObriRo.Helpers
{
    public class EncryptionUtils
    {
        private const string c_defaultZenritoDataDirectoryPath = "/var/data/ixdavan/zvr/zvm/";
        private const string c_defaultSecretsDirectoryName = "Secrets";
        private const string c_defaultCertificatesDirectoryName = "certs";
        private const string c_defaultCertificateFilename = "data_protector_certificate.pfx";
        private const string c_defaultCertificatePassword = "<certificate-password>";
        private const string c_defaultEncryptorPurposeString = "EncryptSensitiveData";
        // The shortest key lifetime that Data Protection accepts.
        private static readonly TimeSpan s_minimumKeyLifetime = TimeSpan.FromDays(7);

        public static IDataProtector CreateDataProtector()
        {
            string certificateFilePath = LinuxPath.Combine(
                c_defaultZenritoDataDirectoryPath,
                c_defaultCertificatesDirectoryName,
                c_defaultCertificateFilename);

            var baseDirectory = AppContext.BaseDirectory;
            string fallbackCertificateFilePath = LinuxPath.Combine(
                baseDirectory,
                c_defaultCertificatesDirectoryName,
                c_defaultCertificateFilename);

            string secretsDirectoryPath = LinuxPath.Combine(
                c_defaultZenritoDataDirectoryPath,
                c_defaultSecretsDirectoryName);

            // The certificate and the secrets directory switch to the base-directory paths
            // together, so the keys stay with the certificate that protects them. If neither
            // certificate exists, the primary path is kept, and reading it below throws.
            if (!File.Exists(certificateFilePath) && File.Exists(fallbackCertificateFilePath))
            {
                certificateFilePath = fallbackCertificateFilePath;
                secretsDirectoryPath = LinuxPath.Combine(baseDirectory, c_defaultSecretsDirectoryName);
            }

            X509Certificate2 certificate = GetCertificateFromFile(certificateFilePath, c_defaultCertificatePassword);
            DirectoryInfo secretsDirectory = new DirectoryInfo(secretsDirectoryPath);

            var serviceCollection = new ServiceCollection();
            // Keys live until the certificate expires, but never less than the minimum, so a certificate
            // that has expired or expires within a week still opens the key ring.
            TimeSpan keyLifetime = DateTime.Parse(certificate.GetExpirationDateString()) - DateTime.Now;

            // Worked example: a certificate expiring in 30 days gives about a 30-day lifetime, and
            // one that expired 2 days ago gives a negative span, which is replaced by 7 days.
            // GetExpirationDateString returns local time, which matches DateTime.Now.
            serviceCollection.AddDataProtection()
                .ProtectKeysWithCertificate(certificate)
                .PersistKeysToFileSystem(secretsDirectory)
                .SetDefaultKeyLifetime(keyLifetime < s_minimumKeyLifetime ? s_minimumKeyLifetime : keyLifetime);

            var services = serviceCollection.BuildServiceProvider();

            // GetService returns null rather than throwing when the type is not registered, hence
            // the explicit check.
            var dataProtectionProvider = services.GetService<IDataProtectionProvider>();

            if (dataProtectionProvider == null)
            {
                throw new Exception("Failed to initialize IDataProtectionProvider");
            }

            // Data protected with a different purpose string cannot be unprotected by this
            // protector.
            return dataProtectionProvider.CreateProtector(c_defaultEncryptorPurposeString);
        }

        /// <summary>
        /// Loads a PFX from its raw bytes with the given password. A missing file or a wrong
        /// password throws to the caller.
        /// </summary>
        public static X509Certificate2 GetCertificateFromFile(string filePath, string password)
        {
            return new X509Certificate2(File.ReadAllBytes(filePath), password);
        }
    }
}
