/*
 * Abstracts a query for the free disk space at a path, in megabytes.
 */
namespace ObriRo.Accessors
{
    public interface IFreeDiskSpaceChecker
    {
        long GetFreeSpaceInMB(string path);
    }
}
