/*
 * The two failure outcomes of a revert: an unknown error or an unrecoverable error.
 */
namespace ObriRo.Enums
{
    public enum RevertResult
    {
        RevertedChangesUnknownError,
        UnrecoverableError,
    }
}
