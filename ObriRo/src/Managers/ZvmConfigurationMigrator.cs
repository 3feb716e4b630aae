/*
 * Copies configuration from the local machine to the remote appliance and prepares the database
 * the appliance will use. Migrate drives the sequence. ReadZvmConfiguration first fills the fields
 * with local files and settings. Then either a local database is backed up, uploaded and restored
 * remotely, or an external database may be cloned under a new name. WriteZenritoConfiguration then
 * writes files and storage properties, and upgrade scripts and communication settings follow. The
 * fields carry state between these private steps, so each holds a value only once Migrate has
 * passed the step that sets it. Database failures are logged and rethrown as typed exceptions,
 * while GUI tweak and VPG file read problems are only logged.
 */
using System.Data.SqlClient;
using NLog;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Helpers;
using ObriRo.Utilities;

namespace ObriRo.Managers
{
    public class ZvmConfigurationMigrator
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Host and database name that the storage properties are rewritten to when a local
        /// database moves into the appliance; the name is also the restore target in Migrate.
        /// </summary>
        private const string c_zenritoInternalDatabaseServerHostAddress = "zvm-db";
        private const string c_zenritoInternalDatabaseName = "zvm_db";
        /// <summary>
        /// Port pair treated as the default communication settings; any other pair counts as
        /// custom.
        /// </summary>
        private const int c_defaultHttpPort = 9080;
        private const int c_defaultHttpsPort = 9669;

        private IZvmLocalAccessor m_zvmLocalAccessor;
        private IZenritoRemoteAccessor m_zenritoRemoteAccessor;

        /// <summary>
        /// Set only by BackupInternalDatabase, so it stays null when an external database is used.
        /// </summary>
        private string m_databaseName;
        private string m_storagePropertiesXml;
        private string m_databasePassword;
        private byte[] m_databaseEncryptionKey;
        private byte[] m_sharedSecret;
        private byte[] m_zvmCertificateBytes;
        private byte[] m_zsspCertificateBytes;
        private string m_guiTweaks;
        private List<string> m_exportedVpgSettingsFiles;
        private string m_transmitterConfigXml;
        private string m_supportedUpdatesText;

        /// <summary>
        /// Filled during the database step: the local backup path used for the upload, or the
        /// external backup file name and the clone's name. m_newExternalDbName stays null when no
        /// clone was made, and WriteZenritoConfiguration checks this.
        /// </summary>
        private string m_localDatabaseBackupPath;
        private string m_externalDatabaseBackupFileName;
        private string m_newExternalDbName;

        public ZvmConfigurationMigrator(IZvmLocalAccessor zvmLocalAccessor, IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            m_zvmLocalAccessor = zvmLocalAccessor;
            m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        }

        /// <summary>
        /// migrationStage is passed by ref so the caller's variable shows the current stage,
        /// including the 10% upload steps set inside UploadDatabase. If a step throws, it still
        /// holds the stage that failed.
        /// </summary>
        public void Migrate(ref MigrationStage migrationStage)
        {
            // Must run first, because every later step reads the fields it fills, starting with
            // the storage properties checked below.
            ReadZvmConfiguration();

            bool localDbIsUsed = StoragePropertiesHelper.IsLocalDB(m_storagePropertiesXml);

            if (localDbIsUsed)
            {
                migrationStage = MigrationStage.BackingUpInternalDatabase;
                BackupInternalDatabase();

                migrationStage = MigrationStage.UploadingInternalDatabase;
                UploadDatabase(ref migrationStage);

                migrationStage = MigrationStage.RestoringInternalDatabase;

                // The original exception is logged and replaced by DatabaseRestoreException.
                try
                {
                    m_zenritoRemoteAccessor.RestoreDatabase(m_databaseName, c_zenritoInternalDatabaseName);
                }
                catch (Exception e)
                {
                    s_logger.Error(e, "Failed to restore internal database");
                    throw new DatabaseRestoreException();
                }

            }
            else if (!Tweaks.SkipExternalDatabaseCloning && (MigrationSettings.IsUpgradeMode || ShouldCloneOnMigrationToSameVersion()))
            {
                // An external database is cloned only when the tweak does not turn cloning off and
                // either upgrade mode is set or ShouldCloneOnMigrationToSameVersion holds;
                // otherwise the appliance keeps the current database name.
                m_newExternalDbName = CloneExternalDatabase();
            }

            migrationStage = MigrationStage.UploadingConfiguration;
            WriteZenritoConfiguration();

            // Runs after the configuration is written. ResetCommunicationSettings comes last and
            // acts only when the ports differ from the defaults.
            UpgradeDatabase(localDbIsUsed);
            ResetCommunicationSettings();
        }

