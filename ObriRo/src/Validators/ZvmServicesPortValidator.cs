/*
 * Checks that the ZVM-to-ZVM services port stored in the local ZVM database is the default 9071,
 * and fails with a contact-support message for any other value.
 */
using Flurl.Http;
using NLog;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObriRo.Accessors;
using ObriRo.Exceptions;

namespace ObriRo.Validators
{
    public class ZvmServicesPortValidator : IValidator
    {
        public const string ValidationFailedMessage = "Failed to get the license";
        public const string UnsupportedZvmServicesPortMessage = "ZVM to ZVM port has been changed, usage of any port other than the default port (9071) is not supported. Please contact support.";
        private const int DefaultZvmServicesPort = 9071;

        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        private IZvmLocalAccessor m_zvmLocalAccessor;

        public ZvmServicesPortValidator(IZvmLocalAccessor zvmLocalAccessor)
        {
            m_zvmLocalAccessor = zvmLocalAccessor;
        }

        public ValidationResult Validate()
        {
            // An exception from the database read is not caught here and propagates to the caller.
            int zvmServicesPort = m_zvmLocalAccessor.GetDatabaseAccessor().GetZvmServicesPort();

            if (zvmServicesPort == DefaultZvmServicesPort)
            {
                return new ValidationResult(true);
            }

            // Logged only on failure, so the log records which non-default port was found.
            s_logger.Info($"ZVM services port being used: {zvmServicesPort}");

            return new ValidationResult(false, UnsupportedZvmServicesPortMessage);
        }
    }
}
