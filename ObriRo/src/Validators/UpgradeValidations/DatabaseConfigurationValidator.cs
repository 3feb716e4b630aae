/*
 * Fails when an external database reports a SQL Server version that is no longer supported. The
 * skip tweak and a local database, detected from the storage properties XML, both pass without
 * querying the version. Any exception while reading the XML or the version is logged and returned
 * as a generic failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ObriRo.Accessors;
using ObriRo.Resources;
using ObriRo.Utilities;

namespace ObriRo.Validators.UpgradeValidations
{
    public class DatabaseConfigurationValidator : IValidator
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private IZvmLocalAccessor m_zvmLocalAccessor;
        private IDbAccessor m_dbAccessor;

        /// <summary>
        /// Matched as prefixes of the reported version string, so "Microsoft SQL Server 2008 R2"
        /// also matches the 2008 entry.
        /// </summary>
        private List<string> UnsupportedSqlServerVersions =
            new List<string> { "Microsoft SQL Server 2000", "Microsoft SQL Server 2005", "Microsoft SQL Server 2008" };

        public DatabaseConfigurationValidator(IZvmLocalAccessor zvmLocalAccessor)
        {
            m_zvmLocalAccessor = zvmLocalAccessor;
            // The database accessor is obtained once here, outside Validate's try block, so an
            // exception from GetDatabaseAccessor reaches the code that constructs this validator.
            m_dbAccessor = zvmLocalAccessor.GetDatabaseAccessor();
        }

        public ValidationResult Validate()
        {
            if (Tweaks.SkipDatabaseConfigurationValidation)
            {
                s_logger.Info("Skipping validation");
                return new ValidationResult(true);
            }
            s_logger.Info("Starting validation");
            try
            {
                string storagePropertiesXml = m_zvmLocalAccessor.ReadStoragePropertiesXml();
                if (StoragePropertiesHelper.IsLocalDB(storagePropertiesXml))
                {
                    s_logger.Info("Not External DB, Skipping validation");
                    return new ValidationResult(true);
                }

                string version = m_dbAccessor.GetDbVersion();
                s_logger.Info("DB Version: " + version);

                // StartsWith here is case-sensitive, so a version string differing only in letter
                // case does not match; a null version throws and lands in the catch below.
                if (UnsupportedSqlServerVersions.Any(version.StartsWith))
                {
                    s_logger.Warn("Unsupported DB version");
                    return new ValidationResult(false,
                        "An unsupported version of Microsoft SQL Server has been detected");
                }

                s_logger.Info("Database configuration validation passed");
                return new ValidationResult(true);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Validation had exception.");
                return new ValidationResult(false, UpgradeValidationMessages.DbConfigurationValidationUnexpectedFailureMessage);
            }
        }
    }
}
