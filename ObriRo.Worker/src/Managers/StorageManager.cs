/*
 * Console commands that report or change database-related state and return an ExitCode to the
 * caller. Two of them build a DbAccessor from the connection string that LinuxDatabaseHelper
 * assembles, so a problem with the storage properties surfaces as an InvalidDataException.
 * PrintDatabaseEncryptionKeyHash reads the protected key file directly instead, unprotects it with
 * the shared data protector and prints only its hash. Each command catches its own exceptions and
 * turns them into exit codes, so none of them throws to its caller.
 */
using NLog;
using System;
using System.IO;
using System.Security.Cryptography;
using ObriRo.Helpers;
using ObriRo.Utilities;
using ObriRo.Worker.Accessors;
using ObriRo.Worker.Exceptions;

namespace ObriRo.Worker.Managers
{
    public static class StorageManager
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This is the installed data root. The fallback copy of db.dat is located under
        /// AppContext.BaseDirectory instead.
        /// </summary>
        private const string c_zenritoDataDirectoryPath = "/var/data/ixdavan/zvr/zvm/";
        private const string c_secretsDirectoryName = "Secrets";
        private const string c_dbDatFileName = "db.dat";

        public static ExitCode WriteZvmVersionInformationToConsole(string[] args)
        {
            try
            {
                // Created inside the try because GetConnectionString rethrows every failure as an
                // InvalidDataException, which the first catch maps to
                // FailedToReadStorageProperties.
                var dbAccessor = new DbAccessor(LinuxDatabaseHelper.GetConnectionString());

                var (version, branchName) = dbAccessor.GetZvmVersionInformation();
                // Version and branch are joined by a single space with no trailing newline, so
                // 10.0 and release print as "10.0 release".
                string fullVersion = $"{version} {branchName}";

                s_logger.Info($"Current ZVM version information: {version} {branchName}");

                Console.Write(fullVersion);

                return ExitCode.Success;
            }
            catch (InvalidDataException ex)
            {
                // GetConnectionString has already logged this failure before rethrowing, so only
                // the message is printed here.
                Console.Error.WriteLine(ex.Message);
                return ExitCode.FailedToReadStorageProperties;
            }
            catch (DatabaseConnectionException ex)
            {
                // Connection failures get their own exit code, separate from the
                // storage-properties failure above.
                Console.Error.WriteLine(ex.Message);
                return ExitCode.FailedDbConnection;
            }
            catch (Exception ex)
            {
                // Any other exception lands here with the generic Failure code.
                s_logger.Error(ex, "Failed to get ZVM version information from the database");
                Console.Error.WriteLine(ex.Message);
                return ExitCode.Failure;
            }
        }

        /// <summary>
        /// Prints the SHA-256 hex of the unprotected key, never the key itself. The output is 64
        /// hex characters.
        /// </summary>
        public static ExitCode PrintDatabaseEncryptionKeyHash()
        {
            try
            {
                string dbDatFilePath = LinuxPath.Combine(
                    c_zenritoDataDirectoryPath,
                    c_secretsDirectoryName,
                    c_dbDatFileName);

                string fallbackDbDatFilePath = LinuxPath.Combine(
                    AppContext.BaseDirectory,
                    c_secretsDirectoryName,
                    c_dbDatFileName);

                // Same fallback rule as the certificate and storage_properties.xml: the copy next to the
                // executable is used only when the installed file is missing.
                if (!File.Exists(dbDatFilePath) && File.Exists(fallbackDbDatFilePath))
                {
                    dbDatFilePath = fallbackDbDatFilePath;
                }

                s_logger.Info("db.dat path: " + dbDatFilePath);

                // When neither file exists, the installed path is kept and this read throws. The
                // catch reports that as Failure.
                byte[] dbDatBytes = File.ReadAllBytes(dbDatFilePath);
                // db.dat must have been protected under the same purpose and key ring that
                // CreateDataProtector builds.
                byte[] decryptedKeyBytes = EncryptionUtils.CreateDataProtector().Unprotect(dbDatBytes);

                byte[] hash;
                using (SHA256 sha256Hash = SHA256.Create())
                {
                    hash = sha256Hash.ComputeHash(decryptedKeyBytes);
                }

                // Prints uppercase hex with no trailing newline.
                Console.Write(Convert.ToHexString(hash));

                return ExitCode.Success;
            }
            catch (Exception ex)
            {
                // Unprotect also throws when the key ring or certificate does not match, and that
                // failure is reported here as well.
                s_logger.Error(ex, "Failed to get database encryption key");
                Console.Error.WriteLine(ex.Message);
                return ExitCode.Failure;
            }
        }

        public static ExitCode UpdateTweaks(string[] args)
        {
            try
            {
                s_logger.Info("Updating tweaks");

                // A connection string failure throws InvalidDataException here, and the switch
                // below maps it to Failure, not to FailedToReadStorageProperties.
                var dbAccessor = new DbAccessor(LinuxDatabaseHelper.GetConnectionString());
                dbAccessor.UpdateTweaks();

                // This is printed only after UpdateTweaks returns without throwing.
                Console.WriteLine($"Success");

                return ExitCode.Success;
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to update tweaks in database");
                // Unlike the other commands, this message goes to standard output, not standard
                // error.
                Console.WriteLine(ex.Message);
                // Exit codes distinguish a connection failure from an update failure, so callers
                // can react differently.
                return ex switch
                {
                    DatabaseConnectionException => ExitCode.FailedDbConnection,
                    DatabaseUpdateException => ExitCode.FailedDbOperation,
                    _ => ExitCode.Failure
                };
            }
        }
    }
}
