/*
 * Controls a remote appliance over one SSH connection. It uploads and downloads files, runs shell
 * commands, runs SQL through sqlcmd inside the database container or pod, and drives a bundled
 * worker executable. Most operations first resolve the deployment platform (Docker or microk8s
 * Kubernetes), which is cached on the instance, and choose docker or kubectl commands from it.
 * Version-dependent choices come from a DLL copied out of the service container and loaded
 * locally. Several values written to the appliance are wrapped with ASP.NET Core data protection,
 * using a certificate and local keyring that are created lazily once per instance.
 */
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using NLog;
using NLog.Extensions.Logging;
using Renci.SshNet;
using Renci.SshNet.Common;
using ObriRo.Exceptions;
using ObriRo.Helpers;
using ObriRo.Utilities;

namespace ObriRo.Accessors
{
    /// <summary>
    /// The caches kept on an instance (platform, database password, sqlcmd path, worker upload
    /// flag, data protection material) belong to its one SSH connection. A new instance starts with
    /// all of them empty and repeats the detection commands and uploads.
    /// </summary>
    public class ZenritoRemoteAccessor : IZenritoRemoteAccessor
    {
        /// <summary>
        /// The SQL Server login passed with -U to sqlcmd in every query this class runs.
        /// </summary>
        public const string ZenritoInternalDatabaseUserName = "sa";
        /// <summary>
        /// Returned as the database password only when the service version is below Z10U4. Newer
        /// versions read the password from the values file or from a Kubernetes secret.
        /// </summary>
        private const string ZenritoLegacyInternalDatabasePassword = "<legacy-database-password>";

        private const string c_dataProtectorCertificateFileName = "data_protector_certificate.pfx";
        /// <summary>
        /// Password used to export the data protection certificate to PFX in
        /// WriteDataProtectionFiles. Any reader of that PFX on the appliance has to use the same
        /// value.
        /// </summary>
        private const string c_dataProtectorCertificatePassword = "<certificate-password>";

        private const string c_localSecretsDirectoryName = "Secrets";
        /// <summary>
        /// Subject host name given to the self-signed data protection certificate created by
        /// GenerateCertificate.
        /// </summary>
        private const string c_dataProtectionCertificateHostname = "127.0.0.1";

        // General ZVM directory structure locations:
        private const string c_zenritoDataDirectoryPath = "/var/data/ixdavan/zvr/zvm/";
        private const string c_certificatesDirectoryName = "certs";
        private const string c_exportedSettingsDirectoryName = "ExportedSettings";
        private const string c_guiDirectoryName = "gui";
        private const string c_secretsDirectoryName = "Secrets";
        private const string c_sharedDirectoryName = "shared";
        private const string c_storageDirectoryName = "storage";

        private const string c_dataProtectionConfigurationFileName = "data_protection_configuration.json";
        private const string c_dataProtectionConfigurationJson = "{\"Source\":0}";
        private const string c_zvmCertificateFileName = "zvm.pfx";
        private const string c_zsspCertificateFileName = "zvmPortalHttpsCert.pfx";
        private const string c_dbDatFileName = "db.dat";
        private const string c_guiTweaksFileName = "tweaks.json";
        private const string c_guiTweaksDefinitionsFileName = "tweaksdefs.json";
        private const string c_sharedSecretFileName = "protected.dat";
        private const string c_storagePropertiesFileName = "storage_properties.xml";
        /// <summary>
        /// Copied out of the service container by GetZvmServiceVersion. Its assembly version is the
        /// service version that every version check in this class compares against.
        /// </summary>
        private const string c_zvmCommonDllFileName = "Ixdavan.Zvm.Common.dll";
        /// <summary>
        /// Read only when the service major version is 10, to get the appliance version.
        /// </summary>
        private const string c_artifactsJsonFileName = "artifacts.json";

        /// <summary>
        /// This file and the supported updates file are staged in /tmp over SFTP and then copied
        /// into the service container's /app folder with docker cp.
        /// </summary>
        private const string c_transmitterConfigFileName = "Ixdavan.Zvm.Services.Transmitter.dll.config";
        private const string c_supportedUpdatesFileName = "supported_updates.txt";

        /// <summary>
        /// Prefix of a timestamped temporary folder in the SSH user's working directory, used to
        /// copy files out of the service container.
        /// </summary>
        private const string c_versionValidationRemoteDirectoryName = "version_validation";

        /// <summary>
        /// The backup is uploaded here first without sudo and then moved to the final path with
        /// sudo mv. The final path must match the container path read by RestoreDatabase.
        /// </summary>
        private const string c_databaseBackupTemporaryRemotePath = "/tmp/zvm_db.bak";
        private const string c_databaseBackupFinalRemotePath = "/var/data/ixdavan/zvr/mssql/backup/zvm_db.bak";

        private const string c_workerRemoteDirectoryName = "migration_worker";
        private const string c_workerFileName = "ObriRo.Worker";
        /// <summary>
        /// This is a relative path, so it resolves against the SSH session's working directory.
        /// Worker commands run it as "./migration_worker/ObriRo.Worker".
        /// </summary>
        private const string c_workerRemotePath = c_workerRemoteDirectoryName + "/" + c_workerFileName;

        /// <summary>
        /// UploadUpgradeScripts writes into this folder and ExecuteUpgradeScripts reads from it, so
        /// script names must match between the two calls.
        /// </summary>
        private const string c_upgradeScriptsPath = "/tmp";

        /// <summary>
        /// IsKeycloakInstallationCompleted judges completion only by whether this file can be
        /// listed.
        /// </summary>
        private const string c_keycloakInstallationCompletionIndicationFilePath = "/var/data/ixdavan/zkeycloak/files_status/flow_container_execution_done";

        private const string c_flannelNetworkConfigurationPath = "/var/snap/microk8s/current/args/flannel-network-mgr-config";

        /// <summary>
        /// On Docker this is the container name; on Kubernetes it is the container name searched
        /// for in the pod listing to find the pod. The two database and service names below are
        /// used the same way.
        /// </summary>
        private const string c_configurationServiceContainerName = "configuration-service";

        private const string c_zvmDbContainerName = "zvm-db";
        private const string c_zvmServiceContainerName = "zvm-service";

        private const string c_zenritoLogsFolderPath = "/var/log/ixdavan/zvr/zvm";
        private const string c_resolvConfFilePath = @"/etc/resolv.conf";

        private const string c_refreshKubernetesScriptPath = @"/opt/ixdavan/zlinux/runonce_scripts/reset_microk8s_certs.py";

        private const string c_networkChangeScriptPath = "/home/zadmin/network_config_change.bash";

        private const string c_zenritoValuesYamlPath = "/opt/ixdavan/zvr/k8s/helm/zvm/values.yaml";

        private const string c_uninstallInstallationServiceScriptPath = "/home/zadmin/UninstallInstallationService.bash";

        /// <summary>
        /// Read for versions at or above Z10U7. The SA_PASSWORD entry of its data holds the
        /// password in Base64, which is the form Kubernetes uses for secret data.
        /// </summary>
        private const string c_zenritoDbSecretName = "zvm-db-secret";
        private const string c_zenritoDbSecretPasswordKey = "SA_PASSWORD";

        private static readonly NLog.Logger s_logger = LogManager.GetCurrentClassLogger();

        private ISshConnection m_sshConnection;
        /// <summary>
        /// Created together with m_localSecretsDirectory by GenerateDataProtectionFilesIfNotExist.
        /// Protect dereferences both without a null check, so anything that calls Protect must run
        /// that method first.
        /// </summary>
        private X509Certificate2? m_dataProtectionCertificate;
        private string? m_localSecretsDirectory;
        /// <summary>
        /// Set only after the worker has been uploaded, made executable and test-run. A failure
        /// part way through makes the next call repeat every step.
        /// </summary>
        private bool m_isWorkerUploaded;
        /// <summary>
        /// Null until GetZenritoDeploymentPlatform detects it or the second constructor supplies
        /// it. Once set it is never detected again.
        /// </summary>
        private ZenritoDeploymentPlatform? m_deploymentPlatform;

        /// <summary>
        /// Lazily filled cache. A null lookup result is not stored, so a failed lookup is repeated
        /// on the next call.
        /// </summary>
        private string? m_zenritoInternalDatabasePassword;
        /// <summary>
        /// Holds the sqlcmd path plus options chosen once per instance by GetSqlcmdCommand.
        /// </summary>
        private string? m_sqlcmdCommand;

        /// <summary>
        /// Leaves the platform unknown. The first call that needs it runs "docker --version" and,
        /// if that fails, "kubectl version" over SSH.
        /// </summary>
        public ZenritoRemoteAccessor(ISshConnection sshConnection)
        {
            m_sshConnection = sshConnection;
        }

        /// <summary>
        /// Use this constructor to avoid extra commands to detect the deployment platfrom when the deployment platform is already known.
        /// </summary>
        public ZenritoRemoteAccessor(ISshConnection sshConnection, ZenritoDeploymentPlatform deploymentPlatform)
        {
            m_sshConnection = sshConnection;
            m_deploymentPlatform = deploymentPlatform;
        }

