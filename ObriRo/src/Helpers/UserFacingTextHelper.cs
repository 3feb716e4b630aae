namespace ObriRo.Helpers
{
    /// <summary>
    /// Product names used in messages shown to the user. On a hypervisor the source is the
    /// Windows ZVM and the target is the ZENRITO; on a public cloud both are ZCA machines, a
    /// Windows one and a Linux one.
    /// </summary>
    public static class UserFacingTextHelper
    {
        private const string c_windowsZvmProductName = "Windows ZVM";
        private const string c_zenritoProductName = "ZENRITO";
        private const string c_windowsZcaProductName = "Windows ZCA";
        private const string c_linuxZcaProductName = "Linux ZCA";

        public static string GetSourceProductName(PlatformType platformType)
        {
            return IsPublicCloud(platformType) ? c_windowsZcaProductName : c_windowsZvmProductName;
        }

        public static string GetTargetProductName(PlatformType platformType)
        {
            return IsPublicCloud(platformType) ? c_linuxZcaProductName : c_zenritoProductName;
        }

        private static bool IsPublicCloud(PlatformType platformType)
        {
            return platformType == PlatformType.Azure || platformType == PlatformType.AWS;
        }
    }
}