        private bool ShouldCloneOnMigrationToSameVersion()
        {
            // True when the Linux service version, compared without revision, is Z10U5 or later,
            // or when the ports are custom.
            return VersionComparer.CompareVersionIgnoreRevision(MigrationSettings.LinuxZvmServiceVersion, ZvmVersion.Z10U5) >= 0 || IsCustomCommunicationSettings();
        }

        private bool IsCustomCommunicationSettings()
        {
            // Queried from the local database on each call, so one run of Migrate may read it
            // twice.
            CommunicationSettings communicationSettings = m_zvmLocalAccessor.GetDatabaseAccessor().GetCommunicationSettings();
            return communicationSettings.HttpPort != c_defaultHttpPort || communicationSettings.HttpsPort != c_defaultHttpsPort;
        }

        private void ResetCommunicationSettings()
        {
            if (IsCustomCommunicationSettings())
            {
                m_zenritoRemoteAccessor.ResetCommunicationSettings();
            }
        }

        private void ReadZvmConfiguration()
        {
            s_logger.Info("Reading ZVM configuration files");

            m_storagePropertiesXml = m_zvmLocalAccessor.ReadStoragePropertiesXml();
            m_databasePassword = m_zvmLocalAccessor.ReadDatabasePassword();
            m_databaseEncryptionKey = m_zvmLocalAccessor.ReadDatabaseEncryptionKey();
            m_sharedSecret = m_zvmLocalAccessor.ReadSharedSecret();
            m_zvmCertificateBytes = m_zvmLocalAccessor.ReadZvmCertificateBytes();
            m_zsspCertificateBytes = m_zvmLocalAccessor.ReadZsspCertificateBytes();
            m_guiTweaks = m_zvmLocalAccessor.ReadGuiTweaks();
            m_exportedVpgSettingsFiles = m_zvmLocalAccessor.ListExportedVpgSettingsFiles();
            m_transmitterConfigXml = m_zvmLocalAccessor.ReadTransmitterConfigXml();

            // Supported updates are read only on HyperV and the field stays null elsewhere.
            // WriteZenritoConfiguration writes it only on HyperV outside upgrade mode.
            if (MigrationSettings.HypervisorPlatformType == PlatformType.HyperV)
            {
                m_supportedUpdatesText = m_zvmLocalAccessor.ReadSupportedUpdates();
            }
        }

        private void BackupInternalDatabase()
        {
            string serverHostAddress = StoragePropertiesHelper.GetServerHostAddress(m_storagePropertiesXml);
            m_databaseName = StoragePropertiesHelper.GetDatabaseName(m_storagePropertiesXml);
            string userName = StoragePropertiesHelper.GetUserName(m_storagePropertiesXml);

            string executableDirectoryPath = AppContext.BaseDirectory;
            // The timestamp goes down to the second, so separate runs in the application directory
            // get different backup file names.
            string backupFileName = "ZvmDatabaseBackup_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".bak";
            m_localDatabaseBackupPath = Path.Combine(executableDirectoryPath, backupFileName);

            var localDbAccessor = new LocalDbAccessor(serverHostAddress, m_databaseName, userName, m_databasePassword);

            try
            {
                // A failure is logged and rethrown as InternalDatabaseBackupException.
                localDbAccessor.BackupDatabase(m_databaseName, m_localDatabaseBackupPath);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Failed to backup internal database");
                throw new InternalDatabaseBackupException();
            }
        }

