/*
 * Integration tests that run the built Worker process against a TdsServer. The TdsServer stores
 * its data in a temporary file and listens on the loopback port named in the installer files that
 * the class fixture writes. xUnit creates the fixture once for the class but creates a new test
 * instance for each test, so every test gets its own server and database file and disposes them
 * afterwards. Tests seed and inspect the database directly through SqlClient, run a Worker
 * command, and then query what the command changed.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ApplianceFiles;
using SqlServerStandIn;
using Xunit;

namespace ObriRo.Worker.Tests
{
    /// <summary>
    /// Writes the installer's files beside the test binaries, where the Worker falls back to them, naming a
    /// database on a free loopback port; deletes them afterwards.
    /// </summary>
    public sealed class ApplianceFilesFixture : IDisposable
    {
        /// <summary>
        /// User and password are written into the installer files and also given to TdsServer and
        /// Query, so all three agree.
        /// </summary>
        public const string User = "zvm_user";
        public const string Password = "Zvm-db pa55";
        /// <summary>
        /// The hash tests expect SHA-256 of this key's UTF-8 bytes.
        /// </summary>
        public const string Key = "database-encryption-key";
        public int Port { get; }

        public ApplianceFilesFixture()
        {
            // Binding to port 0 makes the operating system pick a free port. The listener is
            // stopped at once so that each test's TdsServer can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Write();
        }

        /// <summary>
        /// Writes the files anew, with a certificate valid until notAfter where given.
        /// </summary>
        public void Write(DateTimeOffset? notAfter = null)
        {
            ApplianceSetup.Write(AppContext.BaseDirectory, $"127.0.0.1,{Port}", "zvm", User, Password, Encoding.UTF8.GetBytes(Key), notAfter);
        }

        public void Dispose()
        {
            // Recursively removes the certs, Secrets and storage directories from beside the test
            // binaries.
            foreach (string directory in new[] { "certs", "Secrets", "storage" })
            {
                Directory.Delete(Path.Combine(AppContext.BaseDirectory, directory), true);
            }
        }
    }

    /// <summary>
    /// Shares one ApplianceFilesFixture across the class. The constructor and Dispose give each
    /// test a fresh server and database file.
    /// </summary>
    public class DatabaseCommandsTests : IClassFixture<ApplianceFilesFixture>, IDisposable
    {
        /// <summary>
        /// Used in the seed script and in the update_peer_hostname tests.
        /// </summary>
        private const string c_peerGuid = "6F9619FF-8B86-D011-B42D-00C04FC964FF";
        private const string c_tweakName = "t_PublishCloudManagerLegacyService";
        // Batches split by GO lines, as execute_sql_script_file runs them.
        private const string c_script = @"CREATE TABLE [SiteConfigurationStorageObject] (
    [CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMajor] int NOT NULL,
    [CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMinor] int NOT NULL,
    [CurrentSiteConfigurationSiteVersionInfoIxdavanVersionUpdate] int NOT NULL,
    [CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBuild] int NOT NULL,
    [CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBranch] nvarchar(max) NULL);
CREATE TABLE [PeerSiteStorageObject] ([SiteIdentifierSiteGuid] uniqueidentifier NOT NULL, [ConnectionParametersHostname] nvarchar(255) NULL);
GO
CREATE TABLE [TweaksStorageObject] ([Name] nvarchar(255) NOT NULL, [Value] nvarchar(max), [ValueType] nvarchar(255),
    [Comment] nvarchar(max), [LastUpdatedOnVersion] nvarchar(50), [LastModifiedDateTime] datetime);
CREATE TABLE [ZvmCommunicationSettingsStorageObject] ([HttpPort] int NOT NULL, [HttpsPort] int NOT NULL);
GO
INSERT INTO [SiteConfigurationStorageObject] VALUES (10, 0, 7, 123, N'release_10_u7');
INSERT INTO [PeerSiteStorageObject] VALUES ('" + c_peerGuid + @"', 'old-peer.local');
INSERT INTO [ZvmCommunicationSettingsStorageObject] VALUES (80, 443);
GO
";

        private readonly ApplianceFilesFixture m_files;
        /// <summary>
        /// A random temporary file name per test instance, so no test sees another test's data.
        /// </summary>
        private readonly string m_databaseFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly TdsServer m_server;

        public DatabaseCommandsTests(ApplianceFilesFixture files)
        {
            m_files = files;
            m_server = new TdsServer(m_databaseFile, ApplianceFilesFixture.User, ApplianceFilesFixture.Password, files.Port);
            m_server.Start();
        }

        public void Dispose()
        {
            // The server is disposed before the files are deleted. The .sql file exists only if
            // the test called WriteScript.
            m_server.Dispose();
            File.Delete(m_databaseFile);
            File.Delete(m_databaseFile + ".sql");
        }

        [Fact]
        public void GetDbEncryptKeyHashPrintsTheHashOfTheInstalledKey()
        {
            var (exitCode, output, _) = WorkerProcess.Run("get_db_encrypt_key_hash");

            Assert.Equal(ExitCode.Success, exitCode);
            // The output is the uppercase hex SHA-256 of the key with no trailing newline, because
            // the comparison is exact.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ApplianceFilesFixture.Key))), output);
        }

        [Fact]
        public void GetDbEncryptKeyHashReadsTheKeyWhenTheCertificateExpiresWithinAWeek()
        {
            // A certificate that expires in three days must still let the key be read. The finally
            // block rewrites the default files so later tests are unaffected.
            m_files.Write(DateTimeOffset.Now.AddDays(3));
            try
            {
                var (exitCode, output, _) = WorkerProcess.Run("get_db_encrypt_key_hash");

                Assert.Equal(ExitCode.Success, exitCode);
                Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ApplianceFilesFixture.Key))), output);
            }
            finally
            {
                m_files.Write();
            }
        }

        [Fact]
        public void GetDbEncryptKeyHashFailsWithoutDbDat()
        {
            string dbDat = Path.Combine(AppContext.BaseDirectory, "Secrets", "db.dat");
            // Moving db.dat aside, not deleting it, lets the finally block put it back for later
            // tests.
            File.Move(dbDat, dbDat + ".moved");
            try
            {
                var (exitCode, _, error) = WorkerProcess.Run("get_db_encrypt_key_hash");

                Assert.Equal(ExitCode.Failure, exitCode);
                Assert.Contains("db.dat", error);
            }
            finally
            {
                File.Move(dbDat + ".moved", dbDat);
            }
        }

        [Fact]
        public void ExecuteSqlScriptFileRunsEveryBatch()
        {
            string script = WriteScript(c_script);

            Assert.Equal(ExitCode.Success, WorkerProcess.Run("execute_sql_script_file", script).ExitCode);
            // The PeerSite row comes from the third batch and the port from the same batch, so
            // these checks fail if any batch after the first is skipped.
            Assert.Equal(1, Query("SELECT COUNT(*) FROM PeerSiteStorageObject"));
            Assert.Equal(80, Query("SELECT HttpPort FROM ZvmCommunicationSettingsStorageObject"));
        }

        /// <summary>
        /// A null script means the file path argument is left out, which must give InvalidArguments
        /// rather than Failure.
        /// </summary>
        [Theory]
        [InlineData("UPDATE NoSuchTable SET Value = 1", ExitCode.Failure, "no such table: NoSuchTable")]
        [InlineData(null, ExitCode.InvalidArguments, "Wrong number of arguments")]
        public void ExecuteSqlScriptFileRefusesABadStatementOrAWrongArgumentCount(string script, ExitCode expectedExitCode, string expectedError)
        {
            var (exitCode, _, error) = script == null
                ? WorkerProcess.Run("execute_sql_script_file")
                : WorkerProcess.Run("execute_sql_script_file", WriteScript(script));

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Contains(expectedError, error);
        }

        [Fact]
        public void GetZvmVersionInfoPrintsVersionAndBranch()
        {
            Seed();

            var (exitCode, output, _) = WorkerProcess.Run("get_zvm_version_info");

            Assert.Equal(ExitCode.Success, exitCode);
            // Seed inserted 10, 0, 7, 123 and release_10_u7. The command joins them as a dotted
            // version, a space, and the branch.
            Assert.Equal("10.0.7.123 release_10_u7", output);
        }

        [Theory]
        [InlineData("storage", ExitCode.FailedToReadStorageProperties)]
        [InlineData("server", ExitCode.FailedDbConnection)]
        public void GetZvmVersionInfoFailsOnUnreadableStoragePropertiesOrStoppedServer(string broken, ExitCode expectedExitCode)
        {
            string storageProperties = Path.Combine(AppContext.BaseDirectory, "storage", "storage_properties.xml");
            string xml = File.ReadAllText(storageProperties);
            if (broken == "storage")
            {
                File.WriteAllText(storageProperties, "not xml");
            }
            else
            {
                // Stopping the server early makes the connection fail. The finally block rewrites
                // the XML in both cases, which leaves it unchanged in the server case.
                m_server.Dispose();
            }
            try
            {
                Assert.Equal(expectedExitCode, WorkerProcess.Run("get_zvm_version_info").ExitCode);
            }
            finally
            {
                File.WriteAllText(storageProperties, xml);
            }
        }

        [Fact]
        public void UpdatePeerHostnameChangesThePeersRow()
        {
            Seed();

            // The GUID is sent in lowercase while the seeded value is uppercase, so the command
            // has to match it as a GUID rather than as exact text.
            Assert.Equal(ExitCode.Success, WorkerProcess.Run("update_peer_hostname", c_peerGuid.ToLowerInvariant(), "new-peer.local").ExitCode);
            Assert.Equal("new-peer.local", Query("SELECT ConnectionParametersHostname FROM PeerSiteStorageObject"));
        }

        /// <summary>
        /// An unknown GUID gives Failure and a malformed one gives InvalidArguments. Either way the
        /// seeded hostname must stay unchanged.
        /// </summary>
        [Theory]
        [InlineData("00000000-0000-0000-0000-000000000001", ExitCode.Failure)]
        [InlineData("not-a-guid", ExitCode.InvalidArguments)]
        public void UpdatePeerHostnameRefusesAnUnknownOrMalformedGuid(string siteGuid, ExitCode expectedExitCode)
        {
            Seed();

            Assert.Equal(expectedExitCode, WorkerProcess.Run("update_peer_hostname", siteGuid, "new-peer.local").ExitCode);
            Assert.Equal("old-peer.local", Query("SELECT ConnectionParametersHostname FROM PeerSiteStorageObject"));
        }

        [Fact]
        public void UpdateTweaksInsertsTheTweakThenUpdatesIt()
        {
            Seed();

            Assert.Equal(ExitCode.Success, WorkerProcess.Run("update_tweaks").ExitCode);
            Assert.Equal("true", Query($"SELECT [Value] FROM [TweaksStorageObject] WHERE [Name] = '{c_tweakName}'"));
            // The seeded version 10, 0, 7 is expected to be stored as "10.0 U7".
            Assert.Equal("10.0 U7", Query("SELECT LastUpdatedOnVersion FROM TweaksStorageObject"));

            // Resets the value so the second run must update the existing row. The count check
            // that follows proves that no second row was inserted.
            Query("UPDATE TweaksStorageObject SET [Value] = 'false'");
            Assert.Equal(ExitCode.Success, WorkerProcess.Run("update_tweaks").ExitCode);
            Assert.Equal("true", Query($"SELECT [Value] FROM [TweaksStorageObject] WHERE [Name] = '{c_tweakName}'"));
            Assert.Equal(1, Query("SELECT COUNT(*) FROM TweaksStorageObject"));
        }

        /// <summary>
        /// The first run replaces the seeded 80 and 443 with 9080 and 9669 and reports a change. A
        /// second run must find nothing to change.
        /// </summary>
        [Fact]
        public void ResetCommunicationSettingsSetsTheDefaultPortsOnce()
        {
            Seed();

            var (exitCode, output, _) = WorkerProcess.Run("reset_communication_settings");
            Assert.Equal(ExitCode.Success, exitCode);
            Assert.Contains("table has been modified", output);
            Assert.Equal(9080, Query("SELECT HttpPort FROM ZvmCommunicationSettingsStorageObject"));
            Assert.Equal(9669, Query("SELECT HttpsPort FROM ZvmCommunicationSettingsStorageObject"));

            (exitCode, output, _) = WorkerProcess.Run("reset_communication_settings");
            Assert.Equal(ExitCode.Success, exitCode);
            Assert.Contains("table has not been modified", output);
        }

        private string WriteScript(string script)
        {
            // Each test instance has one script path beside its database file, and Dispose deletes
            // it.
            string path = m_databaseFile + ".sql";
            File.WriteAllText(path, script);
            return path;
        }

        private void Seed()
        {
            // GO is a client-side batch separator, not SQL, so Seed splits on lines holding only
            // GO. With Multiline, ^ and $ match at line ends and \r? accepts CRLF text. The
            // whitespace-only text after the last GO is skipped.
            foreach (string batch in Regex.Split(c_script, @"^GO\r?$", RegexOptions.Multiline))
            {
                if (!string.IsNullOrWhiteSpace(batch))
                {
                    Query(batch);
                }
            }
        }

        private object Query(string sql)
        {
            // Pooling is off, so no connection outlives the server that each test instance
            // disposes.
            using var connection = new SqlConnection(
                $"Server=127.0.0.1,{m_files.Port};User Id={ApplianceFilesFixture.User};Password={ApplianceFilesFixture.Password};Pooling=false");
            connection.Open();
            // ExecuteScalar returns the first column of the first row, which is a count, a port or
            // a hostname in these tests, or null for an UPDATE.
            return new SqlCommand(sql, connection).ExecuteScalar();
        }
    }
}
