/*
 * Runs the Azure pre-upgrade validations through the ZENRITO remote accessor and maps the result.
 * Success passes, and a failure returns the remote output as its message. Output mentioning
 * InternalServerError, in any letter case, is swapped for a general message. Any exception thrown
 * is logged and returned as a failure with that general message.
 */
using System;
using NLog;
using ObriRo.Accessors;

namespace ObriRo.Validators.UpgradeValidations;

public class AzurePreUpgradeValidator : IValidator
{
    private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;

    private const string PreUpgradeValidationsGeneralErrorMessage =
        "Failed to run Azure pre-upgrade validations. Verify all prerequisites, check connectivity and try again. If the issue persists contact support.";

    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    
    public AzurePreUpgradeValidator(IZenritoRemoteAccessor zenritoRemoteAccessor)
    {
        m_zenritoRemoteAccessor = zenritoRemoteAccessor;
    }

    public ValidationResult Validate()
    {
        try
        {
            var (success, output) = m_zenritoRemoteAccessor.RunAzurePreUpgradeValidations();

            if (success)
            {
                return new ValidationResult(true);
            }

            // The raw output is logged before any replacement, so the original error text stays in
            // the log.
            s_logger.Error(output);
            
            if (!string.IsNullOrEmpty(output) && output.Contains("InternalServerError", StringComparison.OrdinalIgnoreCase))
            {
                output = PreUpgradeValidationsGeneralErrorMessage;
            }
            
            return new ValidationResult(false, output);
        }
        catch (Exception exception)
        {
            s_logger.Error(exception, PreUpgradeValidationsGeneralErrorMessage);
            return new ValidationResult(false, PreUpgradeValidationsGeneralErrorMessage);
        }
    }
}
