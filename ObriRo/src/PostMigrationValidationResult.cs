/*
 * Results of the post-migration check: valid, an unreachable database, or an invalid database
 * encryption key.
 */
namespace ObriRo
{
    public enum PostMigrationValidationResult
    {
        Valid,
        DatabaseUnreachable,
        InvalidDatabaseEncryptionKey
    }
}
