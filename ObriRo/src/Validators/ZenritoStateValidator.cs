/*
 * Checks that the target is a fresh deployment before migration by running four remote probes in a
 * fixed order: the internal database password can be fetched, no database exists, the storage
 * properties are empty and the ZVM logs folder is empty. The first failing probe ends validation.
 * A probe that throws, or a missing password, yields the cannot-determine message. Evidence of
 * prior configuration yields the already-configured message.
 */
using System;
using ObriRo.Accessors;
using ObriRo.Helpers;

namespace ObriRo.Validators
{
    public class ZenritoStateValidator : IValidator
    {
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static field, so its text is fixed at type initialization from the platform type at that
        /// moment.
        /// </summary>
        private static string ExceptionErrorMessage = $"Cannot determine the state of the target " +
            $"{UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)}";

        /// <summary>
        /// Expression-bodied property, so unlike the field above it rebuilds its text from the
        /// current platform type on every read.
        /// </summary>
        private static string InvalidStateErrorMessage => $"Target " +
            $"{UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} " +
            $"is already configured. A freshly deployed {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} " +
            $"is required for migration.";

        private IZenritoRemoteAccessor m_zenritoRemoteAccessor;

        public ZenritoStateValidator(IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        }

        public ValidationResult Validate()
        {
            try
            {
                s_logger.Info("Validating Zenrito Db password");
                var password = m_zenritoRemoteAccessor.GetZenritoInternalDatabasePassword();
                // A null password is treated like a failed read, not as a sign of an
                // already-configured target.
                if (password == null)
                {
                    return new ValidationResult(false, ExceptionErrorMessage);
                }
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Can not get the db password for Zenrito");
                return new ValidationResult(false, ExceptionErrorMessage);
            }
            bool isDatabaseExists;
            try
            {
                // Each probe sits in its own try block, so a failure is logged against the step
                // that caused it before returning.
                isDatabaseExists = m_zenritoRemoteAccessor.IsDatabaseExists();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, ExceptionErrorMessage);
                return new ValidationResult(false, ExceptionErrorMessage);
            }

            if (isDatabaseExists)
            {
                s_logger.Error("ZENRITO state validation failed, remote database exists");
                return new ValidationResult(false, InvalidStateErrorMessage);
            }

            string storageProperties;
            try
            {
                storageProperties = m_zenritoRemoteAccessor.ReadStorageProperties();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, ExceptionErrorMessage);
                return new ValidationResult(false, ExceptionErrorMessage);
            }

            // Any non-empty content, even a single character, counts as existing storage
            // configuration; only an empty string passes.
            if (storageProperties.Length > 0)
            {
                s_logger.Error($"ZENRITO state validation failed, storage_properties.xml length: {storageProperties.Length}");
                return new ValidationResult(false, InvalidStateErrorMessage);
            }

            // The false initializer is never the value that gets checked, since the catch returns
            // before the value is read.
            bool zvmLogsFolderEmpty = false;
            try
            {
                zvmLogsFolderEmpty = m_zenritoRemoteAccessor.IsZvmLogsFolderEmpty();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Cannot determine if the ZVM logs folder is empty.");
                return new ValidationResult(false, ExceptionErrorMessage);
            }

            if (!zvmLogsFolderEmpty)
            {
                // Logged at Info level, unlike the other already-configured failures, which log as
                // errors.
                s_logger.Info("ZENRITO state validation failed, expected the ZVM logs folder to be empty but it is not");
                return new ValidationResult(false, InvalidStateErrorMessage);
            }

            s_logger.Info("ZENRITO state validation passed");
            return new ValidationResult(true);
        }
    }
}
