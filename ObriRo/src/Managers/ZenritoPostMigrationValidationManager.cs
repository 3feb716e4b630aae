/*
 * Checks the migrated database after data migration, in two steps that a tweak can each skip. The
 * first step is connectivity, with the expected version and branch handed to that validator; the
 * second is the encryption key. The first failing check sends a validation-failed analytics event
 * named after its validator and decides the result. If both checks pass or are skipped, Valid is
 * returned.
 */
using System;
using NLog;
using ObriRo.Analytics;
using ObriRo.Accessors;
using ObriRo.Validators;

namespace ObriRo.Managers;

internal class ZenritoPostMigrationValidationManager
{
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
    
    private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;
    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    /// <summary>
    /// The version and branch go only to PostMigrationDbValidator; Migrate passes either the
    /// pre-migration Windows version or, in upgrade mode, the Linux target.
    /// </summary>
    private (Version Version, string BranchName) m_expectedZvmVersionInfo;

    public ZenritoPostMigrationValidationManager(
        IZenritoRemoteAccessor zenritoRemoteAccessor,
        IZvmLocalAccessor zvmLocalAccessor,
        (Version Version, string BranchName) expectedZvmVersionInfo)
    {
        m_zvmLocalAccessor = zvmLocalAccessor;
        m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        m_expectedZvmVersionInfo = expectedZvmVersionInfo;
    }

    /// <summary>
    /// Order matters: the encryption key check never runs when database connectivity fails, and the
    /// result names only the first failure. Both validators are constructed even when their check
    /// is skipped.
    /// </summary>
    public PostMigrationValidationResult Validate()
    {
        var dbValidator =
            new PostMigrationDbValidator(m_zenritoRemoteAccessor, m_zvmLocalAccessor, m_expectedZvmVersionInfo);

        if (!Tweaks.SkipPostMigrationDatabaseConnectivityValidation)
        {
            var databaseValidationResult = dbValidator.Validate();
            if (!databaseValidationResult.IsValid)
            {
                AnalyticsSender.SendMigrationValidationFailedEvent(
                    nameof(PostMigrationDbValidator),
                    databaseValidationResult.ErrorMessage);
                return PostMigrationValidationResult.DatabaseUnreachable;
            }
        }
        else
        {
            s_logger.Info("Skipped database connectivity validation");
        }

        var keyValidator = new PostMigrationDbEncryptKeyValidator(m_zenritoRemoteAccessor, m_zvmLocalAccessor);
        if (!Tweaks.SkipPostMigrationDatabaseEncryptionKeyValidation)
        {
            var encryptionKeyValidationResult = keyValidator.Validate();
            if (!encryptionKeyValidationResult.IsValid)
            {
                AnalyticsSender.SendMigrationValidationFailedEvent(
                    nameof(PostMigrationDbEncryptKeyValidator),
                    encryptionKeyValidationResult.ErrorMessage);
                return PostMigrationValidationResult.InvalidDatabaseEncryptionKey;
            }
        }
        else
        {
            s_logger.Info("Skipped database encryption key validation");
        }

        return PostMigrationValidationResult.Valid;
    }
}
