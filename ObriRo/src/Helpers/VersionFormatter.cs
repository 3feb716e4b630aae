using System;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Turns an internal ZVM version into the form shown to users. The build number holds the
    /// update in its tens and the patch in its units, and the revision is an internal counter, so
    /// 10.0.51.1234 is shown as "10.0 U5 P1", 9.7.20 as "9.7 U2" and 10.0.0 as "10.0".
    /// </summary>
    public static class VersionFormatter
    {
        public static string GetExternalVersionString(Version version)
        {
            string externalVersion = $"{version.Major}.{version.Minor}";
            if (version.Build <= 0)
            {
                return externalVersion;
            }

            int update = version.Build / 10;
            int patch = version.Build % 10;

            if (update > 0)
            {
                externalVersion += $" U{update}";
            }

            if (patch > 0)
            {
                externalVersion += $" P{patch}";
            }

            return externalVersion;
        }
    }
}