        private void UploadDatabase(ref MigrationStage migrationStage)
        {
            // The stream is wrapped so its read position can be reported as a percentage while the
            // remote accessor reads it.
            FileStream databaseBackupFileStream = new FileStream(m_localDatabaseBackupPath, FileMode.Open, FileAccess.Read);
            StreamWithReadProgress databaseBackupFileStreamWithProgress = new StreamWithReadProgress(databaseBackupFileStream);

            bool isUploadInProgress = true;
            bool isUploadSucceeded = false;

            // The upload runs on its own thread while this thread polls, so progress can be
            // published through the ref stage parameter.
            new Thread(() =>
            {
                try
                {
                    m_zenritoRemoteAccessor.UploadDatabase(databaseBackupFileStreamWithProgress);
                    // Success is recorded before the in-progress flag is cleared, so when the loop
                    // ends after a completed upload, isUploadSucceeded is already true.
                    isUploadSucceeded = true;
                    isUploadInProgress = false;
                }
                catch (Exception e)
                {
                    // Upload errors are only logged here; the failure surfaces as
                    // UploadFileException after the loop.
                    isUploadInProgress = false;
                    s_logger.Error(e, "Failed to upload internal database");
                }
            }).Start();

            while (isUploadInProgress) 
            {
                // Polls once a second; the loop ends only when the thread clears
                // isUploadInProgress.
                Thread.Sleep(1000);

                decimal progressInPercents = databaseBackupFileStreamWithProgress.ProgressInPercents;
                
                var oldMigrationStage = migrationStage;
                // Example: 47.3 percent maps to UploadingInternalDatabase40Percent. A log line is
                // written only when the bucket changes.
                migrationStage = GetMigrationStageFromUploadingInternalDatabaseProgress(progressInPercents);
                if (migrationStage != oldMigrationStage)
                {
                    s_logger.Info($"Migration stage changed to {migrationStage}");
                }
            }

            if (!isUploadSucceeded)
            {
                throw new UploadFileException();
            }
        }

        private string CloneExternalDatabase()
        {
            s_logger.Info("Cloning external database");
            IDbAccessor dbAccessor = m_zvmLocalAccessor.GetDatabaseAccessor();
            // Reads the storage properties file again to get the current database name.
            var currentDBName = StoragePropertiesHelper.GetDatabaseName(m_zvmLocalAccessor.ReadStoragePropertiesXml());
            // The backup name carries only the day, for example zvm_prod_<date>.bak for a database
            // named zvm_prod. It is a bare file name, and TryDeleteBackupFile later prefixes it
            // with the server's backup directory.
            m_externalDatabaseBackupFileName = currentDBName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".bak";

            try
            {
                s_logger.Info("Backing up external database");
                dbAccessor.BackupDatabase(currentDBName, m_externalDatabaseBackupFileName);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Error backing up external database");
                throw new ExternalDatabaseBackupException();
            }

            IEnumerable<string> databaseNames;
            try
            {
                // The names already on the server let GenerateNewDatabaseName pick a suffix above
                // those in use by matching names.
                databaseNames = dbAccessor.GetNamesOfDatabasesOnServer();
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Unable to retrieve database names from the server");
                throw new ExternalDatabaseBackupException();
            }

            string newDBName = GenerateNewDatabaseName(currentDBName, databaseNames);
            s_logger.Info("New database name is " + newDBName);
            try
            {
                // Restoring the backup under a new name and new file paths creates a copy; the
                // current database is left in place.
                var (newMdfFilePath, newLdfFilePath) = GenerateNewDatabaseFilePaths(newDBName, dbAccessor);
                s_logger.Info("Restoring external database database using mdf path: " + newMdfFilePath + " and ldf path: " + newLdfFilePath);
                dbAccessor.RestoreDatabase(currentDBName, newDBName, m_externalDatabaseBackupFileName, newMdfFilePath, newLdfFilePath);
            }
            catch (Exception e)
            {
                s_logger.Error(e, "Unable to restore external database");
                throw new ExternalDatabaseBackupException();
            }


            // Deleting the backup is best effort, and the clone's name is returned even if
            // deletion fails.
            TryDeleteBackupFile(m_externalDatabaseBackupFileName, dbAccessor);
            return newDBName;
        }

