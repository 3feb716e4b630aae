using System;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Compares ZVM versions on their leading parts only. The result has the sign of
    /// Version.CompareTo: negative when the first version is older, zero when equal, positive when
    /// newer.
    /// </summary>
    public static class VersionComparer
    {
        /// <summary>
        /// Compares major, minor and build. The revision (the build counter) is ignored, so
        /// 10.0.50.1234 equals 10.0.50.
        /// </summary>
        public static int CompareVersionIgnoreRevision(Version first, Version second)
        {
            int result = CompareVersionIgnoreRevisionAndBuild(first, second);
            if (result != 0)
            {
                return result;
            }

            return first.Build.CompareTo(second.Build);
        }

        /// <summary>
        /// Compares major and minor only, so 9.5.20.100 equals 9.5.
        /// </summary>
        public static int CompareVersionIgnoreRevisionAndBuild(Version first, Version second)
        {
            int result = first.Major.CompareTo(second.Major);
            if (result != 0)
            {
                return result;
            }

            return first.Minor.CompareTo(second.Minor);
        }
    }
}
