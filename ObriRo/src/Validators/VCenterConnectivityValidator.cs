/*
 * Asks the remote target accessor to test a connection to vCenter using the stored hostname,
 * username and decrypted password. A thrown exception and a false test result both produce the
 * same public failure message, so callers cannot tell them apart. Only the exception case is
 * logged.
 */
using System;
using System.Data.SqlClient;
using ObriRo.Accessors;
using NLog;

namespace ObriRo.Validators
{
    public class VCenterConnectivityValidator : IValidator
    {
        public const string ValidationFailedMessage = "Migration failed. Unable to establish communication with VCenter.";

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private readonly VCenterConnectionSettings m_vCenterConnectionSettings;
        private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;

        public VCenterConnectivityValidator(VCenterConnectionSettings vCenterConnectionSettings,
            IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            m_vCenterConnectionSettings = vCenterConnectionSettings;
            m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        }

        public ValidationResult Validate()
        {
            bool testResult;
            try
            {
                testResult = m_zenritoRemoteAccessor.TestVCenterConnectivity(m_vCenterConnectionSettings.Hostname, m_vCenterConnectionSettings.Username,
                m_vCenterConnectionSettings.DecryptedPassword);
            }
            catch (Exception ex)
            {
                var password = m_vCenterConnectionSettings.DecryptedPassword;
                // The decrypted password is masked as *** before the exception text is logged, in
                // case the message echoes it. Replace throws on an empty search string, hence the
                // null-or-empty guard.
                var message = string.IsNullOrEmpty(password) ? ex.Message : ex.Message.Replace(password, "***");
                s_logger.Error("Failed to test VCenter connectivity, " + ex.GetType().FullName + ": " + message);
                // The exception is not rethrown, so its detailed cause exists only in the log.
                return new ValidationResult(false, ValidationFailedMessage);
            }


            if (!testResult)
            {
                return new ValidationResult(false, ValidationFailedMessage);
            }

            return new ValidationResult(true);
        }
    }
}
