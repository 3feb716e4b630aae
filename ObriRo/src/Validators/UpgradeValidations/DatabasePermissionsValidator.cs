/*
 * Checks that the external database login holds three server-level permissions and the db_owner
 * database role needed for the upgrade. The skip tweak and a local database pass immediately.
 * Otherwise every permission is checked without stopping at the first missing one. The failure
 * message built by FormatErrorMessage therefore lists everything that is absent in one go.
 */
using System.Collections.Generic;
using NLog;
using ObriRo.Accessors;
using ObriRo.Utilities;

namespace ObriRo.Validators.UpgradeValidations
{
    internal class DatabasePermissionsValidator : IValidator
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// First line of the failure message; each missing item follows on its own line.
        /// </summary>
        private const string c_errorMessagePrefix = "The following database permissions must be set to perform the upgrade process:";
        private const string c_ViewServerState = "VIEW SERVER STATE";
        private const string c_ViewAnyDefinition = "VIEW ANY DEFINITION";
        private const string c_CreateAnyDatabase = "CREATE ANY DATABASE";
        private const string c_DbOwner = "db_owner";

        private readonly IDbAccessor m_dbAccessor;
        private readonly IZvmLocalAccessor m_zvmLocalAccessor;

        public DatabasePermissionsValidator(IDbAccessor dbAccessor, IZvmLocalAccessor zvmLocalAccessor)
        {
            m_dbAccessor = dbAccessor;
            m_zvmLocalAccessor = zvmLocalAccessor;
        }

        public ValidationResult Validate()
        {
            s_logger.Info("Validating Database permissions");
            if (Tweaks.SkipExternalDatabasePermissionsValidation)
            {
                s_logger.Info("Skipping external database free space validation");
                return new ValidationResult(true);
            }

            // Exceptions from reading the XML or from the permission queries are not caught here
            // and reach the caller.
            string storagePropertiesXml = m_zvmLocalAccessor.ReadStoragePropertiesXml();
            if (StoragePropertiesHelper.IsLocalDB(storagePropertiesXml))
            {
                return new ValidationResult(true);
            }

            // isSuccess stays true only if all four checks pass; each failed check appends a label
            // naming the permission and whether it is server-level or a database role.
            bool isSuccess = true;
            List<string> errorMessages = new List<string>();
            if (!m_dbAccessor.CheckForServerLevelPermission(c_ViewServerState))
            {
                s_logger.Error($"User does not have the {c_ViewServerState} Server-level permission");
                isSuccess = false;
                errorMessages.Add(c_ViewServerState + " (Server-Level Permission)");
            }

            if (!m_dbAccessor.CheckForServerLevelPermission(c_ViewAnyDefinition))
            {
                s_logger.Error($"User does not have the {c_ViewAnyDefinition} Server-level permission");
                isSuccess = false;
                errorMessages.Add(c_ViewAnyDefinition + " (Server-Level Permission)");
            }

            if (!m_dbAccessor.CheckForServerLevelPermission(c_CreateAnyDatabase))
            {
                s_logger.Error($"User does not have the {c_CreateAnyDatabase} Server-level permission");
                isSuccess = false;
                errorMessages.Add(c_CreateAnyDatabase + " (Server-Level Permission)");
            }

            if (!m_dbAccessor.CheckForDatabaseRole(c_DbOwner))
            {
                s_logger.Error($"User does not have the {c_DbOwner} role set");
                isSuccess = false;
                errorMessages.Add(c_DbOwner + " (Database Role)");
            }

            if (isSuccess)
            {
                s_logger.Info($"Databse permissions validation passed");
                return new ValidationResult(true);
            }

            s_logger.Error($"Database permissions validation failed");
            return new ValidationResult(false, FormatErrorMessage(errorMessages));
        }

        /// <summary>
        /// Joins the items with a newline-dash separator and adds one more in front, so each item
        /// gets its own dash line. For missing VIEW SERVER STATE and db_owner, the result is the
        /// prefix, then "-VIEW SERVER STATE (Server-Level Permission)", then "-db_owner (Database
        /// Role)", each on its own line. It is only called with a non-empty list.
        /// </summary>
        private string FormatErrorMessage(List<string> missingPermission)
        {
            return c_errorMessagePrefix + "\n-" + string.Join("\n-", missingPermission);
        }
    }
}