        /// <summary>
        /// A trailing _number on the current name is split off as the current suffix, and the rest
        /// becomes the base; otherwise the whole name is the base and the suffix is -1. Example:
        /// current zvm_db_3, with zvm_db_3 and zvm_db_5 on the server, gives base zvm_db, maximum 5
        /// and result zvm_db_6.
        /// </summary>
        internal static string GenerateNewDatabaseName(string currentDbName, IEnumerable<string> databaseNames)
        {
            s_logger.Info("Generating new database name");
            string dbNameWithoutSuffix = currentDbName;
            int currentSuffixNumber = -1;
            var currentNameSplit = currentDbName.Split('_');
            
            if(int.TryParse(currentNameSplit[^1], out int currentDBIndex))
            {
                dbNameWithoutSuffix = currentDbName[..currentDbName.LastIndexOf('_')];
                currentSuffixNumber = currentDBIndex;
            }

            // Names starting with the base are scanned for a numeric last segment. When none has
            // one, DefaultIfEmpty makes the maximum 0, so zvm_db with only zvm_db on the server
            // becomes zvm_db_1.
            int maxExistingSuffix = databaseNames
                .Where(n => n.StartsWith(dbNameWithoutSuffix))
                .Select(n => n.Split('_')[^1])
                .Where(n => int.TryParse(n, out int _))
                .Select(n => int.Parse(n))
                .DefaultIfEmpty()
                .Max();

            // Taking the larger of the current suffix and the next free one keeps the new suffix
            // from falling below the current one.
            var newSuffixNumber = Math.Max(currentSuffixNumber, maxExistingSuffix + 1);

            return $"{dbNameWithoutSuffix}_{newSuffixNumber}";
        }

        private (string newMdfFilePath, string newLdfFilePath) GenerateNewDatabaseFilePaths(string newDbName, IDbAccessor dbAccessor)
        {
            s_logger.Info("Generating new database file paths");
            
            // Both files of the current database get the same new name, keeping their folders and
            // extensions.
            var (currentMdfFilePath, currentLdfFilePath) = dbAccessor.GetDatabaseFilesPaths();
            return (ReplaceDatabaseNameInFilePath(currentMdfFilePath, newDbName), ReplaceDatabaseNameInFilePath(currentLdfFilePath, newDbName));
        }

        private string ReplaceDatabaseNameInFilePath(string fullPath, string newDbName)
        {
            // Either separator is accepted, so both backslash and forward-slash paths work.
            // Example: C:\Data\zvm_db.mdf with zvm_db_1 gives C:\Data\zvm_db_1.mdf. With no
            // separator the index is -1 and the prefix is empty.
            var lastDirectorySeparationCharacterIndex = Math.Max(fullPath.LastIndexOf("\\"), fullPath.LastIndexOf('/'));

            var lastDotIndex = fullPath.LastIndexOf(".");

            var newDbFilePath = fullPath[..(lastDirectorySeparationCharacterIndex + 1)] + newDbName;
            // When there is no dot, no extension is appended.
            if(lastDotIndex != -1)
            {
                newDbFilePath += fullPath[lastDotIndex..];
            }
            return newDbFilePath;
        }

        private void UpgradeDatabase(bool isLocalDB)
        {
            s_logger.Info("Starting Database upgrade");
            var upgradeScriptsProvider = new UpgradeScriptsProvider(m_zvmLocalAccessor.GetDatabaseAccessor());
            // Upgrade mode selects scripts using both the Windows and Linux service versions; a
            // plain migration selects migrate-only scripts by the Linux version alone.
            var upgradeScripts = MigrationSettings.IsUpgradeMode
                ? upgradeScriptsProvider.GetUpgradeScriptsInOrder(MigrationSettings.WindowsZvmServiceVersion, MigrationSettings.LinuxZvmServiceVersion) 
                : upgradeScriptsProvider.GetMigrateOnlyScriptsInOrder(MigrationSettings.LinuxZvmServiceVersion);

            // An empty list returns before any remote call.
            if (upgradeScripts.Count == 0)
            {
                s_logger.Info("No upgrade scripts needed to run");
                return;
            }

            try
            {
                // The scripts are uploaded in one call and then executed by key, in the order the
                // provider returned them.
                m_zenritoRemoteAccessor.UploadUpgradeScripts(upgradeScripts);
            }
            catch (Exception e)
            {
                s_logger.Error("Failed to upload upgrade scripts: " + e.Message);
                throw new DatabaseUpgradeException();
            }

            try
            {
                var orderedKeys = upgradeScripts.Select(script => script.Item1).ToList();
                // The second argument is true when an external database is used.
                m_zenritoRemoteAccessor.ExecuteUpgradeScripts(orderedKeys, !isLocalDB);
            }
            catch (Exception e)
            {
                s_logger.Error("Failed to execute upgrade scripts: " + e.Message);
                throw new DatabaseUpgradeException();
            }
        }
        
