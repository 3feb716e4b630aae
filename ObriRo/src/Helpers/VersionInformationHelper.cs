using System;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Names the release branch of a ZVM version, as stored in the database next to the version
    /// (IxdavanVersionBranch). The names follow the version constants in ZvmVersion and Tweaks:
    /// the build number holds the update in its tens and the patch in its units, so 9.7.31 is
    /// KnobcreekU3P1, 10.0.12 is LagavulinU1P2, 10.0.21 is FY23Q4P1 and 10.0.50 is Z10U5.
    /// </summary>
    public static class VersionInformationHelper
    {
        /// <summary>
        /// Returns null for a version outside the known release lines (9.7 and 10.0).
        /// </summary>
        public static string GetBranchName(Version version)
        {
            if (version == null || version.Build < 0)
            {
                return null;
            }

            int update = version.Build / 10;
            int patch = version.Build % 10;

            string branchName;
            if (version.Major == 9 && version.Minor == 7)
            {
                branchName = "Knobcreek" + GetUpdateSuffix(update);
            }
            else if (version.Major == 10 && version.Minor == 0 && update < 2)
            {
                branchName = "Lagavulin" + GetUpdateSuffix(update);
            }
            else if (version.Major == 10 && version.Minor == 0 && update == 2)
            {
                branchName = "FY23Q4";
            }
            else if (version.Major == 10 && version.Minor == 0)
            {
                branchName = "Z10" + GetUpdateSuffix(update);
            }
            else
            {
                return null;
            }

            return patch > 0 ? branchName + "P" + patch : branchName;
        }

        private static string GetUpdateSuffix(int update)
        {
            return update > 0 ? "U" + update : string.Empty;
        }
    }
}
