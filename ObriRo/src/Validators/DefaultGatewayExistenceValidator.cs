/*
 * Passes when the given network interface has at least one gateway address, or when the skip tweak
 * is set; only this one interface is checked.
 */
using System.Net.NetworkInformation;
using NLog;
using ObriRo.Accessors;
using ObriRo.Utilities;

namespace ObriRo.Validators
{
    public class DefaultGatewayExistenceValidator : IValidator
    {
        #region Fields

        private const string c_noDefaultGatewayFound = "For migration, the Windows ZVM machine must have a default gateway configured";
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        private NetworkInterface m_networkInterface;

        #endregion
        #region Ctor

        public DefaultGatewayExistenceValidator(NetworkInterface networkInterface)
        {
            m_networkInterface = networkInterface;
        }

        #endregion

        #region Public methods

        public ValidationResult Validate()
        {
            // The tweak returns before the interface is touched, so it also bypasses any error
            // from reading the interface's IP properties.
            if (Tweaks.SkipDefaultGatewayExistenceValidation)
            {
                s_logger.Info("Skipping default gateway existence validation");
                return new ValidationResult(true);
            }

            // Any gateway entry counts here, whether it is IPv4 or IPv6.
            if (m_networkInterface.GetIPProperties().GatewayAddresses.Count == 0)
            {
                s_logger.Error("Default Gateway existence validation failed");
                return new ValidationResult(false, c_noDefaultGatewayFound);
            }

            s_logger.Info("Default Gateway existence validation succeeded");
            return new ValidationResult(true);
        }

        #endregion
    }
}
