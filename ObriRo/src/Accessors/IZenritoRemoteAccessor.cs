/*
 * Declares the remote-side operations: writing certificates, keys, secrets, tweaks and
 * configuration files; uploading, restoring and upgrading the database; reading versions, storage
 * properties and network files; running platform pre-upgrade checks; and controlling Kubernetes
 * and network interfaces. Most writers take raw bytes or text, and several checks return a bool or
 * a (Success, Error) pair instead of a plain value.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ObriRo.Accessors
{
    public interface IZenritoRemoteAccessor
    {
        void WriteDataProtectionFiles();

        void WriteZvmCertificate(byte[] certificateBytes);

        void WriteZsspCertificate(byte[] certificateBytes);

        string ReadFlannelNetworkConfiguration();

        string ReadGuiTweaksDefinitions();

        void WriteGuiTweaks(string tweaksFileContent);

        void WriteVpgSettingsFile(string filename, string settings);

        void WriteTransmitterConfigXml(string transmitterConfigXml);

        void WriteSupportedUpdates(string supportedUpdatesText);

        void WriteDatabaseEncryptionKey(byte[] databaseEncryptionKey);

        void WriteSharedSecret(byte[] sharedSecret);

        /// <summary>
        /// Takes the storage properties XML together with the database password, so both arrive in
        /// a single call.
        /// </summary>
        void WriteStorageProperties(string storagePropertiesXml, string databasePassword);

        bool IsDatabaseExists();

        void UploadDatabase(Stream databaseBackupFileStream);

        void RestoreDatabase(string databaseName, string targetDatabaseName);

        /// <summary>
        /// Takes the scripts as a List, so the caller's order is kept. It also takes the same
        /// isExternalDb flag that GetVersionInformationFromZvmDatabase and UpdateTweaksLenient
        /// take.
        /// </summary>
        void ExecuteUpgradeScripts(List<string> orderedUpgradeScripts, bool isExternalDb);

        Version GetZvmServiceVersion();

        Version GetZvmApplianceVersion();

        string ReadStorageProperties();

        string ReadResolvConf();

        bool RestartConfigurationService();

        void CopyFile(string filePath, string destinationPath);

        void AppendToFile(string filePath, string content);

        void WriteAllText(string filePath, string content);

        void MoveFile(string filePath, string destinationPath);

        void RestartNetworkInterface(string interfaceName);

        /// <summary>
        /// Each item pairs a script's file path with a stream for that file.
        /// </summary>
        void UploadUpgradeScripts(IEnumerable<(string FilePath, Stream FileStream)> upgradeScripts);

        byte[] GetPeerSitePublicKey(string hostAddress, int port);

        (Version version, string branch) GetVersionInformationFromZvmDatabase(bool isExternalDb);

        byte[] GetDatabaseEncryptionKeyHash();

        bool TestVCenterConnectivity(string hostAddress, string username, string password);

        void UpgradeVra();

        bool IsKeycloakInstallationCompleted();

        void ResetCommunicationSettings();

        string GetWebUIHttpStatus();

        void UpdateTweaksLenient(bool isExternalDb);

        void UpdatePeerSiteHostname(Guid siteIdentifier, string newHostname);

        bool IsZvmLogsFolderEmpty();

        (bool Success, string Error) RunAzurePreUpgradeValidations();

        (bool Success, string Error) RunAwsPreUpgradeValidations();

        bool RefreshKubernetesCertificates(Version zenritoApplianceVersion);

        void DeleteCniInterface();

        void StopKubernetes();

        void StartKubernetes();

        bool WaitForKubernetesConnectivity();

        bool WaitForPodsToBeReady();

        void UploadNetworkConfigScript();

        string ReadNetworkInterfacesFile();

        /// <summary>
        /// Takes a path to a temporary file rather than the content itself, unlike WriteAllText,
        /// which takes the text.
        /// </summary>
        void ChangeNetworkInterfacesFile(string tempFilePath);

        string GetZenritoInternalDatabasePassword();

        void ExecuteUninstallInstallationService();
    }
}
