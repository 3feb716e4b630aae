/*
 * Reads the local database encryption key, hashes it with SHA-256 and compares the digest with the
 * hash the migrated VM reports through the remote accessor. Any exception while reading, hashing
 * or fetching is caught and reported as a failed validation.
 */
using System.Security.Cryptography;
using NLog;
using ObriRo.Accessors;

namespace ObriRo.Validators;

/// <summary>
/// Compares the SHA-256 of the local encryption key file with the hash reported by the migrated VM.
/// </summary>
public class PostMigrationDbEncryptKeyValidator : IValidator
{
    #region Fields

    private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;
    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    #endregion

    #region Ctor

    public PostMigrationDbEncryptKeyValidator(IZenritoRemoteAccessor zenritoRemoteAccessor,
        IZvmLocalAccessor zvmLocalAccessor)
    {
        m_zvmLocalAccessor = zvmLocalAccessor;
        m_zenritoRemoteAccessor = zenritoRemoteAccessor;
    }

    #endregion
        
    #region Public methods

    public ValidationResult Validate()
    {
        try
        {
            var encKey = m_zvmLocalAccessor.ReadDatabaseEncryptionKey();

            // The using declaration disposes the hash object when the try block exits, whether by
            // return or by exception.
            using var sha256 = SHA256.Create();
            var encKeyHashByLocalFile = sha256.ComputeHash(encKey);


            var encKeyHashInMigratedVM = m_zenritoRemoteAccessor.GetDatabaseEncryptionKeyHash();

            // SequenceEqual needs the same length and the same bytes in the same order, so the
            // remote side must return the raw 32-byte digest.
            if (!encKeyHashByLocalFile.SequenceEqual(encKeyHashInMigratedVM))
            {
                s_logger.Info("Post-migration database encryption key validation failed, expected encryption key does not match migrated");
                // No message is returned on failure; the reason appears only in the log.
                return new ValidationResult(false);
            }
            else
            {
                s_logger.Info("Post-migration database encryption key validation succeeded");
                return new ValidationResult(true);
            }
        }
        catch (Exception e)
        {
            s_logger.Error(e, "Failed to get database encryption key hash");
            // A read or fetch error ends here, so a caller sees the same result as for a mismatch.
            return new ValidationResult(false);
        }
    }

    #endregion
}
