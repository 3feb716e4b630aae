/*
 * Checks whether the current Windows identity is in the built-in Administrators role and turns the
 * answer into a ValidationResult, logging the outcome either way.
 */
using System.Security.Principal;

namespace ObriRo.Validators
{
    public class AdministratorRoleValidator : IValidator
    {
        public const string ValidationFailedErrorMessage = "This program requires administrator privileges, please make sure you are running as administrator";
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        public ValidationResult Validate()
        {
            if (IsAdministrator())
            {
                s_logger.Info(@$"The user running the tool is in administrator role");
                return new ValidationResult(true);
            }

            s_logger.Info(@$"The user running the tool is not in administrator role");
            return new ValidationResult(false, ValidationFailedErrorMessage);
        }

        /// <summary>
        /// Public and static so callers can test the role without a validator instance. If the
        /// current identity cannot be read, it logs a warning and reports false, so Validate fails
        /// instead of throwing.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity userWindowsIdentity = null;

            try
            {
                userWindowsIdentity = WindowsIdentity.GetCurrent();
            }
            catch (Exception exception)
            {
                s_logger.Warn(exception, "Failed to get current Windows identity");
                return false;
            }
            var windowsPrincipal = new WindowsPrincipal(userWindowsIdentity);
            return windowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
