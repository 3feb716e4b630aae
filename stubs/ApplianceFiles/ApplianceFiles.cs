// Stand-in for what the appliance's installer leaves on disk under /var/data/ixdavan/zvr/zvm/: the data-protection
// certificate and key ring, Secrets/db.dat (the database encryption key) and storage/storage_properties.xml, made
// with the same ASP.NET Core Data Protection setup as ObriRo.Helpers.EncryptionUtils.CreateDataProtector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace ApplianceFiles
{
    public static class ApplianceSetup
    {
        private const string c_defaultRoot = "/var/data/ixdavan/zvr/zvm/";
        // The password EncryptionUtils passes to the PFX loader.
        private const string c_certificatePassword = "<certificate-password>";
        private const string c_purpose = "EncryptSensitiveData";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i].TrimStart('-')] = args[i + 1];
            }
            if (args.Length % 2 != 0 || !options.ContainsKey("server") || !options.ContainsKey("database") ||
                !options.ContainsKey("user") || !options.ContainsKey("password"))
            {
                Console.Error.WriteLine("Usage: ApplianceFiles [--root <dir>] --server <host> --database <name> --user <name> --password <password> [--key <db encryption key>]");
                return 2;
            }

            byte[] key = options.TryGetValue("key", out string keyText) ? Encoding.UTF8.GetBytes(keyText) : RandomNumberGenerator.GetBytes(32);
            string root = options.GetValueOrDefault("root", c_defaultRoot);
            Write(root, options["server"], options["database"], options["user"], options["password"], key);
            Console.WriteLine($"Wrote certs/, Secrets/ and storage/ under {Path.GetFullPath(root)}");
            Console.WriteLine($"SHA-256 of the database encryption key: {Convert.ToHexString(SHA256.HashData(key))}");
            return 0;
        }

        /// <summary>
        /// The certificate is valid for ten years, or until notAfter where given.
        /// </summary>
        public static void Write(string root, string server, string database, string user, string password, byte[] key, DateTimeOffset? notAfter = null)
        {
            string secrets = Directory.CreateDirectory(Path.Combine(root, "Secrets")).FullName;
            Directory.CreateDirectory(Path.Combine(root, "certs"));
            Directory.CreateDirectory(Path.Combine(root, "storage"));

            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=data-protector", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), notAfter ?? DateTimeOffset.Now.AddYears(10));
            byte[] pfx = created.Export(X509ContentType.Pfx, c_certificatePassword);
            File.WriteAllBytes(Path.Combine(root, "certs", "data_protector_certificate.pfx"), pfx);

            // A key ring left by an earlier run is protected with the certificate just replaced.
            foreach (string oldKey in Directory.GetFiles(secrets, "key-*.xml"))
            {
                File.Delete(oldKey);
            }

            X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(pfx, c_certificatePassword);
            var serviceCollection = new ServiceCollection();
            serviceCollection.AddDataProtection()
                .ProtectKeysWithCertificate(certificate)
                .PersistKeysToFileSystem(new DirectoryInfo(secrets))
                .SetDefaultKeyLifetime(TimeSpan.FromDays(Math.Max(7, (certificate.NotAfter - DateTime.Now).TotalDays)));
            IDataProtector protector = serviceCollection.BuildServiceProvider()
                .GetRequiredService<IDataProtectionProvider>()
                .CreateProtector(c_purpose);

            File.WriteAllBytes(Path.Combine(secrets, "db.dat"), protector.Protect(key));

            new XElement("StorageProperties",
                new XElement("Provider", "SqlServer"),
                new XElement("ServerHostAddress", server),
                new XElement("DatabaseName", database),
                new XElement("UserName", user),
                new XElement("EncryptedPassword", Convert.ToBase64String(protector.Protect(Encoding.Unicode.GetBytes(password)))))
                .Save(Path.Combine(root, "storage", "storage_properties.xml"));
        }
    }
}
