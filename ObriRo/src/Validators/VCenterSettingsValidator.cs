/*
 * Confirms that vCenter connection settings can be read from the local ZVM database, without
 * keeping them; the settings read here only feed a log line. Database connection failures and all
 * other exceptions map to two distinct failure messages.
 */
using System;
using System.Data.SqlClient;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using NLog;

namespace ObriRo.Validators
{
    public class VCenterSettingsValidator : IValidator
    {
        public const string UnableToCommunicateWithDatabaseMessage = "Unable to establish communication with the database";
        public const string ValidationFailedMessage = "Failed to read VCenter connection settings from the database.";

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private readonly IZvmLocalAccessor m_zvmLocalAccessor;

        public VCenterSettingsValidator(IZvmLocalAccessor zvmLocalAccessor)
        {
            m_zvmLocalAccessor = zvmLocalAccessor;
        }

        public ValidationResult Validate()
        {
            try
            {
                var connectionSettings = m_zvmLocalAccessor.ReadVCenterConnectionSettings();

                // Only the hostname and username are logged; the password is left out of the log.
                s_logger.Info($"VCenter hostname: {connectionSettings.Hostname}, username: {connectionSettings.Username}");
                return new ValidationResult(true);
            }
            catch (DatabaseConnectionException)
            {
                // DatabaseConnectionException is handled ahead of the general catch so it gets its
                // own message, and it is not logged here.
                return new ValidationResult(false, UnableToCommunicateWithDatabaseMessage);
            }
            catch (Exception ex)
            {
                // Any other exception is logged with its details and reported with the generic
                // read-failure message.
                s_logger.Error(ex, ValidationFailedMessage);
                return new ValidationResult(false, ValidationFailedMessage);
            }
        }
    }
}