        /// <summary>
        /// The lookup can yield null when the secret or values file cannot be read. ExecuteSqlQuery
        /// turns a null password into an InvalidOperationException before building any command.
        /// </summary>
        public string GetZenritoInternalDatabasePassword()
        {
            if (m_zenritoInternalDatabasePassword == null)
            {
                m_zenritoInternalDatabasePassword = GetZenritoInternalDatabasePasswordImpl();
            }

            return m_zenritoInternalDatabasePassword;
        }

        /// <summary>
        /// Each call downloads and loads the common DLL to get the version; the revision part is
        /// ignored in comparisons. A version at or above Z10U7 reads the Kubernetes secret. A
        /// version from Z10U4 up to but not including Z10U7 reads the values file. Anything older
        /// gets the legacy constant.
        /// </summary>
        private string? GetZenritoInternalDatabasePasswordImpl()
        {
            var zvmVersion = GetZvmServiceVersion();

            // ZVM version U7 and above require getting the password from a Kubernetes secret
            if (VersionComparer.CompareVersionIgnoreRevision(zvmVersion, ZvmVersion.Z10U7) >= 0)
            {
                return GetZenritoDbPasswordFromSecret();
            }

            // ZVM version U4 and above keep the password in the values file
            if (VersionComparer.CompareVersionIgnoreRevision(zvmVersion, ZvmVersion.Z10U4) >= 0)
            {
                return GetZenritoDbPasswordFromYamlFile();
            }

            return ZenritoLegacyInternalDatabasePassword;
        }

        /// <summary>
        /// Uploads in this order: the certificate as a PFX to certs, each keyring XML file from the
        /// local secrets folder to Secrets, then the configuration file to storage. The keyring
        /// files exist locally because GenerateDataProtectionFilesIfNotExist runs one Protect call
        /// when it creates them.
        /// </summary>
        public void WriteDataProtectionFiles()
        {
            GenerateDataProtectionFilesIfNotExist();

            // Upload the certificate file
            var certificateBytes = m_dataProtectionCertificate!.Export(X509ContentType.Pfx, c_dataProtectorCertificatePassword);
            string dataProtectorCertificateRemotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_certificatesDirectoryName, c_dataProtectorCertificateFileName);
            UploadFile(certificateBytes, dataProtectorCertificateRemotePath);

            // Upload local keyring files that are in the secrets directory
            foreach (string localKeyFilePath in Directory.GetFiles(m_localSecretsDirectory!, "*.xml"))
            {
                // Only the file name is kept, so the remote Secrets folder receives a flat copy of
                // the local folder's XML files.
                string fileName = Path.GetFileName(localKeyFilePath);
                string remoteKeyFilePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_secretsDirectoryName, fileName);
                byte[] keyBytes = File.ReadAllBytes(localKeyFilePath);
                UploadFile(keyBytes, remoteKeyFilePath);
            }

