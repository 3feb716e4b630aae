using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using NLog;
using ObriRo.Exceptions;
using ObriRo.Helpers;
using ObriRo.Utilities;

namespace ObriRo.Accessors
{
    /// <summary>
    /// Reads the Windows ZVM installation. The installation folder is the folder of the executable
    /// that the IxdavanZvm service is registered with (HKLM\SYSTEM\CurrentControlSet\Services\IxdavanZvm,
    /// ImagePath). Inside it the files keep the ZVM directory structure that ZenritoRemoteAccessor
    /// writes on the appliance (certs, gui, ExportedSettings, Secrets, shared, storage), while the
    /// transmitter config and supported_updates.txt lie beside the service executable, as they lie
    /// beside the service in the appliance's container. Secrets are kept protected with DPAPI
    /// (LocalMachine scope) and are returned unprotected.
    /// </summary>
    public class ZvmLocalAccessor : IZvmLocalAccessor
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private const string c_zvmServiceRegistryKeyPath = @"SYSTEM\CurrentControlSet\Services\IxdavanZvm";
        private const string c_serviceImagePathValueName = "ImagePath";

        private const string c_certificatesDirectoryName = "certs";
        private const string c_exportedSettingsDirectoryName = "ExportedSettings";
        private const string c_guiDirectoryName = "gui";
        private const string c_secretsDirectoryName = "Secrets";
        private const string c_sharedDirectoryName = "shared";
        private const string c_storageDirectoryName = "storage";

        private const string c_zvmCertificateFileName = "zvm.pfx";
        private const string c_zsspCertificateFileName = "zvmPortalHttpsCert.pfx";
        private const string c_dbDatFileName = "db.dat";
        private const string c_sharedSecretFileName = "protected.dat";
        private const string c_storagePropertiesFileName = "storage_properties.xml";
        private const string c_guiTweaksFileName = "GuiTweaks.txt";
        private const string c_guiTweaksDefinitionsFileName = "tweaksdefs.json";
        private const string c_transmitterConfigFileName = "Ixdavan.Zvm.Services.Transmitter.dll.config";
        private const string c_supportedUpdatesFileName = "supported_updates.txt";

        public ZvmLocalAccessor()
        {
        }

        /// <summary>
        /// Reads the file version of the ZVM service executable. A missing service registration
        /// throws RegistryKeyNotFoundException, a missing executable FileNotFoundException and an
        /// executable without a version FileHasNoVersionException; a registry access denial comes
        /// through as SecurityException. A version text that does not parse gives null.
        /// </summary>
        public Version GetZvmVersion()
        {
            string serviceExecutablePath = GetZvmServiceExecutablePath();
            if (!File.Exists(serviceExecutablePath))
            {
                throw new FileNotFoundException("The ZVM service executable file was not found", serviceExecutablePath);
            }

            string fileVersion = FileVersionInfo.GetVersionInfo(serviceExecutablePath).FileVersion;
            if (string.IsNullOrWhiteSpace(fileVersion))
            {
                throw new FileHasNoVersionException();
            }

            if (!Version.TryParse(fileVersion, out Version version))
            {
                s_logger.Error($"Failed to parse the ZVM service version '{fileVersion}' of {serviceExecutablePath}");
                return null;
            }

            s_logger.Info($"ZVM service version: {version}");
            return version;
        }

        /// <summary>
        /// The file holds the Base64 text of the protected secret.
        /// </summary>
        public byte[] ReadSharedSecret()
        {
            string protectedBase64SharedSecret = File.ReadAllText(GetInstallationFilePath(c_sharedDirectoryName, c_sharedSecretFileName));
            return DpapiHelper.Unprotect(Convert.FromBase64String(protectedBase64SharedSecret.Trim()));
        }

        public byte[] ReadDatabaseEncryptionKey()
        {
            byte[] protectedDatabaseEncryptionKey = File.ReadAllBytes(GetInstallationFilePath(c_secretsDirectoryName, c_dbDatFileName));
            return DpapiHelper.Unprotect(protectedDatabaseEncryptionKey);
        }

        public byte[] ReadZvmCertificateBytes()
        {
            return File.ReadAllBytes(GetInstallationFilePath(c_certificatesDirectoryName, c_zvmCertificateFileName));
        }

        public byte[] ReadZsspCertificateBytes()
        {
            return File.ReadAllBytes(GetInstallationFilePath(c_certificatesDirectoryName, c_zsspCertificateFileName));
        }

        /// <summary>
        /// Read from the disk on every call.
        /// </summary>
        public string ReadStoragePropertiesXml()
        {
            return File.ReadAllText(GetInstallationFilePath(c_storageDirectoryName, c_storagePropertiesFileName));
        }

        public string ReadDatabasePassword()
        {
            return ReadDatabasePassword(ReadStoragePropertiesXml());
        }

        public string ReadGuiTweaks()
        {
            return File.ReadAllText(GetInstallationFilePath(c_guiTweaksFileName));
        }

