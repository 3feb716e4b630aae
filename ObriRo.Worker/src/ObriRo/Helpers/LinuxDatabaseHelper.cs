/*
 * Builds the database connection string from storage_properties.xml, read from the fixed data
 * directory or from a fallback under the application base directory. The password is stored
 * base64-encoded and protected; it is decrypted with the protector from EncryptionUtils. The host
 * name "zvm-db" is replaced by a real address: the IP of its single Kubernetes pod, or loopback
 * when Kubernetes is absent. Any failure along the way is rethrown as InvalidDataException.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using ObriRo.Utilities;
using ObriRo.Worker.Helpers;

namespace ObriRo.Helpers
{
    public class LinuxDatabaseHelper
    {
        private const string c_defaultStoragePropertiesFileName = "storage_properties.xml";
        private const string c_defaultStorageDirectoryName = "storage";
        private const string c_defaultZenritoDataDirectoryPath = "/var/data/ixdavan/zvr/zvm/";
        private const string c_localhostAddress = "127.0.0.1";
        private const string c_zvmInternalDatabaseContainerName = "zvm-db";
        private const string c_zenritoInternalDatabaseServerHostAddress = "zvm-db";
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Under Kubernetes, exactly one pod running the database container is required; zero or
        /// several throw. Without Kubernetes, the database is assumed to be on loopback.
        /// </summary>
        public static string GetInternalDatabaseHostAddress()
        {
            if (KubernetesHelper.IsKubernetesInstalled())
            {
                s_logger.Info("Kubernetes was detected");

                List<string> podNames = KubernetesHelper.GetPodNamesByContainerName(c_zvmInternalDatabaseContainerName);

                if (podNames.Count == 0)
                {
                    throw new Exception($"No pods using the {c_zvmInternalDatabaseContainerName} container were found");
                }
                if (podNames.Count > 1)
                {
                    throw new Exception($"Mutiple pods using the {c_zvmInternalDatabaseContainerName} container were found");
                }

                return KubernetesHelper.GetPodIpAddressByPodName(podNames[0]);
            }

            s_logger.Info("Kubernetes was not detected");
            return c_localhostAddress;
        }

        public static string GetConnectionString()
        {
            try
            {
                string storageProperties = ReadStoragePropertiesXml();
                string dbPassword = ReadDatabasePassword(storageProperties);

                string serverHostAddress = StoragePropertiesHelper.GetServerHostAddress(storageProperties);

                // Only the exact internal name is resolved. Any other host from the XML is used as
                // written.
                if (serverHostAddress == c_zenritoInternalDatabaseServerHostAddress)
                {
                    serverHostAddress = GetInternalDatabaseHostAddress();
                }

                string databaseName = StoragePropertiesHelper.GetDatabaseName(storageProperties);
                string userName = StoragePropertiesHelper.GetUserName(storageProperties);

                string connectionString = $"Server={serverHostAddress};Database={databaseName};User Id={userName};Password={dbPassword};";

                // The password is masked before logging. Because Replace is used, every occurrence
                // of the password text is masked, even one appearing elsewhere in the string; an
                // empty password has nothing to mask.
                s_logger.Info("connectionString: " + (dbPassword.Length == 0 ? connectionString : connectionString.Replace(dbPassword, "***")));

                return connectionString;
            }
            catch (Exception ex)
            {
                string message = "Failed to read storage properties";
                s_logger.Error(ex, message);
                throw new InvalidDataException(message + " " + ex.Message);
            }
        }

        private static string ReadStoragePropertiesXml()
        {
            string storagePropertiesFilePath = LinuxPath.Combine(
                c_defaultZenritoDataDirectoryPath,
                c_defaultStorageDirectoryName,
                c_defaultStoragePropertiesFileName);

            string fallbackStoragePropertiesFilePath = LinuxPath.Combine(
                AppContext.BaseDirectory,
                c_defaultStorageDirectoryName,
                c_defaultStoragePropertiesFileName);

            // The fallback is used only when the primary file is missing and the fallback exists.
            // Otherwise the primary path is read, and a missing file throws FileNotFoundException.
            if (!File.Exists(storagePropertiesFilePath) && File.Exists(fallbackStoragePropertiesFilePath))
            {
                storagePropertiesFilePath = fallbackStoragePropertiesFilePath;
            }

            return File.ReadAllText(storagePropertiesFilePath);
        }

        private static string ReadDatabasePassword(string storagePropertiesXml)
        {
            // The steps are base64 decode, then Unprotect, then UTF-16LE decode. Invalid base64
            // throws FormatException, and data from another key ring or purpose fails in
            // Unprotect. A new protector is built on every call.
            byte[] encryptedBytes = Convert.FromBase64String(StoragePropertiesHelper.GetEncryptedPassword(storagePropertiesXml));
            byte[] decryptedBytes = EncryptionUtils.CreateDataProtector().Unprotect(encryptedBytes);
            return Encoding.Unicode.GetString(decryptedBytes);
        }
    }
}
