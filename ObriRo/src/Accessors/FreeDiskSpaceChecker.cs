/*
 * Reports free space in whole megabytes, rounded down, on the drive named by the first character
 * of the given path.
 */
using System.IO;

namespace ObriRo.Accessors
{
    public class FreeDiskSpaceChecker : IFreeDiskSpaceChecker
    {
        public long GetFreeSpaceInMB(string path)
        {
            var driveInfo = new DriveInfo(path.Substring(0, 1));
            return driveInfo.TotalFreeSpace / 1024 / 1024;
        }
    }
}
