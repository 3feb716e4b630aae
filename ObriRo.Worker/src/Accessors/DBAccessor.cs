/*
 * Reads and changes the site's SQL Server database for the worker commands: the local version, a
 * peer's host name, one tweak, the HTTP and HTTPS ports, and any statement passed in as text. Each
 * public method opens its own connection from the stored connection string and disposes it before
 * returning, so calls share nothing but that string. OpenConnectionWithErrorHandling turns a
 * failure to connect into DatabaseConnectionException, and the update methods report other
 * failures as DatabaseUpdateException. UpdateTweaks first calls GetZvmVersionInformation on a
 * separate connection, because the tweak statement is built for that version.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using NLog;
using ObriRo.Worker.Exceptions;

namespace ObriRo.Worker.Accessors
{
    public class DbAccessor
    {
        private readonly string m_connectionString;
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private const string c_publishCloudManagerLegacyServiceTweakName = "t_PublishCloudManagerLegacyService";
        private const string c_skipRecoveryScriptTweakName = "t_skipRecoveryScript";

        public DbAccessor(string connectionString)
        {
            m_connectionString = connectionString;
        }

        /// <summary>
        /// Only the first row is read, and with no row both parts come back null. The four version
        /// parts are read as non-null ints, and the branch is null when its column is null.
        /// </summary>
        public (Version, string) GetZvmVersionInformation()
        {
            string branchName = null;
            Version zvmVersion = null;
            using (var connection = new SqlConnection(m_connectionString))
            {
                OpenConnectionWithErrorHandling(connection);

                using (var reader = new SqlCommand("select CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMajor, CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMinor, CurrentSiteConfigurationSiteVersionInfoIxdavanVersionUpdate, CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBuild, CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBranch from SiteConfigurationStorageObject", connection).ExecuteReader())
                {
                    if (reader.Read())
                    {
                        int major = reader.GetFieldValue<int>(0);
                        int minor = reader.GetFieldValue<int>(1);
                        int update = reader.GetFieldValue<int>(2);
                        int build = reader.GetFieldValue<int>(3);

                        zvmVersion = new Version(major, minor, update, build);
                        branchName = reader.IsDBNull(4) ? null : reader.GetFieldValue<string>(4);
                    }
                }
            }
            return (zvmVersion, branchName);
        }

        /// <summary>
        /// True when at least one peer row has the given site Guid. False when none matched, and
        /// then the table is unchanged.
        /// </summary>
        public bool UpdatePeerHostname(Guid siteIdentifier, string newHostname)
        {
            string updatePeerHostnameSql = "UPDATE PeerSiteStorageObject SET ConnectionParametersHostname = @HostName WHERE SiteIdentifierSiteGuid = @SiteIdentifier";

            using (SqlConnection connection = new SqlConnection(m_connectionString))
            {
                OpenConnectionWithErrorHandling(connection);

                SqlCommand updatePeerHostnameCommand = new SqlCommand(updatePeerHostnameSql, connection);
                updatePeerHostnameCommand.Parameters.AddWithValue("@HostName", newHostname);
                updatePeerHostnameCommand.Parameters.AddWithValue("@SiteIdentifier", siteIdentifier);

                int rowsAfterUpdate = updatePeerHostnameCommand.ExecuteNonQuery();

                s_logger.Info($"Executed UpdatePeerHostname SQL query with {rowsAfterUpdate} rows affected");

                return rowsAfterUpdate > 0;
            }
        }

        public void UpdateTweaks()
        {
            // If the site table has no row, this version is null, and it is passed to the tweak
            // builder as it is.
            Version zvmVersion = GetZvmVersionInformation().Item1;
            using (SqlConnection connection = new SqlConnection(m_connectionString))
            {
                try
                {
                    OpenConnectionWithErrorHandling(connection);
                    UpdateTweak(connection, c_publishCloudManagerLegacyServiceTweakName, "true", typeof(string), zvmVersion);
                }
                catch (DatabaseUpdateException e)
                {
                    throw e;
                }
                catch (Exception e)
                {
                    s_logger.Error(e);
                    throw new DatabaseUpdateException($"Error when trying to update tweaks: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Runs on the caller's open connection and does not close it. TweakQueryBuilder fills in
        /// the command text and parameters. A failure in building or in executing is logged and
        /// rethrown as DatabaseUpdateException that names the tweak and its value.
        /// </summary>
        private void UpdateTweak(SqlConnection connection, string tweakName, string tweakValue, Type tweakType, Version zvmVersion)
        {
            try
            {
                var updateCommand = new SqlCommand
                {
                    Connection = connection
                };

                TweakQueryBuilder.CreateTweakUpdateStatement(updateCommand, tweakName, tweakValue, tweakType, zvmVersion);
                int affectedRows = updateCommand.ExecuteNonQuery();
                s_logger.Info($"Updated {tweakName} tweak, affected rows = {affectedRows}");
            }
            catch (Exception e)
            {
                string message = $"Failed to update tweak: {tweakName} to {tweakValue}";
                s_logger.Error(e,message);
                throw new DatabaseUpdateException($"{message} {e.Message}");
            }
        }

        public bool UpdateCommunicationSettings(int httpPort, int httpsPort)
        {
            // The WHERE clause matches only rows whose ports differ, so the result says whether
            // anything changed. For example, with 80 and 443 stored, a call with 80 and 443
            // updates 0 rows and returns false. A call with 8080 and 443 makes HttpPort != 8080
            // true and returns true.
            string sqlQuery = "UPDATE ZvmCommunicationSettingsStorageObject SET HttpPort=@HttpPort, HttpsPort=@HttpsPort WHERE HttpPort != @HttpPort OR HttpsPort != @HttpsPort";

            using (var connection = new SqlConnection(m_connectionString))
            {
                var updateCommand = new SqlCommand();
                updateCommand.Connection = connection;
                updateCommand.CommandText = sqlQuery;
                updateCommand.Parameters.AddWithValue("@HttpPort", httpPort);
                updateCommand.Parameters.AddWithValue("@HttpsPort", httpsPort);

                // Opening is inside this try, so a connection failure also reaches the caller as
                // DatabaseUpdateException, not as DatabaseConnectionException.
                try
                {
                    OpenConnectionWithErrorHandling(connection);

                    return updateCommand.ExecuteNonQuery() > 0;
                }
                catch (Exception e)
                {
                    s_logger.Error(e);
                    throw new DatabaseUpdateException($"Error when trying to update communication settings: {e.Message}");
                }
            }
        }

        /// <summary>
        /// The original exception is logged in full, but only its message is carried into
        /// DatabaseConnectionException.
        /// </summary>
        private void OpenConnectionWithErrorHandling(SqlConnection connection)
        {
            try
            {
                connection.Open();
            }
            catch (Exception e)
            {
                string message = "Failed to connect to database.";
                s_logger.Error(e, message);
                throw new DatabaseConnectionException($"{message} {e.Message}");
            }
        }

        /// <summary>
        /// Runs the text exactly as given, with no parameters. An SQL error after connecting
        /// reaches the caller as the raw SqlClient exception. For a SELECT, ExecuteNonQuery reports
        /// -1 rows.
        /// </summary>
        public void RunQuery(string query)
        {
            using (var connection = new SqlConnection(m_connectionString))
            {
                OpenConnectionWithErrorHandling(connection);

                var affectedRows = new SqlCommand(query, connection).ExecuteNonQuery();

                s_logger.Info($"Executed SQL query with {affectedRows} rows affected");
            }
        }
    }
}
