using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace ObriRo.Utilities
{
    /// <summary>
    /// Protects data with ASP.NET Core Data Protection set up the same way as on the appliance
    /// (the Worker's EncryptionUtils.CreateDataProtector): the key ring is kept in the secrets
    /// directory, its keys are protected with the certificate, and the purpose is
    /// "EncryptSensitiveData". Once the certificate and the key ring files are on the appliance,
    /// it can unprotect what is protected here.
    /// </summary>
    public static class AspNetCoreDataProtectionHelper
    {
        private const string c_encryptorPurposeString = "EncryptSensitiveData";

        /// <summary>
        /// The first call on an empty secrets directory creates it and writes a new key there.
        /// </summary>
        public static byte[] Protect(X509Certificate2 certificate, string secretsDirectory, byte[] data)
        {
            var serviceCollection = new ServiceCollection();

            serviceCollection.AddDataProtection()
                .ProtectKeysWithCertificate(certificate)
                .PersistKeysToFileSystem(new DirectoryInfo(secretsDirectory))
                .SetDefaultKeyLifetime(DateTime.Parse(certificate.GetExpirationDateString()) - DateTime.Now);

            using (var services = serviceCollection.BuildServiceProvider())
            {
                var dataProtectionProvider = services.GetService<IDataProtectionProvider>();

                if (dataProtectionProvider == null)
                {
                    throw new Exception("Failed to initialize IDataProtectionProvider");
                }

                return dataProtectionProvider.CreateProtector(c_encryptorPurposeString).Protect(data);
            }
        }
    }
}
