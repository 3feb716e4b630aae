/*
 * Reads site, peer, version, license and settings data from a SQL Server database, and runs
 * server-side backup, restore, backup-file deletion and permission checks through ADO.NET. Most
 * public methods build their own SqlConnection from the abstract ConnectionString that a subclass
 * supplies, open it through OpenConnection, run a query, map the columns by ordinal into
 * primitives, tuples or settings objects, and dispose the connection before returning. Apart from
 * the static logger and that connection string, no state is kept between calls. A few steps share
 * one connection: RestoreDatabase reads the backup's logical file names before issuing RESTORE,
 * and GetAdvancedSiteSettings loads email recipients after the main settings row. Depending on the
 * method, missing rows give null, false, an empty list or default fields, or throw
 * InvalidDataException.
 */
using System.Data.SqlClient;
using NLog;
using System.Collections.Generic;
using System.Data;
using ObriRo.Exceptions;
using ObriRo.Accessors.SiteSettings;
using System;
using ObriRo.Helpers;
using System.Linq;
using System.IO;

namespace ObriRo.Accessors
{
    /// <summary>
    /// Subclasses only supply ConnectionString; all query text, column mapping and error handling
    /// here is shared by every subclass.
    /// </summary>
    public abstract class DbAccessor : IDbAccessor
    {
        /// <summary>
        /// One logger shared by all instances and subclasses; it records connection failures, empty
        /// results, and several values read back, such as the external IP, bucket name and tweak
        /// values.
        /// </summary>
        private static readonly Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only GetZvmVersionInformation and GetSiteManagementDetails use this constant; the other
        /// queries on the same table spell the name out, so renaming the table means changing the
        /// constant and those literals.
        /// </summary>
        protected const string c_siteConfigurationStorageObjectTableName = "SiteConfigurationStorageObject";

        /// <summary>
        /// Construction only goes through a subclass, which has to provide ConnectionString.
        /// </summary>
        protected DbAccessor()
        {
        }

        /// <summary>
        /// Read each time a method creates its SqlConnection. SqlClient pools connections by the
        /// exact connection-string text, so a stable string lets the many short-lived connections
        /// here reuse pooled ones.
        /// </summary>
        protected abstract string ConnectionString { get; }