        private void TryDeleteBackupFile(string backupFileName, IDbAccessor dbAccessor)
        {
            try
            {
                // The backup file lives on the database server, so its full path is built from the
                // server's backup directory and a forward slash. Any failure is logged at info
                // level and migration continues.
                var dbBackupDirectoryPath = dbAccessor.GetBackupDirectoryPath();
                dbAccessor.DeleteBackupFile(dbBackupDirectoryPath + $"/{backupFileName}");
            }
            catch (Exception e)
            {
                s_logger.Info($"Unable to delete database backup file ({backupFileName}): {e.Message}. Proceeding with migration without deleting the file.");
                return;
            }
                
            s_logger.Info("Successfully deleted database backup file");
        }

        private MigrationStage GetMigrationStageFromUploadingInternalDatabaseProgress(decimal progressInPercents)
        {
            // Progress is mapped into 10% buckets by checking thresholds from the top down; below
            // 10 the stage stays UploadingInternalDatabase.
            if (progressInPercents >= new decimal(90))
            {
                return MigrationStage.UploadingInternalDatabase90Percent;
            }
            else if (progressInPercents >= new decimal(80))
            {
                return MigrationStage.UploadingInternalDatabase80Percent;
            }
            else if (progressInPercents >= new decimal(70))
            {
                return MigrationStage.UploadingInternalDatabase70Percent;
            }
            else if (progressInPercents >= new decimal(60))
            {
                return MigrationStage.UploadingInternalDatabase60Percent;
            }
            else if (progressInPercents >= new decimal(50))
            {
                return MigrationStage.UploadingInternalDatabase50Percent;
            }
            else if (progressInPercents >= new decimal(40))
            {
                return MigrationStage.UploadingInternalDatabase40Percent;
            }
            else if (progressInPercents >= new decimal(30))
            {
                return MigrationStage.UploadingInternalDatabase30Percent;
            }
            else if (progressInPercents >= new decimal(20))
            {
                return MigrationStage.UploadingInternalDatabase20Percent;
            }
            else if (progressInPercents >= new decimal(10))
            {
                return MigrationStage.UploadingInternalDatabase10Percent;
            }
            else
            {
                return MigrationStage.UploadingInternalDatabase;
            }
        }