            // Write a data protection configuration that states that the keys are on the disk
            var configurationFilePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_storageDirectoryName, c_dataProtectionConfigurationFileName);
            byte[] configurationBytes = Encoding.UTF8.GetBytes(c_dataProtectionConfigurationJson);
            UploadFile(configurationBytes, configurationFilePath);      
    }

    /// <summary>
    /// The certificate bytes are uploaded exactly as given, without data protection, overwriting
    /// any existing zvm.pfx.
    /// </summary>
    public void WriteZvmCertificate(byte[] certificateBytes)
        {
            string remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_certificatesDirectoryName, c_zvmCertificateFileName);
            UploadFile(certificateBytes, remotePath);
        }

        public void WriteZsspCertificate(byte[] certificateBytes)
        {
            string remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_certificatesDirectoryName, c_zsspCertificateFileName);
            UploadFile(certificateBytes, remotePath);
        }

        /// <summary>
        /// Downloads the values file over SFTP and hands its text to YamlValuesParser. An empty
        /// file or an empty parse result is logged and gives null, so the password cache in
        /// GetZenritoInternalDatabasePassword stays empty.
        /// </summary>
        private string? GetZenritoDbPasswordFromYamlFile()
        {
            var valuesYamlBytes = m_sshConnection.DownloadFile(c_zenritoValuesYamlPath);
            var valuesYamlText = Encoding.UTF8.GetString(valuesYamlBytes);

            if (String.IsNullOrEmpty(valuesYamlText))
            {
                s_logger.Error("Failed getting Zenrito values files for version U4 or above");
                return null;
            }

            var saPassword = YamlValuesParser.GetSaPasswordFromFileText(valuesYamlText);

            if (String.IsNullOrEmpty(saPassword))
            {
                s_logger.Error("Failed finding Zenrito db password from file in Zenrito version U4 or above");
                return null;
            }

            s_logger.Info("Password was found successfully");

            return saPassword;
        }

        /// <summary>
        /// Runs kubectl get secret with JSON output and reads data.SA_PASSWORD. Every failure path
        /// returns null after logging, including a non-zero exit status, a missing data object or
        /// key, an empty value, malformed JSON and bad Base64.
        /// </summary>
        private string? GetZenritoDbPasswordFromSecret()
        {
            string kubectlGetSecretCommand = $"/snap/bin/microk8s kubectl get secret {c_zenritoDbSecretName} -o json";
            int status = m_sshConnection.RunCommand(kubectlGetSecretCommand, out string output);

            if (status != 0)
            {
                s_logger.Error($"Failed to get ZENRITO DB secret '{c_zenritoDbSecretName}'");
                return null;
            }

            try
            {
                var secretData = JsonDocument.Parse(output).RootElement.GetProperty("data");

                if (secretData.TryGetProperty(c_zenritoDbSecretPasswordKey, out var passwordElement))
                {
                    var passwordBase64 = passwordElement.GetString();

                    if (string.IsNullOrEmpty(passwordBase64))
                    {
                        s_logger.Error($"ZENRITO DB secret key '{c_zenritoDbSecretPasswordKey}' has no value.");
                        return null;
                    }

                    // The secret value is Base64 text, so it is decoded to bytes and then read as
                    // UTF-8. For example, "cGFzcw==" becomes "pass".
                    return Encoding.UTF8.GetString(Convert.FromBase64String(passwordBase64));
                }
                else
                {
                    s_logger.Error($"Key '{c_zenritoDbSecretPasswordKey}' not found in ZENRITO DB secret data.");
                    return null;
                }
            }
            catch(Exception ex)
            {
                s_logger.Error(ex, "Failed to get ZENRITO DB password from secret");
                return null;
            }
        }

        /// <summary>
        /// Returns the flannel configuration file as UTF-8 text without parsing it.
        /// </summary>
        public string ReadFlannelNetworkConfiguration()
        {
            var configBytes = m_sshConnection.DownloadFile(c_flannelNetworkConfigurationPath);
            return Encoding.UTF8.GetString(configBytes);
        }

        public string ReadGuiTweaksDefinitions()
        {
            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_guiDirectoryName, c_guiTweaksDefinitionsFileName);
            var tweaksBytes = m_sshConnection.DownloadFile(remotePath);
            return Encoding.UTF8.GetString(tweaksBytes);
        }

        /// <summary>
        /// Overwrites tweaks.json in the gui folder with the given text encoded as UTF-8.
        /// </summary>
        public void WriteGuiTweaks(string tweaksFileContent)
        {
            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_guiDirectoryName, c_guiTweaksFileName);
            var tweaksFileBytes = Encoding.UTF8.GetBytes(tweaksFileContent);
            UploadFile(tweaksFileBytes, remotePath);
        }

        /// <summary>
        /// The file name is joined unchanged under the ExportedSettings folder.
        /// </summary>
        public void WriteVpgSettingsFile(string filename, string settings)
        {
            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_exportedSettingsDirectoryName, filename);
            var fileBytes = Encoding.UTF8.GetBytes(settings);
            UploadFile(fileBytes, remotePath);
        }

        /// <summary>
        /// Uses docker cp into the zvm-service container whatever platform was detected, and throws
        /// RemoteCommandException if the copy exits non-zero.
        /// </summary>
        public void WriteTransmitterConfigXml(string transmitterConfigXml)
        {
            var fileBytes = Encoding.UTF8.GetBytes(transmitterConfigXml);
            string tempRemotePath = $"/tmp/{c_transmitterConfigFileName}";
            UploadFile(fileBytes, tempRemotePath);

            string dockerCopyCommand = $"sudo docker cp {tempRemotePath} {c_zvmServiceContainerName}:/app/{c_transmitterConfigFileName}";
            int exitStatus = m_sshConnection.RunCommand(dockerCopyCommand, out _);
            if (exitStatus != 0)
            {
                throw new RemoteCommandException($"Failed to copy {c_transmitterConfigFileName}");
            }

        }

        public void WriteSupportedUpdates(string supportedUpdatesText)
        {
            var fileBytes = Encoding.UTF8.GetBytes(supportedUpdatesText);
            string tempRemotePath = $"/tmp/{c_supportedUpdatesFileName}";
            UploadFile(fileBytes, tempRemotePath);

            string dockerCopyCommand = $"sudo docker cp {tempRemotePath} {c_zvmServiceContainerName}:/app/{c_supportedUpdatesFileName}";
            int exitStatus = m_sshConnection.RunCommand(dockerCopyCommand, out _);
            if (exitStatus != 0)
            {
                throw new RemoteCommandException($"Failed to copy {c_supportedUpdatesFileName}");
            }
        }

        /// <summary>
        /// The protected key bytes are uploaded as raw binary. WriteSharedSecret, by contrast,
        /// stores Base64 text.
        /// </summary>
        public void WriteDatabaseEncryptionKey(byte[] databaseEncryptionKey)
        {
            GenerateDataProtectionFilesIfNotExist();

            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_secretsDirectoryName, c_dbDatFileName);
            var protectedDatabaseEncryptionKey = Protect(databaseEncryptionKey);
            UploadFile(protectedDatabaseEncryptionKey, remotePath);
        }

        public void WriteSharedSecret(byte[] sharedSecret)
        {
            GenerateDataProtectionFilesIfNotExist();

            // Makes sure the certificate and keyring exist, because Protect needs them.
            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_sharedDirectoryName, c_sharedSecretFileName);
            var protectedSharedSecret = Protect(sharedSecret);

            // The file is a UTF8 text file that contains a Base64 encoding of the value
            var protectedBase64SharedSecret = Convert.ToBase64String(protectedSharedSecret);
            var protectedUtf8Base64SharedSecret = Encoding.UTF8.GetBytes(protectedBase64SharedSecret);

            UploadFile(protectedUtf8Base64SharedSecret, remotePath);
        }

        /// <summary>
        /// Turns the password into bytes, protects them, Base64-encodes the result and lets
        /// StoragePropertiesHelper put that text into the XML. The file is then written as UTF-8
        /// with a byte order mark.
        /// </summary>
        public void WriteStorageProperties(string storagePropertiesXml, string databasePassword)
        {
            // The ZVM application requires the keyring files to exist
            GenerateDataProtectionFilesIfNotExist();

            // Encoding.Unicode is UTF-16 little endian, so "ab" becomes four bytes. Whatever reads
            // the password back has to decode the unprotected bytes the same way.
            var databasePasswordBytes = Encoding.Unicode.GetBytes(databasePassword);
            var protectedDatabasePasswordBytes = Protect(databasePasswordBytes);
            var protectedBase64DatabasePassword = Convert.ToBase64String(protectedDatabasePasswordBytes);
            var newStorageProperties = StoragePropertiesHelper.UpdateEncryptedPassword(storagePropertiesXml, protectedBase64DatabasePassword);

            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_storageDirectoryName, c_storagePropertiesFileName);          
            var newStoragePropertiesBytes = Encoding.UTF8.GetBytes(newStorageProperties);
            // GetBytes does not emit the UTF-8 byte order mark, so the three preamble bytes are
            // prepended explicitly.
            newStoragePropertiesBytes = Encoding.UTF8.GetPreamble().Concat(newStoragePropertiesBytes).ToArray();
            UploadFile(newStoragePropertiesBytes, remotePath);
        }

        public bool IsDatabaseExists()
        {
            // This query works for the external DB as well that has a default 'master' database.
            var zenritoDatabaseCountQuery = "SET NOCOUNT ON; " +
                "SELECT COUNT(*) FROM master.sys.databases WHERE name LIKE N'zvm_db%'";

            // With NOCOUNT and "-h -1", the output is only the padded count, which Trim cleans.
            // Any result other than "0" counts as existing. The LIKE pattern matches zvm_db as
            // well as names such as zvm_db_old.
            string queryResult = ExecuteSqlQuery(zenritoDatabaseCountQuery).Trim();
            s_logger.Info("SQL query result: " + queryResult);
            if (queryResult == "0")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes ownership of the stream and disposes it after the upload, including when the
        /// upload throws. An upload error is logged and replaced by UploadFileException. A failed
        /// move surfaces as RemoteCommandException from MoveRemoteFile.
        /// </summary>
        public void UploadDatabase(Stream databaseBackupFileStream)
        {
            using (databaseBackupFileStream)
            {
                try
                {
                    m_sshConnection.UploadFile(databaseBackupFileStream, c_databaseBackupTemporaryRemotePath);
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex, "Failed to upload file to /tmp/zvm_db.bak");
                    throw new UploadFileException(c_databaseBackupTemporaryRemotePath);
                }
            }

            var commandTimeoutInSeconds = Tweaks.DatabaseCopyTimeoutInSeconds;
            MoveRemoteFile(c_databaseBackupTemporaryRemotePath, c_databaseBackupFinalRemotePath, commandTimeoutInSeconds);
        }

        /// <summary>
        /// Runs a RESTORE through ExecuteSqlQuery with the restore timeout from Tweaks. The logical
        /// data and log file names come from databaseName and databaseName_log. For example, "zvm"
        /// gives MOVE 'zvm' and MOVE 'zvm_log'.
        /// </summary>
        public void RestoreDatabase(string databaseName, string targetDatabaseName)
        {
            var commandTimeoutInSeconds = Tweaks.InternalDatabaseRestoreTimeoutInSeconds;
            // Closing brackets are doubled for the bracketed identifier and single quotes are
            // doubled for the string literals. For example, "a]b" becomes [a]]b] and "o'x" becomes
            // 'o''x'.
            var escapedTargetDatabaseName = targetDatabaseName?.Replace("]", "]]");
            var escapedDatabaseName = databaseName?.Replace("'", "''");
            // These paths are as the database container sees them. The backup moved to
            // /var/data/ixdavan/zvr/mssql/backup by UploadDatabase is read here under
            // /var/opt/sqlserver/backup, so the two paths must stay in step.
            string query = $"RESTORE DATABASE [{escapedTargetDatabaseName}] from DISK = '/var/opt/sqlserver/backup/zvm_db.bak' " +
                $"WITH MOVE '{escapedDatabaseName}' TO '/var/opt/sqlserver/data/zvm_db.mdf', " +
                $"MOVE '{escapedDatabaseName}_log' TO '/var/opt/sqlserver/log/zvm_db_log.ldf';";
            ExecuteSqlQuery(query, commandTimeoutInSeconds);
        }

        /// <summary>
        /// Uploads the worker if needed, then runs each script through the worker in list order.
        /// Scripts must already be in /tmp under the same names, as placed there by
        /// UploadUpgradeScripts.
        /// </summary>
        public void ExecuteUpgradeScripts(List<string> orderedUpgradeScripts, bool isExternalDb)
        {
            UploadWorker();

            if (!isExternalDb)
            {
                // Looks up the database pod through kubectl and waits for it to have an IP, with
                // the pod restart timeout from Tweaks.
                var podName = GetZvmDbPodName();
                WaitForPodHaveAssociatedIpAddress(podName);
            }

            foreach (var script in orderedUpgradeScripts)
            {
                s_logger.Info($"Executing upgrade script '{script}'");
                
                var filePath = $"{c_upgradeScriptsPath}/{script}";
                int status;
                try
                {
                    // The worker runs the script file on the host; the path is single-quoted for
                    // the shell.
                    string upgradeCommand = $"./{c_workerRemoteDirectoryName}/{c_workerFileName} execute_sql_script_file {QuoteShellArgument(filePath)}";
                    status = m_sshConnection.RunCommand(upgradeCommand, out var output);
                }
                catch (Exception ex)
                {
                    // An SSH error or a non-zero exit status stops the loop at that script, so the
                    // scripts after it are not run.
                    throw new DatabaseUpgradeException($"Failed to execute script '{script}: {ex.Message}");
                }

                if (status != 0)
                {
                    throw new DatabaseUpgradeException($"Failed to execute script '{script}': Exit status is not 0");
                }
            }
        }

        public void UploadUpgradeScripts(IEnumerable<(string FilePath, Stream FileStream)> upgradeScripts)
        {
            // The sequence is enumerated twice, once by Count for this log line and once by the
            // loop below. The streams are not disposed here; the caller keeps ownership of them.
            s_logger.Info($"Starting uploading {upgradeScripts.Count()} upgrade scripts to ZENRITO");

            foreach (var upgradeScript in upgradeScripts)
            {
                var fileName = upgradeScript.FilePath;
                var fileStream = upgradeScript.FileStream;
                try
                {
                    // The tuple's FilePath is used as the name under /tmp. ExecuteUpgradeScripts
                    // later builds the same path from the names it is given.
                    var filePath = $"{c_upgradeScriptsPath}/{fileName}";
                    m_sshConnection.UploadFile(fileStream, filePath);
                }
                catch (Exception ex)
                {
                    throw new UploadFileException($"Failed to upload upgrade script '{fileName}' to ZENRITO: {ex.Message}");
                }

                s_logger.Info($"Uploaded upgrade script file '{fileName}'");
            }
            s_logger.Info("Finished uploading upgrade scripts to ZENRITO");
        }

        /// <summary>
        /// Returns at once once an upload has succeeded on this instance. Otherwise it loads the
        /// embedded worker, creates its folder, uploads it, marks it executable and runs it once as
        /// a check.
        /// </summary>
        private void UploadWorker()
        {
            if (m_isWorkerUploaded)
            {
                return;
            }

            // The manifest resource name is the assembly's root namespace plus the file name,
            // giving "ObriRo.ObriRo.Worker".
            var workerResourceName = "ObriRo" + "." + c_workerFileName;
            Stream? workerFileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(workerResourceName);
            if (workerFileStream == null)
            {
                s_logger.Error("Failed to load resource " + workerResourceName);
                throw new UploadFileException(c_workerRemotePath);
            }

            // Create worker directory
            string makeWorkerDirectoryCommand = $"mkdir -p {c_workerRemoteDirectoryName}";
            // mkdir -p also succeeds when the folder already exists, so a repeated upload after a
            // partial failure can get past this step.
            if (m_sshConnection.RunCommand(makeWorkerDirectoryCommand, out _) != 0)
            {
                throw new UploadFileException(c_workerRemotePath);
            }

            // Upload the worker tool
            m_sshConnection.UploadFile(workerFileStream, c_workerRemotePath);

            // Change it's permissions to be executable
            string setExecutablePermissionCommand = $"chmod +x {c_workerRemotePath}";
            if (m_sshConnection.RunCommand(setExecutablePermissionCommand, out _) != 0)
            {
                throw new RemoteCommandException($"Failed to set execute permissions. Worker path: {c_workerRemotePath}");
            }

            // Make sure that it's executable from the current directory
            string checkExecutabilityCommand = $"./{c_workerRemotePath}";
            // Runs the worker with no arguments. A non-zero exit is treated as a binary that
            // cannot run on this host.
            if (m_sshConnection.RunCommand(checkExecutabilityCommand, out _) != 0)
            {
                throw new RemoteCommandException($"Failed to run Worker. Worker path: {c_workerRemotePath}");
            }

            m_isWorkerUploaded = true;
        }

        private void CopyWorkerToPod(string podName)
        {
            // The destination inside the pod is relative. GetVersionInformationFromZvmDatabase
            // then runs /app/ObriRo.Worker, so the two paths have to point to the same file.
            string copyWorkerToPod = $"sudo /snap/bin/microk8s kubectl cp {c_workerRemotePath} {podName}:{c_workerFileName}";
            int copyWorkerToPodStatus = m_sshConnection.RunCommand(copyWorkerToPod, out _);
            if (copyWorkerToPodStatus != 0)
            {
                throw new RemoteCommandException($"kubectl copy command failed, Status: {copyWorkerToPodStatus}");
            }
        }

        private void MoveRemoteFile(string sourceRemotePath, string destinationRemotePath, int timeoutInSeconds)
        {
            // The paths are inserted unquoted; the only caller passes the two constant backup
            // paths.
            string moveCommand = $"sudo mv {sourceRemotePath} {destinationRemotePath}";
            int moveStatus = m_sshConnection.RunCommand(moveCommand, out var moveOutput, false, timeoutInSeconds);
            if (moveStatus != 0)
            {
                throw new RemoteCommandException($"Move command failed, Status: {moveStatus}, Error: {moveOutput}");
            }
        }

        /// <summary>
        /// On Kubernetes it first waits for kubectl, finds the single database pod and waits until
        /// SELECT 1 succeeds there. If a wait times out, the query is still attempted and its
        /// failure surfaces as RemoteCommandException. On Docker the fixed container name is used.
        /// </summary>
        private string ExecuteSqlQuery(string sqlQuery, int timeoutInSeconds = 10)
        {
            string containerInstanceName;
            if (GetZenritoDeploymentPlatform() == ZenritoDeploymentPlatform.Kubernetes)
            {
                WaitForKubernetesConnectivity();
                containerInstanceName = GetZvmDbPodName();
                WaitForDatabaseConnectivity(containerInstanceName);
            }
            else
            {
                containerInstanceName = c_zvmDbContainerName;
            }

            return ExecuteSqlQuery(sqlQuery, containerInstanceName, timeoutInSeconds);
        }

        /// <summary>
        /// Retries SELECT 1 every 10 seconds until the container start timeout from Tweaks has
        /// passed, with at least one attempt. Only RemoteCommandException is retried; other
        /// exceptions, such as a missing password or an unsupported platform, escape at once.
        /// </summary>
        private bool WaitForDatabaseConnectivity(string containerInstanceName)
        {
            string executionSuccessfulQuery = $"SET NOCOUNT ON; SELECT 1";
            TimeSpan timeOut = TimeSpan.FromSeconds(Tweaks.ContainerInstanceStartTimeoutInSeconds);

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (true)
            {
                try
                {
                    ExecuteSqlQuery(executionSuccessfulQuery, containerInstanceName);
                    return true;
                }
                catch (RemoteCommandException) { }

                if (stopwatch.ElapsedMilliseconds >= timeOut.TotalMilliseconds)
                {
                    break; // Timeout occurred
                }

                Thread.Sleep(10000);
            }
            return false;
        }

        /// <summary>
        /// Builds one sqlcmd invocation, wraps it in docker exec or kubectl exec, and returns
        /// sqlcmd's output. A non-zero exit, including a SQL error thanks to -b, becomes
        /// RemoteCommandException. The default timeout is 10 seconds.
        /// </summary>
        private string ExecuteSqlQuery(string sqlQuery, string containerInstanceName, int timeoutInSeconds = 10)
        {
            // Quote the query for the shell to avoid nested commands injection
            var quotedSqlQuery = sqlQuery.Replace("'", "'\\''");
            // sqlcmd runs inside the database container or pod, so "localhost" is the server as
            // seen from there. "-b" makes a SQL error give a non-zero exit status, which is turned
            // into a RemoteCommandException below. "-h -1" drops column headers, so a scalar query
            // returns only its value.
            // The password is quoted the same way, so spaces and shell characters reach sqlcmd as they are
            var quotedPassword = (GetZenritoInternalDatabasePassword() ?? throw new InvalidOperationException("Failed to get the ZENRITO internal database password")).Replace("'", "'\\''");
            // On Docker the full command has the form sudo docker exec zvm-db <sqlcmd path> -b -S
            // localhost -U sa -P '<password>' -Q 'SET NOCOUNT ON; SELECT 1' -h -1.
            var command = $"{GetSqlcmdCommand()} -b -S localhost -U {ZenritoInternalDatabaseUserName} -P '{quotedPassword}' -Q '{quotedSqlQuery}' -h -1";

            string sshCommand;
            switch (GetZenritoDeploymentPlatform())
            {
                case ZenritoDeploymentPlatform.Docker:
                    sshCommand = $"sudo docker exec {containerInstanceName}";
                    break;
                case ZenritoDeploymentPlatform.Kubernetes:
                    sshCommand = $"/snap/bin/microk8s kubectl exec {containerInstanceName} --";
                    break;
                default:
                    throw new UnsupportedDeploymentException("The ZENRITO deployment platform is not supported.");
            }

            string executionCommand = $"{sshCommand} {command}";

            // The quoted password is replaced with *** before logging, and again in SshException
            // messages below.
            s_logger.Info("Sending sqlcmd command over SSH, command: " + executionCommand.Replace(quotedPassword, "***"));

            int status;
            string output;
            try
            {
                status = m_sshConnection.RunCommand(executionCommand, out output, true, timeoutInSeconds);
            }
            catch (SshException e)
            {
                // Only SshException is converted here; other exception types thrown by RunCommand
                // propagate unchanged.
                throw new RemoteCommandException($"{e.GetType()}: {e.Message.Replace(quotedPassword, "***")}");
            }

            if (status != 0)
            {
                throw new RemoteCommandException($"SQL query execution failed, Status: {status}, Error: {output}");
            }

            return output;
        }

        /// <summary>
        /// Chosen once per instance from the service version. From Z10U7 the mssql-tools18 path is
        /// used with -C, which tells sqlcmd to trust the server certificate; older versions use the
        /// mssql-tools path without it.
        /// </summary>
        private string GetSqlcmdCommand()
        {
            if (m_sqlcmdCommand == null)
            {
                var version = GetZvmServiceVersion();

                if (VersionComparer.CompareVersionIgnoreRevision(version, ZvmVersion.Z10U7) >= 0)
                {
                    m_sqlcmdCommand = "/opt/mssql-tools18/bin/sqlcmd -C";
                }
                else
                {
                    m_sqlcmdCommand = "/opt/mssql-tools/bin/sqlcmd";
                }

            }
            return m_sqlcmdCommand;
        }

        /// <summary>
        /// Nothing is cached. Each call copies the DLL out of the service container through a
        /// temporary folder and loads it with Assembly.Load into the current process, where loaded
        /// assemblies stay for the process lifetime. Throws FileHasNoVersionException if the
        /// assembly name carries no version.
        /// </summary>
        public Version GetZvmServiceVersion()
        {
            var dllContents = DownloadRemoteZvmCommonDll();
            var commonDllAssembly = Assembly.Load(dllContents);
            var zvmVersion = commonDllAssembly.GetName().Version;

            if (zvmVersion is null)
            {
                throw new FileHasNoVersionException();
            }

            return zvmVersion;
        }

        public Version? GetZvmApplianceVersion()
        {
            var zvmServiceVersion = GetZvmServiceVersion();
            // For example, a service version of 9.x or 11.x is returned as the appliance version,
            // while 10.x reads artifacts.json.
            var isZenrito10 = zvmServiceVersion.Major == 10;

            // Other than at version 10, it is the same as for Service version.
            if (!isZenrito10)
            {
                return zvmServiceVersion;
            }

            // Appliance version can be found in "artifacts.json" file at version 10
            byte[] artifactsJsonBytes;
            string artifactsJson;
            try
            {
                // A failed download or decode is logged and gives null instead of an exception, so
                // callers must handle a null appliance version.
                artifactsJsonBytes = DownloadArtifactsJson();
            }
            catch (Exception e)
            {
                s_logger.Error(e, $"Failed to download {c_artifactsJsonFileName}");
                return null;
            }
            try
            {
                artifactsJson = Encoding.UTF8.GetString(artifactsJsonBytes);
            }
            catch (Exception e)
            {
                s_logger.Error(e, $"Failed to decode {c_artifactsJsonFileName}");
                return null;
            }
            return ArtifactsFileReader.GetApplianceVersion(artifactsJson, CreateLogger(nameof(ArtifactsFileReader)));
        }

        /// <summary>
        /// Create a logger to use code from other layers
        /// </summary>
        private static Microsoft.Extensions.Logging.ILogger CreateLogger(string className)
        {
            // The factory adds NLog with s_logger's configuration, so messages from
            // ArtifactsFileReader go to the same targets as this class's own logs.
            using var nLoggerFactory = Microsoft.Extensions.Logging.LoggerFactory.Create(builder =>
            {
                builder.AddNLog(s_logger.Factory.Configuration);
            });
            return nLoggerFactory.CreateLogger(className);
        }

        public string ReadStorageProperties()
        {
            // Encoding.UTF8.GetString keeps a leading byte order mark as the U+FEFF character.
            // Text read back after WriteStorageProperties therefore starts with that character.
            var remotePath = LinuxPath.Combine(c_zenritoDataDirectoryPath, c_storageDirectoryName, c_storagePropertiesFileName);
            var storagePropertiesBytes = m_sshConnection.DownloadFile(remotePath);
            return Encoding.UTF8.GetString(storagePropertiesBytes);
        }

        public string ReadResolvConf()
        {
            // Returns the resolver configuration as UTF-8 text without parsing it.
            var resolvConfBytes = m_sshConnection.DownloadFile(c_resolvConfFilePath);
            return Encoding.UTF8.GetString(resolvConfBytes);
        }

        /// <summary>
        /// Docker restarts the container in place. Kubernetes deletes the single
        /// configuration-service pod and relies on Kubernetes to start a replacement. A failure is
        /// logged as a warning and reported through the return value rather than thrown.
        /// </summary>
        public bool RestartConfigurationService()
        {
            string restartCommand;
            var zvmType = GetZenritoDeploymentPlatform();

            switch (zvmType)
            {
                case ZenritoDeploymentPlatform.Docker:
                    restartCommand = $"sudo docker restart {c_configurationServiceContainerName}";
                    break;
                case ZenritoDeploymentPlatform.Kubernetes:
                    var configurationPodName = GetConfigurationServicePodName();
                    restartCommand = $"/snap/bin/microk8s kubectl delete pod {configurationPodName}";
                    break;
                default:
                    throw new UnsupportedDeploymentException("The ZENRITO deployment platform is not supported.");
            }

            var status = m_sshConnection.RunCommand(restartCommand, out _, false, Tweaks.PodRestartCommandTimeoutInSeconds);

            if (status != 0)
            {
                s_logger.Warn("Failed to restart the configuration service");
            }

            return status == 0;
        }

        /// <summary>
        /// Passes the certificate and local keyring folder to AspNetCoreDataProtectionHelper; both
        /// must have been set by GenerateDataProtectionFilesIfNotExist.
        /// </summary>
        protected byte[] Protect(byte[] data)
        {
            return AspNetCoreDataProtectionHelper.Protect(m_dataProtectionCertificate!, m_localSecretsDirectory!, data);
        }

        /// <summary>
        /// Creates a new self-signed certificate on each call;
        /// GenerateDataProtectionFilesIfNotExist calls it only while no certificate is held.
        /// </summary>
        protected X509Certificate2 GenerateCertificate()
        {
            return CertificateGenerator.GenerateSelfSignedCertificate(c_dataProtectionCertificateHostname);
        }

        /// <summary>
        /// Runs once per instance. It creates the certificate, picks a new local keyring folder
        /// next to the executable, and calls Protect with an empty array so that the helper writes
        /// the keyring files there.
        /// </summary>
        private void GenerateDataProtectionFilesIfNotExist()
        {
            if (m_dataProtectionCertificate == null)
            {
                m_dataProtectionCertificate = GenerateCertificate();
                var executingAssemblyDirectory = AppContext.BaseDirectory;
                s_logger.Info("Executable directory: " + executingAssemblyDirectory);
                if (executingAssemblyDirectory == null)
                {
                    throw new Exception("Unable to detect executing assembly location");
                }
                // The folder is named "Secrets_" plus the local time formatted as
                // yyyy-MM-dd_HH-mm-ss, so instances that generate keys in different seconds get
                // separate folders.
                var localSecretsDirectoryName = c_localSecretsDirectoryName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                m_localSecretsDirectory = Path.Combine(executingAssemblyDirectory, localSecretsDirectoryName);
                // Generate local key ring files
                Protect(new byte[0]);
            }
        }

        /// <summary>
        /// Wraps the bytes in a MemoryStream for the SSH upload and disposes it once the upload
        /// returns.
        /// </summary>
        private void UploadFile(byte[] fileBytes, string remotePath)
        {
            using (var fileStream = new MemoryStream(fileBytes))
            {
                m_sshConnection.UploadFile(fileStream, remotePath);
            }
        }

        private byte[] DownloadRemoteZvmCommonDll()
        {
            return DownloadFileFromZvmServiceContainer(c_zvmCommonDllFileName);
        }

        private byte[] DownloadArtifactsJson()
        {
            return DownloadFileFromZvmServiceContainer(c_artifactsJsonFileName);
        }

        /// <summary>
        /// Copies a file out of the service container into a timestamped folder in the SSH user's
        /// working directory, downloads it over SFTP, and removes the folder. An empty result is
        /// treated as a failed download.
        /// </summary>
        private byte[] DownloadFileFromZvmServiceContainer(string fileName)
        {
            var tempDirectory = $"{c_versionValidationRemoteDirectoryName}_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss")}";
            string downloadCommand;
            string pathPrefix;

            switch (GetZenritoDeploymentPlatform())
            {
                case ZenritoDeploymentPlatform.Docker:
                    // docker cp is given the folder as its destination, so the file keeps its
                    // name. kubectl cp below is given the full file path. Both end at
                    // tempDirectory/fileName, which is downloaded afterwards.
                    pathPrefix = $"./{tempDirectory}";
                    CreateDirectory(tempDirectory);
                    downloadCommand = $"sudo docker cp {c_zvmServiceContainerName}:/app/{fileName} {pathPrefix}";
                    break;
                case ZenritoDeploymentPlatform.Kubernetes:
                    var zvmPodName = GetZvmServicePodName();
                    WaitForPodToBeConnectable(zvmPodName);
                    pathPrefix = $"./{tempDirectory}/{fileName}";
                    CreateDirectory(tempDirectory);
                    downloadCommand = $"sudo /snap/bin/microk8s kubectl cp {zvmPodName}:{fileName} {pathPrefix}";
                    break;
                default:
                    throw new UnsupportedDeploymentException("The ZENRITO deployment platform is not supported.");
            }

            // The copy is limited to 30 seconds. A non-zero exit throws
            // DownloadRemoteFileException before the folder is removed.
            var status = m_sshConnection.RunCommand(downloadCommand, out _, false, 30);

            if (status != 0)
            {
                throw new DownloadRemoteFileException(fileName);
            }

            var fileBytes = m_sshConnection.DownloadFile($"{tempDirectory}/{fileName}");
            // The folder is removed before the empty-file check, so an empty download still cleans
            // up.
            RemoveDirectory(tempDirectory);

            if(fileBytes.Length == 0)
            {
                s_logger.Error($"Failed to download the file {fileName} from Linux server. The file byte array is empty.");
                throw new DownloadRemoteFileException(fileName);
            }

            return fileBytes;
        }

        private void RemoveDirectory(string tempDirectory)
        {
            // Removal uses rm -rf, and a failure is only logged, so the caller still gets the
            // downloaded bytes.
            var removeTempDirectoryStatus = m_sshConnection.RunCommand($"rm -rf {tempDirectory}", out _);
            if(removeTempDirectoryStatus != 0)
            {
                s_logger.Error($"Failed to delete temporary folder {tempDirectory} for version validation from the Linux server.");
            }
        }

        private void CreateDirectory(string directoryPath)
        {
            // mkdir without -p fails when the folder already exists, which raises
            // RemoteCommandException.
            var tempDirectoryStatus = m_sshConnection.RunCommand($"mkdir {directoryPath}", out _);
            if (tempDirectoryStatus != 0)
            {
                throw new RemoteCommandException($"Failed to create directory");
            }
        }

        /// <summary>
        /// Docker is checked first, so a host with both docker and microk8s counts as Docker. If
        /// neither command succeeds, an exception is thrown and nothing is cached, so the next call
        /// probes again.
        /// </summary>
        private ZenritoDeploymentPlatform GetZenritoDeploymentPlatform()
        {
            // The deployment platform check is being done at most once
            if(!m_deploymentPlatform.HasValue)
            {
                // It is using Docker if the Docker version command exists
                var dockerStatus = m_sshConnection.RunCommand("docker --version", out _);
                if (dockerStatus == 0)
                {
                    m_deploymentPlatform = ZenritoDeploymentPlatform.Docker;
                }
                else
                {
                    // It is using Kubernetes if the kubectl version command exists
                    var kubectlStatus = m_sshConnection.RunCommand("/snap/bin/microk8s kubectl version", out _);
                    if (kubectlStatus == 0)
                    {
                        m_deploymentPlatform = ZenritoDeploymentPlatform.Kubernetes;
                    }
                    else
                    {
                        throw new UnsupportedDeploymentException("The ZENRITO deployment platform is not supported.");
                    }
                }
            }

            return m_deploymentPlatform.Value;
        }

        private static string QuoteShellArgument(string value)
        {
            // Wraps the value in single quotes and replaces each inner quote with '\'' (close
            // quote, escaped quote, reopen). For example, it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        private string RunCommand(string commandText)
        {
            // Returns the command output on exit status 0. Otherwise it throws
            // InvalidOperationException naming the command, so the helpers below report failures
            // that way instead of as RemoteCommandException.
            var status = m_sshConnection.RunCommand(commandText, out var output);
            if (status != 0)
            {
                throw new InvalidOperationException($"error running command:{commandText}\n Exit status is not 0\n");
            }

            return output;
        }

        public void CopyFile(string sourcePath, string destinationPath)
        {
            // Both paths are shell-quoted, and the copy runs as root through sudo.
            RunCommand($"sudo cp {QuoteShellArgument(sourcePath)} {QuoteShellArgument(destinationPath)}");
        }

        public void AppendToFile(string filePath, string content)
        {
            // To avoid nested commands injection in string content
            if (content.Contains('\''))
            {
                throw new NotSupportedException($"Unsupported character(') in the file content: {content}");
            }

            // The content sits inside single quotes, so rejecting ' above keeps it literal. echo
            // adds a trailing newline. tee -a appends as root and also prints the text, which
            // becomes RunCommand's output and is discarded.
            RunCommand($"echo '{content}' | sudo tee -a {QuoteShellArgument(filePath)}");
        }

        public void WriteAllText(string filePath, string content)
        {
            // To avoid nested commands injection in string content
            if (content.Contains('\''))
            {
                throw new NotSupportedException($"Unsupported character(') in the file content: {content}");
            }

            // Same as AppendToFile, except that tee without -a truncates the file first, so the
            // file ends up as the content plus a newline.
            RunCommand($"echo '{content}' | sudo tee {QuoteShellArgument(filePath)}");
        }

        public void MoveFile(string filePath, string destinationPath)
        {
            // Both paths are shell-quoted; the move runs as root through sudo.
            RunCommand($"sudo mv {QuoteShellArgument(filePath)} {QuoteShellArgument(destinationPath)}");
        }

        public void RestartNetworkInterface(string interfaceName)
        {
            var quotedInterfaceName = QuoteShellArgument(interfaceName);
            // The ";" makes ifup run even when ifdown fails. The exit status checked by RunCommand
            // is ifup's.
            var command = $"sudo ifdown {quotedInterfaceName};sudo ifup {quotedInterfaceName}";
            RunCommand(command);
        }

        public byte[] GetPeerSitePublicKey(string hostAddress, int port)
        {
            UploadWorker();

            var command = $"./{c_workerRemotePath} get_peer_public_key {QuoteShellArgument(hostAddress)} {port}";
            // The worker prints the key as hex, which Convert.FromHexString turns into bytes. That
            // call throws FormatException on odd-length or non-hex output.
            var status = m_sshConnection.RunCommand(command, out var output);

            if (status == 0)
            {
                var key = Convert.FromHexString(output);
                s_logger.Info($"Public key for host address {hostAddress} and port {port} received successfully");
                return key;
            }

            throw new RemoteCommandException($"Failed to get public key for host address {hostAddress} and port {port}");
        }


        public (Version version, string branch) GetVersionInformationFromZvmDatabase(bool isExternalDb)
        {
            UploadWorker();

            string zvmVersionCommand;
            // Only the Kubernetes and external database case goes through the
            // configuration-service pod: it waits for the pod, copies the worker in and runs it
            // there with kubectl exec.
            if (GetZenritoDeploymentPlatform() == ZenritoDeploymentPlatform.Kubernetes & isExternalDb)
            {
                // Connecting to the external DB via the WCS pod
                var configurationPodName = GetConfigurationServicePodName();
                WaitForPodToBeConnectable(configurationPodName);
                CopyWorkerToPod(configurationPodName);

                // Note: kubectl exec commands require -- before the ZVM command for options that kubectl can understand
                var externalDbVersionInformationCommand = $"/app/{c_workerFileName} get_zvm_version_info";
                zvmVersionCommand = $"/snap/bin/microk8s kubectl exec {configurationPodName} -- {externalDbVersionInformationCommand}";
            }
            else
            {
                // In every other case the worker runs directly on the host.
                zvmVersionCommand = $"./{c_workerRemotePath} get_zvm_version_info";
            }

            (int status, string output) = RunCommandWithRetry(zvmVersionCommand, 120);

            // The command is retried for up to 120 seconds before this result is read.
            if (status == 0)
            {
                string[] versionInformation = output.Split(" ");
                if (versionInformation.Length > 1)
                {
                    var version = new Version(versionInformation[0]);
                    var name = versionInformation[1];
                    s_logger.Info("ZENRITO version information was received successfully");
                    return (version, name);
                }
            }

            throw new RemoteCommandException($"Failed to get ZENRITO version information");
        }

        /// <summary>
        /// Runs the command at least once and repeats it every second until it exits 0 or the
        /// timeout has passed. It returns the last status and output either way, so callers must
        /// check the status. A slow command can push the total past the timeout.
        /// </summary>
        private (int, string) RunCommandWithRetry(string command, int timeoutInSeconds)
        {
            TimeSpan retryTimeout = TimeSpan.FromSeconds(timeoutInSeconds);

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            int status;
            string output;
            while (true)
            {
                status = m_sshConnection.RunCommand(command, out output);

                if (status == 0)
                {
                    return (status, output);
                }

                if (stopwatch.ElapsedMilliseconds >= retryTimeout.TotalMilliseconds)
                {
                    break; // Timeout occurred
                }

                Thread.Sleep(1000);
            }
            return (status, output);
        }

        public byte[] GetDatabaseEncryptionKeyHash()
        {
            UploadWorker();

            // Like GetPeerSitePublicKey, the worker prints the hash as hex, and a non-zero exit
            // throws RemoteCommandException.
            var command = $"./{c_workerRemotePath} get_db_encrypt_key_hash";
            var status = m_sshConnection.RunCommand(command, out var output);

            if (status == 0)
            {
                var key = Convert.FromHexString(output);
                s_logger.Info($"Database encryption key hash received successfully");
                return key;
            }

            throw new RemoteCommandException($"Failed to get database encryption key hash");
        }

        public bool TestVCenterConnectivity(string hostAddress, string username, string password)
        {
            UploadWorker();

            // Sanitize user parameters to avoid shell parameter escaping
            hostAddress = hostAddress?.Replace("'", "'\\''");
            // Each value is later wrapped in single quotes, so every inner quote becomes '\''. For
            // example, the password a'b reaches the worker as 'a'\''b'.
            username = username.Replace("'", "'\\''");
            password = password.Replace("'", "'\\''");

            // The same number of seconds is passed to the worker as its last argument and used as
            // the SSH command timeout.
            var zvmCommandTimeout = Tweaks.VCenterResponseTimeoutInSeconds;
            var command = $"./{c_workerRemotePath} test_vcenter_connectivity '{hostAddress}' '{username}' '{password}' {zvmCommandTimeout}";
            // Any non-zero status gives false instead of an exception, so callers cannot tell a
            // refused connection from a worker failure.
            var status = m_sshConnection.RunCommand(command, out _, true, zvmCommandTimeout);

            if (status == 0)
            {
                s_logger.Info($"VCenter connectivity check completed successfully");
                return true;
            }

            s_logger.Info($"VCenter connectivity check failed");
            return false;
        }

        /// <summary>
        /// Upgrade the VRA system of the local site.
        /// </summary>
        public void UpgradeVra()
        {
            UploadWorker();

            var zvmCommandTimeout = Tweaks.UpgradeVraTimeoutInSeconds;
            var command = $"./{c_workerRemotePath} upgrade_vra";
            // On success, the trimmed worker output is logged as the identifier of the triggered
            // upgrade task.
            var status = m_sshConnection.RunCommand(command, out string output, false, zvmCommandTimeout);

            if (status == 0)
            {
                s_logger.Info($"VRA upgrade task triggered successfully, task identifier: {output.Trim()}");
                return;
            }

            throw new RemoteCommandException($"Failed to trigger VRA upgrade");
        }

        public bool IsKeycloakInstallationCompleted()
        {
            // sudo ls exits 0 only when the file can be listed, so a missing file or a failed sudo
            // both report false.
            var command = $"sudo ls {c_keycloakInstallationCompletionIndicationFilePath}";
            int status = m_sshConnection.RunCommand(command, out _);

            return status == 0;
        }

        public void ResetCommunicationSettings()
        {
            UploadWorker();

            var command = $"./{c_workerRemotePath} reset_communication_settings";
            // A non-zero exit throws RemoteCommandException with the worker output; on success the
            // output is logged.
            var status = m_sshConnection.RunCommand(command, out var output);

            if (status != 0)
            {
                throw new RemoteCommandException("Failed to reset communication settings: " + output);
            }

            s_logger.Info("Completed reset of communication settings successfully: " + output);
        }

        public string? GetWebUIHttpStatus()
        {
            const string headerPrefix = "HTTP/1.1 ";
            // -I with -X GET sends a GET request but prints only the response headers. --insecure
            // skips certificate verification, and --http1.1 makes the status line begin with the
            // expected prefix.
            var command = @"curl -I -X GET --http1.1 --insecure https://127.0.0.1";
            // curl's exit status is ignored; only its output is parsed.
            m_sshConnection.RunCommand(command, out var output);

            // Assuming the Web UI is working, output result includes at the first header result
            var statusLineEndIndex = output.IndexOf("\r\n");

            // For example, "HTTP/1.1 200 OK\r\nServer: ..." gives "200 OK". Output without CRLF,
            // or with any other first line, gives null.
            if (statusLineEndIndex > 0 && output.StartsWith(headerPrefix))
            {
                return output.Substring(headerPrefix.Length, statusLineEndIndex - headerPrefix.Length);
            }

            return null;
        }
        /// <summary>
        /// Any failure, from the worker upload or from the command, is logged as a warning and
        /// never thrown.
        /// </summary>
        public void UpdateTweaksLenient(bool isExternalDb)
        {
            try
            {
                UploadWorker();
                var command = $"./{c_workerRemotePath} update_tweaks";
                var status = m_sshConnection.RunCommand(command, out var output);

                if (status == 0)
                {
                    s_logger.Info("update tweaks completed successfully");
                }
                else
                {
                    s_logger.Warn("Failed to update tweaks: " + output);
                }
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to update tweaks");
            }
        }

        public void UpdatePeerSiteHostname(Guid siteIdentifier, string newHostname)
        {
            try
            {
                UploadWorker();
                // A Guid's default text form holds only hex digits and hyphens, so it is passed
                // unquoted; the host name is shell-quoted.
                var command = $"./{c_workerRemotePath} update_peer_hostname {siteIdentifier} {QuoteShellArgument(newHostname)}";
                // A non-zero exit is only logged as a warning, as are exceptions in the catch
                // below.
                var status = m_sshConnection.RunCommand(command, out var output);

                if (status != 0)
                {
                    s_logger.Warn("Failed to update peer hostname: " + output);
                }
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to update peer hostname");
            }
        }

        public (bool Success, string Error) RunAzurePreUpgradeValidations()
        {
            UploadWorker();

            var command = $"./{c_workerRemotePath} run_azure_pre_upgrade_validations";
            // This RunCommand overload returns stdout and stderr separately.
            var status = m_sshConnection.RunCommand(command, out var stdout, out var stderr);

            if (status == 0)
            {
                s_logger.Info($"Azure pre upgrade validations passed successfully");
                return (true, string.Empty);
            }

            // Stdout is preferred when it has text; otherwise stderr becomes the error returned to
            // the caller.
            var message = !string.IsNullOrEmpty(stdout) ? stdout : stderr;
            s_logger.Error(message ?? string.Empty);

            return (false, message);
        }

        public (bool Success, string Error) RunAwsPreUpgradeValidations()
        {
            UploadWorker();

            var command = $"./{c_workerRemotePath} run_aws_pre_upgrade_validations";
            // Same flow as the Azure validations, with the AWS worker subcommand.
            var status = m_sshConnection.RunCommand(command, out var stdout, out var stderr);

            if (status == 0)
            {
                s_logger.Info($"Aws pre upgrade validations passed successfully");
                return (true, string.Empty);
            }

            var message = !string.IsNullOrEmpty(stdout) ? stdout : stderr;
            s_logger.Error(message ?? string.Empty);

            return (false, message);
        }

        private bool IsFolderEmpty(string folderPath)
        {
            // Client must _not_ rely on the output string value (e.g. "0"),
            // differences appear across appliance versions where version u3 output is "2" when u4's output is "1" when the directory is empty
            string command = $"ls -l {folderPath} | wc -l";
            var status = m_sshConnection.RunCommand(command, out var output);
            if (status != 0)
            {
                throw new RemoteCommandException($"Failed to retrieve number of entries in folder {folderPath}");
            }

            // Parsing assumes wc prints a bare number. int.Parse throws on other output. This
            // relies on the first line of "ls -l" being the total line; before u4 an empty folder
            // shows one line more.
            var emptyFolderLineCount = VersionComparer.CompareVersionIgnoreRevision(GetZvmServiceVersion(), ZvmVersion.Z10U4) < 0 ? 2 : 1;
            // For example, on U4 or later an empty folder prints only the total line, so wc gives
            // 1 and 1 - 1 = 0 entries. Three files give 4 - 1 = 3. The check also downloads the
            // service DLL through GetZvmServiceVersion.
            var numberOfEntries = int.Parse(output) - emptyFolderLineCount; // Subtract the lines of an empty folder
            s_logger.Info($"{folderPath} contains {numberOfEntries} entries");
            return numberOfEntries == 0; // Empty directory contains zero entries
        }

        public bool IsZvmLogsFolderEmpty()
        {
            // The logs folder path is a constant and goes to ls unquoted.
            return IsFolderEmpty(c_zenritoLogsFolderPath);
        }

        public bool RefreshKubernetesCertificates(Version zenritoApplianceVersion)
        {
            // Below Z10U3 the refresh is skipped and reported as success.
            if (VersionComparer.CompareVersionIgnoreRevision(zenritoApplianceVersion, ZvmVersion.Z10U3) < 0)
            {
                s_logger.Info($"Appliance version: {zenritoApplianceVersion} is lower than {ZvmVersion.Z10U3}, skipping kubernetes certificates refresh");
                return true;
            }

            var refreshK8sCertsCommand = "sudo /snap/bin/microk8s refresh-certs --cert ca.crt";
            // Up to 10 attempts, with a 5-second pause after each failed attempt including the
            // last. A full failure therefore takes about 50 seconds plus command time.
            int retryAttempts = 10;
            for (int i = 0; i < retryAttempts; i++)
            {
                try
                {
                    // A non-zero status is retried without being logged; only exceptions are
                    // logged per attempt.
                    var status = m_sshConnection.RunCommand(refreshK8sCertsCommand, out var output);
                    if (status == 0)
                    {
                        s_logger.Info("Successfully refreshed kuberenets certificates");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    s_logger.Error(ex, $"Unable to refresh kubernetes certificate - attempt {i + 1} out of {retryAttempts}");
                }
                Thread.Sleep(5000);
            }

            s_logger.Info("Unable to refresh kubernetes certificates");
            return false;
        }

        public void DeleteCniInterface()
        {
            s_logger.Info("Attempting to delete cni0 interface");
            // Removes the cni0 bridge; a non-zero exit throws RemoteCommandException with the
            // command output.
            var deleteCniInterfaceCommand = $"sudo ip link delete cni0 type bridge";
            int status = m_sshConnection.RunCommand(deleteCniInterfaceCommand, out var output);
            if (status != 0)
            {
                throw new RemoteCommandException("Unable to delete cni0 interface. Got: '" + output + "'");
            }
            s_logger.Info("Successfully deleted cni0 interface");
        }

        public void UploadNetworkConfigScript()
        {
            var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObriRo.Resources.Network.network_config_change.bash");
            if (fileStream is null)
            {
                throw new Exception("Failed to load the network configuration change script from the assembly");
            }
            // Reads the whole embedded script using the stream's Length.
            var fileBytes = new BinaryReader(fileStream).ReadBytes((int)fileStream.Length);

            // The script goes to a fixed path in the zadmin home folder, which
            // ChangeNetworkInterfacesFile later runs.
            UploadFile(fileBytes, c_networkChangeScriptPath);

            var chModCommand = $"sudo chmod +x {c_networkChangeScriptPath}";
            if (m_sshConnection.RunCommand(chModCommand, out var output) != 0)
            {
                throw new RemoteCommandException("Unable to change permissions for network config script: " + output);
            }
        }

        public string ReadNetworkInterfacesFile()
        {
            // The exit status is ignored, so a failed cat returns whatever output the command
            // produced.
            m_sshConnection.RunCommand("cat /etc/network/interfaces", out var networkInterfacesFile);
            return networkInterfacesFile;
        }

        public void ChangeNetworkInterfacesFile(string tempFilePath)
        {
            // Needs UploadNetworkConfigScript to have placed and marked the script first. The
            // temporary file path is shell-quoted.
            var command = $"{c_networkChangeScriptPath} {QuoteShellArgument(tempFilePath)}";
            if (m_sshConnection.RunCommand(command, out var output) != 0)
            {
                throw new RemoteCommandException("Error running network confiugration change script: " + output);
            }
        }

        public void ExecuteUninstallInstallationService()
        {
            s_logger.Info("Attempting to uninstall the installation service pod");
            // Loads the embedded script, uploads it, marks it executable and runs it. Each step
            // throws on failure, so a later step never runs after an earlier one fails.
            var fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ObriRo.Resources.UninstallInstallationService.bash");
            if (fileStream is null)
            {
                throw new Exception("Failed to load the uninstall installation service script from the assembly");
            }
            var fileBytes = new BinaryReader(fileStream).ReadBytes((int)fileStream.Length);

            s_logger.Info("Uploading the uninstall installation service script");
            UploadFile(fileBytes, c_uninstallInstallationServiceScriptPath);

            var chModCommand = $"sudo chmod +x {c_uninstallInstallationServiceScriptPath}";
            s_logger.Info("Changing permissions for the uninstall installation service script");
            if (m_sshConnection.RunCommand(chModCommand, out var output) != 0)
            {
                throw new RemoteCommandException("Unable to change permissions for uninstall installation service script: " + output);
            }

            var command = c_uninstallInstallationServiceScriptPath;
            s_logger.Info("Executing the uninstall installation service script");
            if (m_sshConnection.RunCommand(command, out var scriptOutput) != 0)
            {
                throw new RemoteCommandException("Error running uninstall installation service script: " + scriptOutput);
            }

            s_logger.Info("Successfully uninstalled the installation service pod");
        }

        private string GetConfigurationServicePodName()
        {
            // Note: WCS is running also for configuration-only node, but that function supports only for all-in-one deployment
            return GetPodName(c_configurationServiceContainerName);
        }

        private string GetZvmDbPodName()
        {
            // Resolves through GetPodName, so it throws unless exactly one pod runs a zvm-db
            // container.
            return GetPodName(c_zvmDbContainerName);
        }

        private string GetZvmServicePodName()
        {
            return GetPodName(c_zvmServiceContainerName);
        }

        private string GetPodName(string containerName)
        {
            // This command outputs pair for each container: "pod name, container name"
            var kubectlCommand = $"/snap/bin/microk8s kubectl get pods -o jsonpath='{{range .items[*]}}{{.metadata.name}}{{range .spec.containers[*]}}{{\",\"}}{{.name}}{{\"\\n\"}}{{end}}{{end}}'";
            // Doubled braces in the C# interpolated string become single braces, so kubectl sees a
            // jsonpath that prints one line per container, e.g. "zvm-db-abc,zvm-db".
            var status = m_sshConnection.RunCommand(kubectlCommand, out var output);
            if (status != 0)
            {
                throw new UnsupportedDeploymentException("Unable to obtain list of pods");
            }

            // KubectlOutputParser picks the pods whose container name matches. Zero or more than
            // one match throws UnsupportedDeploymentException, so exactly one pod is required.
            var podNames = KubectlOutputParser.GetPodNamesByContainerName(containerName, output);

            if (podNames.Count == 0)
            {
                throw new UnsupportedDeploymentException($"No pods using the {containerName} container were found");
            }

            if (podNames.Count > 1)
            {
                throw new UnsupportedDeploymentException($"Mutiple running pods using the {containerName} container were found");
            }

            return podNames[0];
        }

        public void StopKubernetes()
        {
            int exitStatus = 0;
            string? text = null;

            RetryUtils.WithoutReturnValue(() =>
            {
                // Each attempt has a 90-second SSH timeout. A non-zero exit is thrown so that
                // RetryUtils sees it as a failed attempt.
                exitStatus = m_sshConnection.RunCommand($"/snap/bin/microk8s stop", out text, false, 90);
                if (exitStatus != 0)
                {
                    s_logger.Warn("Unable to stop microk8s: " + text);
                    throw new RemoteCommandException("Unable to stop microk8s: " + text);
                }
            }, 3, 30);
        }

        public void StartKubernetes()
        {
            int exitStatus = 0;
            string? text = null;

            RetryUtils.WithoutReturnValue(() =>
            {
                // Same pattern as StopKubernetes, with "microk8s start".
                exitStatus = m_sshConnection.RunCommand($"/snap/bin/microk8s start", out text, false, 90);
                if (exitStatus != 0)
                {
                    s_logger.Warn("Unable to start microk8s: " + text);
                    throw new RemoteCommandException("Unable to start microk8s: " + text);
                }
            }, 3, 30);
        }

        /// <summary>
        /// Polls kubectl version every 5 seconds until it exits 0 or the Tweaks timeout passes,
        /// with at least one attempt, and returns whether it succeeded.
        /// </summary>
        public bool WaitForKubernetesConnectivity()
        {
            var kubernetesTimeout = Tweaks.KubernetesConnectivityTimeoutInSeconds;
            TimeSpan timeOut = TimeSpan.FromSeconds(kubernetesTimeout);

            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            while (true)
            {
                string queryResult;
                int status = m_sshConnection.RunCommand("/snap/bin/microk8s kubectl version", out queryResult);
                if (status == 0)
                {
                    return true;
                }

                if (stopwatch.ElapsedMilliseconds >= timeOut.TotalMilliseconds)
                {
                    break; // Timeout occurred
                }

                Thread.Sleep(5000);
            }

            return false;
        }

        public bool WaitForPodsToBeReady()
        {
            int podReadyTimeoutSeconds = Tweaks.ContainerInstanceStartTimeoutInSeconds;

            // confirm that all non-jobs pods are initialized
            var waitForInitializedPodsCommand = @$"/snap/bin/microk8s.kubectl wait --selector='!job-name' --for=condition=Initialized pods --all -A --timeout={podReadyTimeoutSeconds}s";
            // The SSH timeout is 5 seconds longer than kubectl's own, so kubectl can report its
            // timeout before SSH gives up. Pods carrying a job-name label are excluded because
            // finished jobs never become Ready.
            int status = m_sshConnection.RunCommand(waitForInitializedPodsCommand, out var output, false, podReadyTimeoutSeconds + 5);
            if (status != 0)
            {
                return false;
            }

            // confirm that all non-jobs pods are ready
            var waitCommand = @$"/snap/bin/microk8s.kubectl wait --selector='!job-name' --for=condition=Ready pods --all -A --timeout={podReadyTimeoutSeconds}s";
            // Readiness is only checked after all pods are initialized; either failure gives
            // false.
            status = m_sshConnection.RunCommand(waitCommand, out output, false, podReadyTimeoutSeconds + 5);
            if (status != 0)
            {
                return false;
            }

            return true;
        }

        private bool WaitForPodToBeConnectable(string podName)
        {
            // It's not enough checking pod or container status, so a command is executed inside the pod.
            int waitCommandSuccessStatus = 0;
            TimeSpan startTimeout = TimeSpan.FromSeconds(Tweaks.ContainerInstanceStartTimeoutInSeconds);
            // A successful echo inside the pod shows that exec into it works, which is what the
            // later kubectl cp and exec calls need.
            var waitCommand = $"/snap/bin/microk8s kubectl exec {podName} -- echo Hello";

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            while (true)
            {
                var waitCommandStatus = m_sshConnection.RunCommand(waitCommand, out _);
                // Retries every 10 seconds until the container start timeout passes, with at least
                // one attempt, and returns false on timeout.
                if (waitCommandStatus == waitCommandSuccessStatus)
                {
                    return true;
                }

                if (stopWatch.ElapsedMilliseconds >= startTimeout.TotalMilliseconds)
                {
                    break; // Timeout occurred
                }

                Thread.Sleep(10000);
            }

            return false;
        }

        private bool WaitForPodHaveAssociatedIpAddress(string podName)
        {
            // Displayed when there is no IP address. Workaround to avoid using retry policy to disable handling "status != 0" for other reasons
            var noIpAddressOutput = "<no value>";

            // The overall wait reuses the pod restart timeout from Tweaks.
            var timeOut = TimeSpan.FromSeconds(Tweaks.PodRestartCommandTimeoutInSeconds);
            // Quadruple braces in the interpolated string reach the shell as {{.status.podIP}},
            // the Go template that kubectl evaluates. It prints "<no value>" while no IP is
            // assigned.
            var commandText = $"/snap/bin/microk8s kubectl get pod {podName} --template \"{{{{.status.podIP}}}}\"";

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            while (true)
            {
                var status = m_sshConnection.RunCommand(commandText, out var output);

                // Success needs both exit status 0 and output other than the no-IP text; otherwise
                // it waits 10 seconds and tries again.
                if (status == 0 && output != noIpAddressOutput)
                {
                    return true;
                }

                if (stopWatch.ElapsedMilliseconds >= timeOut.TotalMilliseconds)
                {
                    break; // Timeout occurred
                }

                Thread.Sleep(10000);
            }

            return false;
        }
    }
}