        public string ReadGuiTweaksDefinitions()
        {
            return File.ReadAllText(GetInstallationFilePath(c_guiDirectoryName, c_guiTweaksDefinitionsFileName));
        }

        /// <summary>
        /// Returns the full paths of the exported VPG settings files; none when the folder does not
        /// exist.
        /// </summary>
        public List<string> ListExportedVpgSettingsFiles()
        {
            string exportedSettingsDirectoryPath = GetInstallationFilePath(c_exportedSettingsDirectoryName);
            if (!Directory.Exists(exportedSettingsDirectoryPath))
            {
                s_logger.Info($"No exported VPG settings folder at {exportedSettingsDirectoryPath}");
                return new List<string>();
            }

            return Directory.GetFiles(exportedSettingsDirectoryPath).ToList();
        }

        public string ReadTransmitterConfigXml()
        {
            return File.ReadAllText(GetInstallationFilePath(c_transmitterConfigFileName));
        }

        public string ReadSupportedUpdates()
        {
            return File.ReadAllText(GetInstallationFilePath(c_supportedUpdatesFileName));
        }

        /// <summary>
        /// A new accessor for the database that storage_properties.xml names, built on every call:
        /// LocalDbAccessor for LocalDB, ExternalDbAccessor for SQL Server.
        /// </summary>
        public IDbAccessor GetDatabaseAccessor()
        {
            string storagePropertiesXml = ReadStoragePropertiesXml();
            string serverHostAddress = StoragePropertiesHelper.GetServerHostAddress(storagePropertiesXml);
            string databaseName = StoragePropertiesHelper.GetDatabaseName(storagePropertiesXml);
            string userName = StoragePropertiesHelper.GetUserName(storagePropertiesXml);
            string password = ReadDatabasePassword(storagePropertiesXml);

            if (StoragePropertiesHelper.IsLocalDB(storagePropertiesXml))
            {
                return new LocalDbAccessor(serverHostAddress, databaseName, userName, password);
            }

            return new ExternalDbAccessor(serverHostAddress, databaseName, userName, password);
        }

        public (Version version, string branch) GetZvmVersionInformation()
        {
            return GetDatabaseAccessor().GetZvmVersionInformation();
        }

        /// <summary>
        /// The password is stored protected in the database and is unprotected here as UTF-16, the
        /// encoding the installation uses for the database password.
        /// </summary>
        public VCenterConnectionSettings ReadVCenterConnectionSettings()
        {
            VCenterConnectionSettings vCenterConnectionSettings = GetDatabaseAccessor().GetVCenterConnectionSettings();
            vCenterConnectionSettings.DecryptedPassword = Encoding.Unicode.GetString(DpapiHelper.Unprotect(vCenterConnectionSettings.EncryptedPassword));
            return vCenterConnectionSettings;
        }

        public bool IsLocalDb()
        {
            return StoragePropertiesHelper.IsLocalDB(ReadStoragePropertiesXml());
        }

        public Guid? GetSiteId()
        {
            return GetDatabaseAccessor().GetSiteId();
        }

        public string GetBucketName()
        {
            return GetDatabaseAccessor().GetBucketName();
        }

        /// <summary>
        /// EncryptedPassword is the Base64 of the password protected as UTF-16, the same encoding
        /// ZenritoRemoteAccessor.WriteStorageProperties uses on the appliance.
        /// </summary>
        private static string ReadDatabasePassword(string storagePropertiesXml)
        {
            byte[] protectedPassword = Convert.FromBase64String(StoragePropertiesHelper.GetEncryptedPassword(storagePropertiesXml));
            return Encoding.Unicode.GetString(DpapiHelper.Unprotect(protectedPassword));
        }

        private static string GetInstallationFilePath(params string[] relativePathParts)
        {
            string installationDirectoryPath = Path.GetDirectoryName(GetZvmServiceExecutablePath());
            return Path.Combine(new[] { installationDirectoryPath }.Concat(relativePathParts).ToArray());
        }

        /// <summary>
        /// ImagePath may be quoted and may carry arguments after the closing quote; environment
        /// variables in it are expanded by the registry read.
        /// </summary>
        private static string GetZvmServiceExecutablePath()
        {
            using RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(c_zvmServiceRegistryKeyPath);
            if (serviceKey == null)
            {
                throw new RegistryKeyNotFoundException($@"Registry key HKEY_LOCAL_MACHINE\{c_zvmServiceRegistryKeyPath} was not found");
            }

            string imagePath = (serviceKey.GetValue(c_serviceImagePathValueName) as string)?.Trim();
            if (string.IsNullOrEmpty(imagePath))
            {
                throw new RegistryKeyNotFoundException($@"Registry value {c_serviceImagePathValueName} of HKEY_LOCAL_MACHINE\{c_zvmServiceRegistryKeyPath} was not found");
            }

            if (imagePath.StartsWith('"'))
            {
                int closingQuoteIndex = imagePath.IndexOf('"', 1);
                imagePath = closingQuoteIndex > 0 ? imagePath.Substring(1, closingQuoteIndex - 1) : imagePath.Substring(1);
            }

            return imagePath;
        }
    }
}