        private void WriteZenritoConfiguration()
        {
            // GUI tweaks fall back to an empty string on any read or parse error instead of
            // stopping the migration.
            string guiTweaksToWrite = GetGuiTweaksToWrite();

            m_zenritoRemoteAccessor.WriteDataProtectionFiles();
            m_zenritoRemoteAccessor.WriteZvmCertificate(m_zvmCertificateBytes);
            m_zenritoRemoteAccessor.WriteZsspCertificate(m_zsspCertificateBytes);
            m_zenritoRemoteAccessor.WriteGuiTweaks(guiTweaksToWrite);
            MigrateExportedVpgSettingsFiles();

            // The transmitter configuration is written only when the Linux version equals
            // Tweaks.KnobcreekU2ZvmServiceVersion, ignoring revision.
            if (VersionComparer.CompareVersionIgnoreRevision(MigrationSettings.LinuxZvmServiceVersion, Tweaks.KnobcreekU2ZvmServiceVersion) == 0)
            {
                m_zenritoRemoteAccessor.WriteTransmitterConfigXml(m_transmitterConfigXml);
            }

            // Outside HyperV the field is null and is not written.
            if (MigrationSettings.HypervisorPlatformType == PlatformType.HyperV && !MigrationSettings.IsUpgradeMode)
            {
                m_zenritoRemoteAccessor.WriteSupportedUpdates(m_supportedUpdatesText);
            }

            m_zenritoRemoteAccessor.WriteDatabaseEncryptionKey(m_databaseEncryptionKey);
            m_zenritoRemoteAccessor.WriteSharedSecret(m_sharedSecret);

            // For a local database, the storage properties are pointed at the appliance's internal
            // database: SQL Server provider, host zvm-db, the internal user and database zvm_db.
            // The password comes from the appliance instead of the local one.
            if (StoragePropertiesHelper.IsLocalDB(m_storagePropertiesXml))
            {
                s_logger.Info("LocalDB database is being used");
                m_storagePropertiesXml = StoragePropertiesHelper.UpdateProviderToSqlServer(m_storagePropertiesXml);
                m_storagePropertiesXml = StoragePropertiesHelper.UpdateServerHostAddress(m_storagePropertiesXml, c_zenritoInternalDatabaseServerHostAddress);
                m_storagePropertiesXml = StoragePropertiesHelper.UpdateUserName(m_storagePropertiesXml, ZenritoRemoteAccessor.ZenritoInternalDatabaseUserName);
                m_storagePropertiesXml = StoragePropertiesHelper.UpdateDatabaseName(m_storagePropertiesXml, c_zenritoInternalDatabaseName);

                m_databasePassword = m_zenritoRemoteAccessor.GetZenritoInternalDatabasePassword();
            }
            else
            {
                s_logger.Info("External database is being used");
                // The appliance uses the clone made in Migrate, in upgrade mode or on a same-version
                // migration, so the Windows ZVM's own database stays as it was.
                if (m_newExternalDbName != null)
                {
                    m_storagePropertiesXml = StoragePropertiesHelper.UpdateDatabaseName(m_storagePropertiesXml, m_newExternalDbName);
                }
            }

            // Written last, after every other file, with the password chosen above.
            m_zenritoRemoteAccessor.WriteStorageProperties(m_storagePropertiesXml, m_databasePassword);
        }

        /// <summary>
        /// Returns the tweaks that differ from the defaults in the local definitions; in upgrade
        /// mode that result is filtered again against the appliance's definitions. A failure at any
        /// step is logged as a warning and yields an empty string, so no tweaks are written and the
        /// migration goes on.
        /// </summary>
        private string GetGuiTweaksToWrite()
        {
            string localTweaksDefinitions;

            try
            {
                localTweaksDefinitions = m_zvmLocalAccessor.ReadGuiTweaksDefinitions();
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to read tweaksdefs.json");
                return string.Empty;
            }

            string knobcreekNonDefaultTweaks;

            try
            {
                knobcreekNonDefaultTweaks = GuiTweaksHelper.GetNonDefaultTweaks(m_guiTweaks, localTweaksDefinitions);
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to compute Knobcreek non-default GUI tweaks");
                return string.Empty;
            }

            s_logger.Info($"Non-default tweaks in Knobcreek: {knobcreekNonDefaultTweaks}");

            // Outside upgrade mode, or when nothing is non-default, the local result is final.
            if (!MigrationSettings.IsUpgradeMode || knobcreekNonDefaultTweaks == string.Empty)
            {
                return knobcreekNonDefaultTweaks;
            }

            string remoteTweaksDefinitions;

            try
            {
                remoteTweaksDefinitions = m_zenritoRemoteAccessor.ReadGuiTweaksDefinitions();
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to read tweaksdefs.json from remote ZVMA");
                return string.Empty;
            }

            try
            {
                return GuiTweaksHelper.GetNonDefaultTweaks(knobcreekNonDefaultTweaks, remoteTweaksDefinitions);
            }
            catch (Exception e)
            {
                s_logger.Warn(e, "Failed to compute GUI tweaks to write");
                return string.Empty;
            }
        }

        private void MigrateExportedVpgSettingsFiles()
        {
            // Unreadable files are skipped with a warning. Errors from the remote write are not
            // caught and stop the migration.
            foreach (string path in m_exportedVpgSettingsFiles)
            {
                string xmlText;

                try
                {
                    xmlText = File.ReadAllText(path);

                }
                catch (Exception e)
                {
                    s_logger.Warn(e, "Unable to read VPG settings file content");
                    continue;
                }

                // Only the file name, without its folder, is passed to the remote write.
                string fileName = Path.GetFileName(path);

                m_zenritoRemoteAccessor.WriteVpgSettingsFile(fileName, xmlText);
            }
        }
    }
}