        /// <summary>
        /// Returns one PeerSite per row of PeerSiteStorageObject, in whatever order the server
        /// returns them because there is no ORDER BY; an empty table gives an empty list.
        /// </summary>
        public List<PeerSite> GetPeerSites()
        {
            var peerSites = new List<PeerSite>();
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand("select SiteIdentifierSiteGuid, ConnectionParametersHostname, PeerCredentialsPublicKey, ConnectionParametersPort from PeerSiteStorageObject", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var peerSite = new PeerSite();
                        // The site GUID is read without a null check, so a NULL there throws; the
                        // other three fields turn NULL into null.
                        peerSite.SiteIdentifier = reader.GetFieldValue<Guid>(0);
                        peerSite.SiteHostName = reader.IsDBNull(1) ? null : reader.GetFieldValue<string>(1);
                        peerSite.PublicKey = reader.IsDBNull(2) ? null : reader.GetFieldValue<byte[]>(2);
                        // The IsDBNull check returns null for a NULL port without calling
                        // GetFieldValue.
                        peerSite.ConnectionPort = reader.IsDBNull(3) ? null : reader.GetFieldValue<int?>(3);
                        peerSites.Add(peerSite);
                    }
                }
            }
            return peerSites;
        }

        /// <summary>
        /// Builds a four-part Version and the branch text from the site configuration table. An
        /// empty table gives (null, null); a NULL in any of the four number columns makes
        /// GetFieldValue&lt;int&gt; throw.
        /// </summary>
        public (Version, string) GetZvmVersionInformation()
        {
            string ixdavanBranch = null;
            Version version = null;

            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);
                // The string pieces only spread the column list over several lines; the table name
                // is the one interpolated value and comes from the constant.
                var cmd = new SqlCommand($"select " +
                    $"CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMajor, " +
                    $"CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMinor, " +
                    $"CurrentSiteConfigurationSiteVersionInfoIxdavanVersionUpdate, " +
                    $"CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBuild, " +
                    $"CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBranch " +
                    $"from {c_siteConfigurationStorageObjectTableName}",
                    connection);
                using (var reader = cmd.ExecuteReader())
                {
                    // Only the first row is read; any further rows are ignored.
                    if (reader.Read())
                    {
                        int major = reader.GetFieldValue<int>(0);
                        int minor = reader.GetFieldValue<int>(1);
                        int update = reader.GetFieldValue<int>(2);
                        int build = reader.GetFieldValue<int>(3);

                        // Example: 9, 7, 10 and 123 give Version 9.7.10.123. The Version
                        // constructor throws ArgumentOutOfRangeException if any part is negative.
                        version = new Version(major, minor, update, build);
                        ixdavanBranch = reader.IsDBNull(4) ? null : reader.GetFieldValue<string>(4);
                    }
                }
            }

            return (version, ixdavanBranch);
        }

        /// <summary>
        /// Gives one (site name, three-part version) entry per peer-site row; an empty table gives
        /// an empty list.
        /// </summary>
        public List<(string SiteName, Version Version)> GetPeerZvmVersions()
        {
            var results = new List<(string, Version)>();
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT SiteConfigurationSiteManagementDetailsSiteName, 
                    SiteConfigurationSiteManagementDetailsLocation,
                    SiteConfigurationSiteVersionInfoIxdavanVersionMajor, 
                    SiteConfigurationSiteVersionInfoIxdavanVersionMinor, 
                    SiteConfigurationSiteVersionInfoIxdavanVersionUpdate 
                    FROM PeerSiteStorageObject;",
                    connection);
                using (var reader = cmd.ExecuteReader())
                {
                    // Read() already returns false on an empty result, so this check only skips
                    // the loop and changes no outcome.
                    if (reader.HasRows) // site rows
                    {
                        while (reader.Read()) // peer sites
                        {
                            // A NULL site name becomes the text N/A so the entry can still be
                            // listed; NULL version parts are not handled and throw.
                            var peerSiteName = reader.IsDBNull(0) ? "N/A" : reader.GetFieldValue<string>(0);
                            int major = reader.GetFieldValue<int>(2);
                            int minor = reader.GetFieldValue<int>(3);
                            int update = reader.GetFieldValue<int>(4);
                            var version = new Version(major, minor, update);
                            results.Add((peerSiteName, version));
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns the raw VraBinVersion number of each VraInfoStorageObject row, in server order.
        /// The list is never null: an empty table logs at Info level and returns it empty.
        /// </summary>
        public List<long> GetLocalVraVersions()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT TrackingInfoVraVersionsVraBinVersion FROM VraInfoStorageObject;", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    List<long> results = new List<long>();
                    if (reader.HasRows) // site rows
                    {
                        while (reader.Read())
                        {
                            // Read as long; a NULL value throws.
                            var trackingInfoVraVersionsVraBinVersion = reader.GetFieldValue<long>(0);
                            results.Add(trackingInfoVraVersionsVraBinVersion);
                        }
                        return results;
                    }
                    else
                    {
                        // Only logged; the caller still gets the empty list created above.
                        s_logger.Info($"No results - Can't get local VRA versions");
                    }
                    return results;
                }
            }
        }

        /// <summary>
        /// Pairs each peer site's minimal VRA binary version with its site name. The tuple order is
        /// (version, name), the reverse of GetPeerZvmVersions. A NULL in either column throws.
        /// </summary>
        public List<(long, string)> GetPeersVraVersions()
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT SiteConfigurationSiteVersionInfoMinimalVraVersionsVraBinVersion, SiteConfigurationSiteManagementDetailsSiteName FROM PeerSiteStorageObject;", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    List<(long, string)> results = new List<(long, string)>();
                    if (reader.HasRows) // site rows
                    {
                        while (reader.Read())
                        {

                            var siteConfigurationSiteVersionInfoMinimalVraVersionsVraBinVersion = reader.GetFieldValue<long>(0);
                            var siteConfigurationSiteManagementDetailsSiteName = reader.GetFieldValue<string>(1);
                            results.Add((siteConfigurationSiteVersionInfoMinimalVraVersionsVraBinVersion, siteConfigurationSiteManagementDetailsSiteName));
                        }
                        return results;
                    }
                    else
                    {
                        s_logger.Info($"No results - Can't get peer VRA versions");
                    }
                    return results;
                }
            }
        }

        public string GetDbVersion()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand($"SELECT @@VERSION", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetFieldValue<string>(0);
                    }
                }
            }

            throw new InvalidDataException("Failed to get DB version");
        }

        /// <summary>
        /// Counts undo-log rows, leaving out only those where IsBothSides is true and IsMaster is
        /// false. Example: rows (true, true), (true, false) and (false, false) give 2, because only
        /// the (true, false) row is excluded.
        /// </summary>
        public int CountUndoLogRecords()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);
                
                // Under SQL three-valued logic, a row with a NULL IsBothSides and an IsMaster of
                // false also drops out, since NOT applied to NULL is not true.
                var cmd = new SqlCommand(@"SELECT COUNT(*) FROM UndoLogStorageObject WHERE NOT (IsBothSides = 'true' and IsMaster = 'false');", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    // COUNT(*) returns one int row even on an empty table, so the 0 fallback
                    // applies only if the reader has no row at all.
                    return reader.Read() ? reader.GetFieldValue<int>(0) : 0;
                }
            }
        }

        /// <summary>
        /// Returns the first row's host, user name and password. The password stays as the stored
        /// encrypted bytes and is not decrypted here. An empty table throws InvalidDataException.
        /// </summary>
        public VCenterConnectionSettings GetVCenterConnectionSettings()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand("select Hostname, Username, Password from VCenterSettingsStorageObject", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    // The loop returns on its first pass, so it acts as an if; extra rows are
                    // ignored.
                    while (reader.Read())
                    {
                        return new VCenterConnectionSettings
                        {
                            Hostname = reader.GetFieldValue<string>(0),
                            Username = reader.GetFieldValue<string>(1),
                            EncryptedPassword = reader.GetFieldValue<byte[]>(2),
                        };
                    }
                }
            }
            throw new InvalidDataException("VCenterSettingsStorageObject table is empty");
        }

        public byte[] GetHashMapperHashBytes()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                // Sorting by Id descending puts the row with the highest Id first, and only that
                // row's bytes are returned. Example: Ids 1, 2 and 5 return the bytes stored with
                // Id 5.
                var cmd = new SqlCommand("select HashBytes from HashMapperStorageObject order by Id desc", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return reader.GetFieldValue<byte[]>(0);
                    }
                }
            }
            throw new InvalidDataException("HashMapperStorageObject table is empty");
        }

        public string GetLicenseKey()
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                // Without ORDER BY, the query does not define which row top 1 picks when the table
                // holds several.
                var cmd = new SqlCommand("select top 1 KeyKey from LicenseStorageObject", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A null result covers both an empty table and a NULL key column.
                        return reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True when at least one peer-site row has LicenseType Cloud, so the answer comes from the
        /// peer records rather than from LicenseStorageObject.
        /// </summary>
        public bool IsCloudLicenseType()
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand("SELECT COUNT(*) FROM [PeerSiteStorageObject] WHERE [LicenseType] = 'Cloud'", connection);
                var result = cmd.ExecuteScalar();
                // COUNT(*) comes back as a boxed int; anything else, such as null for no row,
                // falls through to false.
                if (result is int count)
                {
                    return count > 0;
                }
            }
            return false;
        }


        /// <summary>
        /// Every method that opens its own connection uses this, except BackupDatabase. Any failure
        /// from Open is logged with its details and replaced by DatabaseConnectionException. The
        /// original exception is not passed to the new one, so its cause is found only in the log.
        /// </summary>
        private void OpenConnection(SqlConnection connection)
        {
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to connect to database");
                throw new ObriRo.Exceptions.DatabaseConnectionException();
            }
                 
        }

        /// <summary>
        /// Null means the table has no rows; a NULL GUID in an existing row throws instead of
        /// giving null.
        /// </summary>
        public Guid? GetSiteId()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand("select top 1 CurrentSiteConfigurationSiteIdentifierSiteGuid from SiteConfigurationStorageObject", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetFieldValue<Guid>(0);
                    }
                }
            }
            return null;
        }

        public int GetZvmServicesPort()
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);
                var cmd = new SqlCommand("SELECT ZvmServicesPort FROM ZvmCommunicationSettingsStorageObject", connection);
                // ExecuteScalar gives the first column of the first row: null when there is no row
                // and DBNull for a NULL value. Only a boxed int passes the type test, so both of
                // the other cases end in the InvalidDataException.
                var result = cmd.ExecuteScalar();
                if (result is int port)
                {
                    return port;
                }
            }
            throw new InvalidDataException("ZvmCommunicationSettingsStorageObject table is empty or invalid");
        }

        public int GetDatabaseSizeInMB(string dbName)
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                // sys.master_files reports size in 8 KB pages, so size * 8 / 1024 gives MB, and
                // type = 0 keeps data files while leaving out log files. Example: 12800 pages give
                // 100 MB. The integer division runs per file before SUM, so a 100-page file (800
                // KB) adds 0.
                var cmd = new SqlCommand("SELECT SUM(size * 8 / 1024) AS TotalSizeMB FROM sys.master_files WHERE type = 0 AND database_id = DB_ID(@dbName)", connection);
                // A null name is sent as an empty string, and DB_ID then matches no database.
                cmd.Parameters.AddWithValue("@dbName", dbName ?? string.Empty);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.GetFieldValue<int>(0);
                    }
                }
            }
            throw new InvalidDataException("Get database size query returned invalid data");
        }

        /// <summary>
        /// Lists each volume that holds a file of the named database, paired with its free space in
        /// MB, ordered by mount point.
        /// </summary>
        public List<(string, long)> GetAvailableSpaceOnDisksInMB(string dbName)
        {
            var disksFreeSpacesList = new List<(string, long)>();
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                // Dividing by 1048576 (1024 * 1024) turns bytes into whole MB; for example,
                // 5,368,709,120 available bytes give 5120. GROUP BY and DISTINCT collapse several
                // files on one volume into a single row.
                var cmd = new SqlCommand("SELECT DISTINCT(volume_mount_point) AS VolumeMountPoint " +
                    ",total_bytes/1048576 AS SizeInMb " +
                    ",available_bytes/1048576 AS FreeInMb " +
                    ",(select ((available_bytes/1048576* 1.0)/(total_bytes/1048576 * 1.0) * 100)) AS FreeInPercents " +
                    "FROM sys.master_files AS f CROSS APPLY " +
                    "sys.dm_os_volume_stats(f.database_id, f.file_id) " +
                    "WHERE DB_NAME(f.database_id) = @dbName " +
                    "GROUP BY volume_mount_point, total_bytes/1048576, available_bytes/1048576 ORDER BY 1", connection);
                cmd.Parameters.AddWithValue("@dbName", dbName ?? string.Empty);
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // A NULL mount point becomes an empty string; ordinal 2 is the FreeInMb
                        // column.
                        var volumeMountPoint = reader.IsDBNull(0) ? "" : reader.GetFieldValue<string>(0);
                        disksFreeSpacesList.Add((volumeMountPoint,reader.GetFieldValue<long>(2)));
                    }
                }
            }

            return disksFreeSpacesList;
        }

        /// <summary>
        /// The target path is resolved on the database server's file system, and WITH INIT
        /// overwrites any backup sets already in that file instead of appending. The connection is
        /// opened directly rather than through OpenConnection, so a connection failure reaches the
        /// caller as the SqlClient exception and is not logged here.
        /// </summary>
        public void BackupDatabase(string dbName, string backupFilePath)
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                connection.Open();

                string sql = "BACKUP DATABASE @dbName TO DISK = @backupFilePath WITH INIT;";
                // Logs the statement with its parameter placeholders; the database name and path
                // do not appear in this log line.
                s_logger.Info("Executing SQL BACKUP query: " + sql);

                // The timeout comes from Tweaks because a backup can outlast SqlCommand's default
                // timeout of 30 seconds.
                SqlCommand command = new SqlCommand(sql, connection)
                {
                    CommandTimeout = Tweaks.DatabaseBackupTimeoutInSeconds
                };
                // Null arguments are sent as empty strings rather than as missing parameters.
                command.Parameters.AddWithValue("@dbName", dbName ?? string.Empty);
                command.Parameters.AddWithValue("@backupFilePath", backupFilePath ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns every database name that sys.databases shows to the current login, in server
        /// order.
        /// </summary>
        public IEnumerable<string> GetNamesOfDatabasesOnServer()
        {
            List<string> databaseNames = new List<string>();
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand("SELECT name FROM sys.databases;", connection);

                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        databaseNames.Add(reader.GetFieldValue<string>(0));
                    }
                }
            }
            return databaseNames;
        }

        /// <summary>
        /// The logical names must be read from the backup before the RESTORE, because each MOVE
        /// clause names a logical file. MOVE puts the restored files at the new .mdf and .ldf
        /// paths, so they do not land on the paths recorded in the backup. oldDbName is not used.
        /// </summary>
        public void RestoreDatabase(string oldDbName, string newDbName, string backupFilePath, string newMdfFilePath, string newLdfFilePath)
        {
            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);
                // Runs on this same connection. GetLogicalNamesInBackupFile disposes its reader
                // before returning, which frees the connection for the RESTORE below, since a
                // SqlConnection without MARS allows one open reader at a time.
                var logicalNames = GetLogicalNamesInBackupFile(connection, backupFilePath);
                var logicalDataFileName = logicalNames.Item1;
                var logicalLogFileName = logicalNames.Item2;

                string sql = "RESTORE DATABASE @newDbName " +
                    "FROM DISK = @backupFilePath " +
                    "WITH MOVE @logicalDataFileName TO @newMdfFilePath, " +
                    "MOVE @logicalLogFileName TO @newLdfFilePath;";
                s_logger.Info("Executing SQL RESTORE query: " + sql);

                // The backup timeout is reused, since a restore writes the whole database.
                SqlCommand command = new SqlCommand(sql, connection)
                {
                    CommandTimeout = Tweaks.DatabaseBackupTimeoutInSeconds
                };
                command.Parameters.AddWithValue("@newDbName", newDbName ?? string.Empty);
                command.Parameters.AddWithValue("@backupFilePath", backupFilePath ?? string.Empty);
                // The logical names are never null here, because GetLogicalNamesInBackupFile
                // throws when either one is missing.
                command.Parameters.AddWithValue("@logicalDataFileName", logicalDataFileName);
                command.Parameters.AddWithValue("@newMdfFilePath", newMdfFilePath ?? string.Empty);
                command.Parameters.AddWithValue("@logicalLogFileName", logicalLogFileName);
                command.Parameters.AddWithValue("@newLdfFilePath", newLdfFilePath ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses the caller's open connection and neither opens nor disposes it. When the backup
        /// holds several files of one type, the last row of that type wins. Example: rows (D,
        /// Data1) and (L, Log1) give (Data1, Log1).
        /// </summary>
        public (string, string) GetLogicalNamesInBackupFile(SqlConnection connection, string backupFilePath)
        {
            string dataFileName = null;
            string logFileName = null;

            // RESTORE FILELISTONLY returns one row per file in the backup, with a Type and a
            // LogicalName column.
            SqlCommand command = new SqlCommand("RESTORE FILELISTONLY FROM DISK = @backupFilePath", connection);
            command.Parameters.AddWithValue("@backupFilePath", backupFilePath ?? string.Empty);
            using (var dataReader = command.ExecuteReader())
            {
                while (dataReader.Read())
                {
                    string fileType = (string)dataReader["Type"];
                    string logicalName = (string)dataReader["LogicalName"];

                    // D marks a data file and L a log file; rows of any other type are skipped.
                    if (fileType == "D")
                    {
                        dataFileName = logicalName;
                    }
                    else if (fileType == "L")
                    {
                        logFileName = logicalName;
                    }
                }
            }

            // Both names are needed because RestoreDatabase builds one MOVE clause from each.
            if (dataFileName == null || logFileName == null)
            {
                throw new InvalidDataException("Unable to query logical names in backup file");
            }

            return (dataFileName, logFileName);
        }

        /// <summary>
        /// sp_helpfile lists the files of the database the connection is using, and ordinal 2 holds
        /// the physical file name. The first row is taken as the data path and the second as the
        /// log path; any further files are ignored.
        /// </summary>
        public (string, string) GetDatabaseFilesPaths()
        {
            string mdfPath;
            string logPath;

            var connection = new SqlConnection(ConnectionString);
            using (connection)
            {
                OpenConnection(connection);

                SqlCommand command = new SqlCommand("EXEC sp_helpfile;", connection);
                using (var dataReader = command.ExecuteReader())
                {
                    if (!dataReader.Read())
                    {
                        throw new InvalidDataException("Unable to query database files path");
                    }
                    mdfPath = dataReader.GetFieldValue<string>(2);

                    // Fewer than two rows means no separate log path can be taken, so this throws
                    // as well.
                    if (!dataReader.Read())
                    {
                        throw new InvalidDataException("Unable to query database files path");
                    }
                    logPath = dataReader.GetFieldValue<string>(2);
                }
            }

            return (mdfPath, logPath);
        }

        public string GetBackupDirectoryPath()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                // xp_instance_regread reads the BackupDirectory registry value for this server
                // instance, so the path refers to the database server's machine.
                var cmd = new SqlCommand(@"EXEC master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', N'Software\Microsoft\MSSQLServer\MSSQLServer',N'BackupDirectory'", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The path is taken from the second column of the first row.
                        return reader.GetFieldValue<string>(1);
                    }
                }
            }
            throw new InvalidDataException("Unable to get backup directory path");
        }

        /// <summary>
        /// xp_delete_file runs on the server, so the path is resolved on the database server's file
        /// system, not the caller's. It reuses the backup timeout.
        /// </summary>
        public void DeleteBackupFile(string backupFilePath)
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                SqlCommand command = new SqlCommand("EXEC xp_delete_file 0, @backupFilePath;", connection)
                {
                    CommandTimeout = Tweaks.DatabaseBackupTimeoutInSeconds
                };
                command.Parameters.AddWithValue("@backupFilePath", backupFilePath ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        public bool CheckForServerLevelPermission(string permissionName)
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                // fn_my_permissions(NULL, 'SERVER') lists the effective server permissions of the
                // current login. Any returned row means the named permission is held, and no row
                // gives false. The match is exact equality on the name, for example VIEW SERVER
                // STATE.
                var cmd = new SqlCommand($"SELECT permission_name " +
                    $"FROM sys.fn_my_permissions(NULL, 'SERVER') " +
                    $"WHERE permission_name = @permissionName", connection);
                cmd.Parameters.AddWithValue("@permissionName", permissionName ?? string.Empty);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool CheckForDatabaseRole(string roleName)
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                // IS_ROLEMEMBER returns 1 for a member, 0 for a non-member, and NULL when the role
                // is not valid in the current database.
                var cmd = new SqlCommand("SELECT IS_ROLEMEMBER(@roleName) AS RESULT", connection);
                cmd.Parameters.AddWithValue("@roleName", roleName ?? string.Empty);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Only a value of 1 gives true, so both 0 and NULL give false.
                        return !reader.IsDBNull(0) && reader.GetFieldValue<int>(0) == 1;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the first site configuration row and turns its platform text into PlatformType.
        /// Having no row and having unparsable text raise two different exceptions.
        /// </summary>
        public PlatformType GetHypervisorPlatformType()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT [CurrentSiteConfigurationSiteTypeInfoSitePublicCloudType], [CurrentSiteConfigurationSiteTypeInfoSiteHypervisorType]
                    FROM [SiteConfigurationStorageObject]", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // The comparison with None below is ordinal and case-sensitive, so the
                        // text none in lower case is treated as a cloud type.
                        var cloudType = reader.GetFieldValue<string>(0);

                        var hypervisorType = reader.GetFieldValue<string>(1);

                        // Example: cloud None with hypervisor text X parses X; cloud Y parses Y
                        // whatever the hypervisor is.
                        var type = cloudType != "None" ? cloudType : hypervisorType;
                        s_logger.Info($"Public cloud type: {cloudType}, Hypervisor type: {hypervisorType}, Platform type: {type}");

                        // Enum.TryParse<T>(string, out T) is case-sensitive and also accepts
                        // numeric text, so a digit string maps to that number even if no member
                        // has it. Text that does not parse throws
                        // UnsupportedHypervisorPlatformException.
                        if (System.Enum.TryParse<PlatformType>(type, out var platformType))
                        {
                            return platformType;
                        }
                        throw new UnsupportedHypervisorPlatformException();
                    }
                }
            }
            
            s_logger.Warn("Platform type isn't found");
            // Reached only when the table has no row.
            throw new UnknownHypervisorPlatformException();
        }

        /// <summary>
        /// Returns the external IP text exactly as stored, with no format check. An empty table
        /// throws InvalidDataException; a NULL value makes GetFieldValue&lt;string&gt; throw.
        /// </summary>
        public string GetConfiguredIPAddress()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT TOP (1)
                            [CurrentSiteConfigurationSiteManagementDetailsExternalIp]
                    FROM [SiteConfigurationStorageObject]", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var siteIpAddress = reader.GetFieldValue<string>(0);

                        s_logger.Info($"External ip: {siteIpAddress}");

                        return siteIpAddress;
                    }
                }
            }

            throw new InvalidDataException("Unable to get configured external IP address");
        }

        /// <summary>
        /// Returns and logs the first row's bucket name from AwsSettingsStorageObject; an empty
        /// table throws InvalidDataException.
        /// </summary>
        public string GetBucketName()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand($@"SELECT TOP(1) [BucketName] FROM [AwsSettingsStorageObject]", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        var bucketName = reader.GetFieldValue<string>(0);

                        s_logger.Info($"Bucket name: {bucketName}");

                        return bucketName;
                    }
                }
            }

            throw new InvalidDataException("Unable to get bucket name");
        }

        /// <summary>
        /// Looks up one tweak by exact name. A missing tweak throws InvalidDataException rather
        /// than returning null, and GetSiteManagementDetails relies on that throw to apply its
        /// default.
        /// </summary>
        public string GetTweakValue(string tweakName)
        {
            s_logger.Info($"getting tweak value: {tweakName}");

            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                // TOP(1) without ORDER BY picks whichever row the server reads first if the same
                // name is stored twice.
                var cmd = new SqlCommand($@"SELECT TOP(1) [Value] FROM [TweaksStorageObject] WHERE [Name] = @tweakName", connection);
                cmd.Parameters.AddWithValue("@tweakName", tweakName);
                
                using (var reader = cmd.ExecuteReader())
                {

                    if (reader.Read())
                    {
                        var tweakValue = reader.GetFieldValue<string>(0);

                        s_logger.Info($"Tweak Value: {tweakValue}");

                        return tweakValue;
                    }
                }
            }

            s_logger.Info($"tweak value of {tweakName} not found");

            throw new InvalidDataException("Unable to get tweak value");
        }

        /// <summary>
        /// Fills SiteManagementDetails from the first site configuration row, then adds the
        /// encryption flag from a tweak read over a second connection. If the table has no row, the
        /// fields keep the values a new SiteManagementDetails starts with.
        /// </summary>
        public SiteSettings.SiteManagementDetails GetSiteManagementDetails()
        {
            var connection = new SqlConnection(ConnectionString);

            SiteSettings.SiteManagementDetails details = new SiteSettings.SiteManagementDetails();

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT 
                        CurrentSiteConfigurationSiteManagementDetailsSiteName,
                        CurrentSiteConfigurationSiteManagementDetailsLocation,
                        CurrentSiteConfigurationSiteManagementDetailsContactInfo,
                        CurrentSiteConfigurationSiteManagementDetailsExternalIp,
                        CurrentSiteConfigurationSiteManagementDetailsContactEmail,
                        CurrentSiteConfigurationSiteManagementDetailsContactPhone,
                        CurrentSiteConfigurationSiteManagementDetailsIsLoginBannerEnabled,
                        CurrentSiteConfigurationSiteManagementDetailsLoginBanner
                        FROM {c_siteConfigurationStorageObjectTableName}", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // These ordinals follow the SELECT list, so reordering or inserting a
                        // column there shifts every index here.
                        details.SiteName = SqlDataReaderHelper.ReadNotNull<string>(reader, 0);
                        details.Location = SqlDataReaderHelper.ReadNotNull<string>(reader, 1);
                        details.ContactInfo = SqlDataReaderHelper.ReadNotNull<string>(reader, 2);
                        details.ExternalIp = SqlDataReaderHelper.ReadNullable<string>(reader, 3);
                        details.ContactEmail = SqlDataReaderHelper.ReadNullable<string>(reader, 4);
                        details.ContactPhone = SqlDataReaderHelper.ReadNullable<string>(reader, 5);
                        details.IsLoginBannerEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 6);
                        details.LoginBanner = SqlDataReaderHelper.ReadNotNull<string>(reader, 7);
                    }
                }
            }

            // try getting VRA2VRA encryption enabled tweak
            try
            {
                // GetTweakValue opens its own connection after the first one has been disposed, so
                // only one connection is held at a time.
                var vra2VraEncryptionEnabled = GetTweakValue("t_Vra2VraEncryptionEnabled");
                // bool.Parse accepts True or False in any letter case, with surrounding white
                // space. Other text, such as 1, throws FormatException, and the catch below also
                // turns that into false.
                details.Vra2VraEncryptionEnabled = bool.Parse(vra2VraEncryptionEnabled);
            }
            catch (Exception)
            {
                // tweak not set, probably from an older ZVM version.
                s_logger.Info($"Vra2VraEncryptionEnabled tweak not found, using default value of '{false}'");
                details.Vra2VraEncryptionEnabled = false;
            }

            return details;
        }

        /// <summary>
        /// Maps the first SiteConfigurationStorageObject row, 54 columns at ordinals 0 to 53, into
        /// AdvancedSiteSettings and its nested objects. It then loads the email recipients over the
        /// same connection.
        /// </summary>
        public AdvancedSiteSettings GetAdvancedSiteSettings()
        {
            var connection = new SqlConnection(ConnectionString);

            AdvancedSiteSettings settings = new AdvancedSiteSettings();

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@"SELECT
                        Id,
                        AdvancedSiteSettingsDefaultMoveCommitWaitInSec,
                        AdvancedSiteSettingsDefaultMoveRollbackWaitInSec,
                        AdvancedSiteSettingsPrePostOperationTimeoutInSec,
                        AdvancedSiteSettingsReplicationPauseTimeInMinutesDefault,
                        AdvancedSiteSettingsAllowCreationOfSelfProtectedVpg,
                        AdvancedSiteSettingsKeepVmUuid,
                        AdvancedSiteSettingsKeepInstanceUuid,
                        AdvancedSiteSettingsCopyVmTagsToRecoveredVm,
                        AdvancedSiteSettingsAllowSDRSforVRAs,
                        AdvancedSiteSettingsAutoPopulateVraPostExitMaintenanceMode,
                        AdvancedSiteSettingsEnableVraAutoEvacuateOnHostEnterMaintenanceMode,
                        AdvancedSiteSettingsAllowAutoVraInstallHostAddedToCluster,
                        AdvancedSiteSettingsAutoPopulateVraPostInstallation,
                        AdvancedSiteSettingsAllowAutoVraUninstallHostRemovedFromInventory,
                        AdvancedSiteSettingsIsAutoProtectVmEnabled,
                        AdvancedSiteSettingsIsRansomwareDetectionEnabled,
                        AdvancedSiteSettingsShouldEnterMMDuringRemediation,
                        AdvancedSiteSettingsIsCallHomeEnabled,
                        AdvancedSiteSettingsIsSaasTransmitterEnabled,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleIops,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleBandwidthInMB,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleThroughputInMB,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleRPOInSeconds,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleCPU,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleVraLocalMemory,
                        AdvancedSiteSettingsPerformanceGraphGraphScaleVraRemoteMemory,
                        AdvancedSiteSettingsIoCongestionParamsIsEnabled,
                        AdvancedSiteSettingsIoCongestionParamsBadIoLatencyMs,
                        AdvancedSiteSettingsIoCongestionParamsNumBadIosInPeriod,
                        AdvancedSiteSettingsIoCongestionParamsPeriodDurationMs,
                        AdvancedSiteSettingsIoCongestionParamsNumBadPeriodsForCongested,
                        AdvancedSiteSettingsEmailConfigurationIsEnabled,
                        AdvancedSiteSettingsEmailConfigurationSmtpServerAddress,
                        AdvancedSiteSettingsEmailConfigurationSmtpServerPort,
                        AdvancedSiteSettingsEmailConfigurationFrom,
                        AdvancedSiteSettingsEmailConfigurationTo,
                        AdvancedSiteSettingsEmailConfigurationBackupNotificationEnabled,
                        AdvancedSiteSettingsEmailConfigurationBackupNotificationScheduleType,
                        AdvancedSiteSettingsEmailConfigurationBackupNotificationScheduleDayOfWeek,
                        AdvancedSiteSettingsEmailConfigurationBackupNotificationScheduleTimeOfDay,
                        AdvancedSiteSettingsBandwidthSettingsEnabled,
                        AdvancedSiteSettingsBandwidthSettingsFromTimeInMinutes,
                        AdvancedSiteSettingsBandwidthSettingsToTimeInMinutes,
                        AdvancedSiteSettingsBandwidthSettingsMaxBandwidthInLBpsInTime,
                        AdvancedSiteSettingsBandwidthSettingsMaxBandwidthInLBpsOutsideTime,
                        AdvancedSiteSettingsBandwidthSettingsTimeBasedBandwidthEnabled,
                        AdvancedSiteSettingsCloudPortalConfigCloudPortalExternalHostName,
                        AdvancedSiteSettingsResourcesReportSettingsResolution,
                        AdvancedSiteSettingsResourcesReportSettingsTimeOfDayInMinutes,
                        AdvancedSiteSettingsPublicCloudSiteSettingsPublicCloudInstanceTypeIdentifierInstanceType,
                        AdvancedSiteSettingsPublicCloudSiteSettingsAzureSiteSettingsDefaultRecoveryResourceGroupIdInternalId,
                        AdvancedSiteSettingsPublicCloudSiteSettingsAzureSiteSettingsDefaultRecoveryResourceGroupIdResourceGroupName,
                        AdvancedSiteSettingsGuestContentSiteSettingsIndexRepositoryIdIdentifier
                        FROM SiteConfigurationStorageObject", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Id is read first because ReadEmailAddresses uses it to pick this row's
                        // recipients.
                        settings.Id = SqlDataReaderHelper.ReadNotNull<Guid>(reader, 0);
                        settings.DefaultMoveCommitWaitInSec = SqlDataReaderHelper.ReadNotNull<int>(reader, 1);
                        settings.DefaultMoveRollbackWaitInSec = SqlDataReaderHelper.ReadNotNull<int>(reader, 2);
                        settings.PrePostOperationTimeoutInSec = SqlDataReaderHelper.ReadNotNull<int>(reader, 3);
                        settings.ReplicationPauseTimeInMinutesDefault = SqlDataReaderHelper.ReadUintNotNull(reader, 4);
                        settings.AllowCreationOfSelfProtectedVpg = SqlDataReaderHelper.ReadNotNull<bool>(reader, 5);
                        settings.KeepVmUuid = SqlDataReaderHelper.ReadNotNull<bool>(reader, 6);
                        settings.KeepInstanceUuid = SqlDataReaderHelper.ReadNotNull<bool>(reader, 7);
                        settings.CopyVmTagsToRecoveredVm = SqlDataReaderHelper.ReadNotNull<bool>(reader, 8);
                        settings.AllowSDRSforVRAs = SqlDataReaderHelper.ReadNotNull<bool>(reader, 9);
                        settings.AutoPopulateVraPostExitMaintenanceMode = SqlDataReaderHelper.ReadNotNull<bool>(reader, 10);
                        settings.EnableVraAutoEvacuateOnHostEnterMaintenanceMode = SqlDataReaderHelper.ReadNotNull<bool>(reader, 11);
                        settings.AllowAutoVraInstallHostAddedToCluster = SqlDataReaderHelper.ReadNotNull<bool>(reader, 12);
                        settings.AutoPopulateVraPostInstallation = SqlDataReaderHelper.ReadNotNull<bool>(reader, 13);
                        settings.AllowAutoVraUninstallHostRemovedFromInventory = SqlDataReaderHelper.ReadNotNull<bool>(reader, 14);
                        settings.IsAutoProtectVmEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 15);
                        settings.IsRansomwareDetectionEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 16);
                        settings.ShouldEnterMMDuringRemediation = SqlDataReaderHelper.ReadNotNull<bool>(reader, 17);
                        settings.IsCallHomeEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 18);
                        settings.IsSaasTransmitterEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 19);
                        // Each nested initializer takes a consecutive run of ordinals. For
                        // example, the graph scales span 20 to 26, and the email block spans 32 to
                        // 40; a column added to the SELECT shifts every later block.
                        settings.PerformanceGraphScaleValues = new PerformanceGraphScaleValues() 
                        { 
                            Iops = SqlDataReaderHelper.ReadNotNull<int>(reader, 20),
                            BandwidthInMb = SqlDataReaderHelper.ReadNotNull<int>(reader, 21),
                            ThroughputInMb = SqlDataReaderHelper.ReadNotNull<int>(reader, 22),
                            RpoInSeconds = SqlDataReaderHelper.ReadNotNull<int>(reader, 23),
                            Cpu = SqlDataReaderHelper.ReadNotNull<int>(reader, 24),
                            VraLocalMemory = SqlDataReaderHelper.ReadNotNull<int>(reader, 25),
                            VraRemoteMemory = SqlDataReaderHelper.ReadNotNull<int>(reader, 26)
                        };
                        settings.IoCongestionControlParameters = new VraIoCongestionControlParams()
                        { 
                            IsEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 27),
                            BadIoLatencyMs = SqlDataReaderHelper.ReadNotNull<int>(reader, 28),
                            NumBadIosInPeriod = SqlDataReaderHelper.ReadNotNull<int>(reader, 29),
                            PeriodDurationMs = SqlDataReaderHelper.ReadNotNull<int>(reader, 30),
                            NumBadPeriodsForCongested = SqlDataReaderHelper.ReadNotNull<int>(reader, 31)
                        };
                        settings.EmailConfiguration = new EventsEmailConfiguration() 
                        { 
                            IsEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 32),
                            SmtpServerAddress = SqlDataReaderHelper.ReadNotNull<string>(reader, 33),
                            SmtpServerPort = SqlDataReaderHelper.ReadUintNotNull(reader, 34),
                            From = SqlDataReaderHelper.ReadNotNull<string>(reader, 35),
                            To = SqlDataReaderHelper.ReadNotNull<string>(reader, 36),
                            BackupNotificationEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 37),
                            BackupNotificationScheduleType = SqlDataReaderHelper.ReadEnum<SiteSettings.SchedulePeriodType>(reader, 38),
                            BackupNotificationScheduleDayOfWeek = SqlDataReaderHelper.ReadEnum<DayOfWeek>(reader, 39),
                            BackupNotificationScheduleTimeOfDay = SqlDataReaderHelper.ReadNotNull<int>(reader, 40)
                        };
                        settings.BandwidthSettings = new BandwidthLimitSettings() 
                        { 
                            Enabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 41),
                            FromTimeInMinutes = SqlDataReaderHelper.ReadNotNull<int>(reader, 42),
                            ToTimeInMinutes = SqlDataReaderHelper.ReadNotNull<int>(reader, 43),
                            MaxBandwidthInLBpsInTime = SqlDataReaderHelper.ReadNotNull<int>(reader, 44),
                            MaxBandwidthInLBpsOutsideTime = SqlDataReaderHelper.ReadNotNull<int>(reader, 45),
                            TimeBasedBandwidthEnabled = SqlDataReaderHelper.ReadNotNull<bool>(reader, 46)
                        };
                        settings.CloudPortalConfiguration = new CloudPortalConfiguration()
                        {
                            CloudPortalExternalHostName = SqlDataReaderHelper.ReadNotNull<string>(reader, 47),
                        };
                        settings.ResourcesReportSettings = new ResourcesReportSettings()
                        {
                            Resolution = SqlDataReaderHelper.ReadEnum<SiteSettings.SamplingResolution>(reader, 48),
                            TimeOfDayInMinutes = SqlDataReaderHelper.ReadNotNull<int>(reader, 49)
                        };
                        settings.PublicCloudSiteSettings = new PublicCloudSiteSettings()
                        {
                            PublicCloudInstanceTypeIdentifier = new PublicCloudInstanceTypeIdentifier()
                            {
                                InstanceType = SqlDataReaderHelper.ReadNotNull<string>(reader, 50)
                            },
                            AzureSiteSettings = new AzureSiteSettings()
                            {
                                DefaultRecoveryResourceGroupId = new ResourceGroupIdentifier()
                                {
                                    InternalId = SqlDataReaderHelper.ReadNullable<string>(reader, 51),
                                    ResourceGroupName = SqlDataReaderHelper.ReadNullable<string>(reader, 52)
                                }
                            }
                        };
                        settings.GuestContentSiteSettings = new GuestContentSiteSettings()
                        {
                            IndexRepositoryId = new LtrRepositoryIdentifier()
                            {
                                Identifier = SqlDataReaderHelper.ReadNotNull<Guid>(reader, 53)
                            }
                        };
                    }
                }

                // Runs after the main reader's using block has closed that reader, which lets the
                // same connection execute a second command.
                settings.EmailConfiguration.ToAddresses = ReadEmailAddresses(connection, settings.Id);
                
            }
            return settings;
        }

        /// <summary>
        /// Reads every EmailToAddress row and keeps those whose foreign key equals
        /// currentSettingsId, so the filter runs in this process rather than in SQL, and recipients
        /// keep the server's order. Example: rows (a, Id1), (b, Id2) and (c, Id1) with Id1 give a
        /// and c.
        /// </summary>
        private List<EmailToAddress> ReadEmailAddresses(SqlConnection connection, Guid currentSettingsId)
        {
            var addresses = new List<EmailToAddress>();
            var cmd = new SqlCommand(@$"SELECT ToAddress, AdvancedSiteSettingsEmailConfigurationEventsEmailConfiguration_id FROM EmailToAddress", connection);
            using (var reader = cmd.ExecuteReader())
            {
                while(reader.Read())
                {
                    var toAddress = SqlDataReaderHelper.ReadNotNull<string>(reader, 0);
                    var foreignKey = SqlDataReaderHelper.ReadNotNull<Guid>(reader, 1);

                    if (foreignKey == currentSettingsId)
                    {
                        addresses.Add(new EmailToAddress()
                        {
                            ToAddress = toAddress
                        });
                    }
                }
            }
            return addresses;
        }

        /// <summary>
        /// Returns the HTTP and HTTPS ports of the first ZvmCommunicationSettingsStorageObject row,
        /// the same table GetZvmServicesPort reads. An empty table throws InvalidDataException.
        /// </summary>
        public CommunicationSettings GetCommunicationSettings()
        {
            var connection = new SqlConnection(ConnectionString);

            using (connection)
            {
                OpenConnection(connection);

                var cmd = new SqlCommand(@$"SELECT TOP(1) HttpPort,HttpsPort FROM [ZvmCommunicationSettingsStorageObject]", connection);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        CommunicationSettings result = new CommunicationSettings()
                        {
                            HttpPort = SqlDataReaderHelper.ReadNotNull<int>(reader, 0),
                            HttpsPort = SqlDataReaderHelper.ReadNotNull<int>(reader, 1),
                        };

                        s_logger.Info($"Communication Settings: {result}");

                        return result;
                    }
                }
            }
            throw new InvalidDataException("Unable to get communication settings");
        }
    }
}
