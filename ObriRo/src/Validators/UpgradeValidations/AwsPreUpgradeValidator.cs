/*
 * Maps the outcome of the remote AWS pre-upgrade run to a ValidationResult. Two ZENRITO versions
 * skip the run entirely. Remote output that mentions InternalServerError is replaced by a general
 * message. Any exception becomes a failure that carries that same general message.
 */
using System;
using NLog;
using ObriRo.Accessors;
using ObriRo.Helpers;

namespace ObriRo.Validators.UpgradeValidations;

/// <summary>
/// Runs the remote AWS pre-upgrade checks on the ZENRITO host. S3 bucket-limit failures are reported
/// as success.
/// </summary>
public class AwsPreUpgradeValidator : IValidator
{
    private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;

    /// <summary>
    /// Shown to the user both when the remote output mentions InternalServerError and when any
    /// exception is thrown during validation.
    /// </summary>
    private const string PreUpgradeValidationsGeneralErrorMessage =
        "Failed to run AWS pre-upgrade validations. Verify all prerequisites, check connectivity and try again. If the issue persists contact support.";

    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    private const string NotEnoughtS3Buckets =
        "You have attempted to create more buckets than allowed";

    private const string LimitationS3Buckets =
        "Unable to complete the installation due to a limitation with the number of allowed Amazon AWS S3 buckets";
        
    public AwsPreUpgradeValidator(IZenritoRemoteAccessor zenritoRemoteAccessor)
    {
        m_zenritoRemoteAccessor = zenritoRemoteAccessor;
    }

    public ValidationResult Validate()
    {
        try
        {
            var zenritoVersion = m_zenritoRemoteAccessor.GetZvmServiceVersion();

            // Versions are compared ignoring the revision, so any build of Z10U3 or Z10U3P1
            // matches and is reported as success without running the remote checks.
            if (VersionComparer.CompareVersionIgnoreRevision(zenritoVersion, ZvmVersion.Z10U3) == 0 || 
                VersionComparer.CompareVersionIgnoreRevision(zenritoVersion, ZvmVersion.Z10U3P1) == 0)
            {
                s_logger.Info($"Skipping AwsPreUpgradeValidator as ZENRITO version ({zenritoVersion}) is not supported");
                return new ValidationResult(true);
            }

            var (success, output) = m_zenritoRemoteAccessor.RunAwsPreUpgradeValidations();

            if (success)
            {
                return new ValidationResult(true);
            }

            s_logger.Error(output);
            
            // The match ignores case; the raw output has already been logged, so only the
            // user-facing text is replaced.
            if (!string.IsNullOrEmpty(output) && output.Contains("InternalServerError", StringComparison.OrdinalIgnoreCase))
            {
                output = PreUpgradeValidationsGeneralErrorMessage;
            }
            
            // This check runs after the replacement above. Output that also contained
            // InternalServerError now holds the general message, so it is reported as a failure
            // even if it named the S3 limit.
            if (!string.IsNullOrEmpty(output))
            {
                if (output.Contains(NotEnoughtS3Buckets, StringComparison.OrdinalIgnoreCase) ||
                    output.Contains(LimitationS3Buckets, StringComparison.OrdinalIgnoreCase))
                {
                    s_logger.Info("Aws pre-upgrade validations encountered S3 error which is irrelevant for the migration tool, returning success");
                    return new ValidationResult(true);
                }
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
