/*
 * Process exit codes, with zero meaning success and each other value a distinct failure kind.
 */
namespace ObriRo.Worker
{
    public enum ExitCode
    {
        Success = 0,
        Failure = 1,
        InvalidArguments = 2,
        InvalidCommand = 3,
        FailedDbConnection = 4,
        FailedToReadStorageProperties = 5,
        FailedDbOperation = 6
    }
}
