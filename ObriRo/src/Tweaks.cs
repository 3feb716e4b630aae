/*
 * Holds process-wide tuning values as static properties with private setters: validation skips,
 * timeouts, retry counts and version thresholds. The static constructor assigns defaults, then
 * reads tweaks.txt next to the application binaries. It overrides any property whose exact name
 * appears there as a key. Everything is settled once, the first time any member of the class is
 * touched, so later edits to the file have no effect until the process restarts. Properties
 * without a default stay false, 0 or null unless the file sets them.
 */
using System.Reflection;

namespace ObriRo
{
    public static class Tweaks
    {
        /// <summary>
        /// Looked up in AppContext.BaseDirectory rather than the working directory, so the location
        /// follows where the executable lives.
        /// </summary>
        private const string c_tweaksFileName = "tweaks.txt";
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        #region Validators tweaks

        public static bool IgnoreBuildNumberInVersionValidation { get; private set; }

        public static int InternalDatabaseRestoreTimeoutInSeconds { get; private set; }

        public static int DatabaseBackupTimeoutInSeconds { get; private set; }

        public static bool SkipDiskSpaceValidation { get; private set; }

        public static bool SkipVCenterConnectivityValidation { get; private set; }

        public static bool SkipPeerConnectivityValidation { get; private set; }

        public static bool SkipNetworkMigration { get; private set; }

        public static bool SkipKubernetesNetworkCleanup { get; private set; }

        public static bool SkipNetworkConfigurationValidation { get; private set; }

        public static bool SkipUndoLogValidation { get; private set; }

        public static bool SkipDatabaseConfigurationValidation { get; private set; }

        public static bool SkipVraCompatibilityValidation { get; private set; }

        public static bool SkipPeerZvmVersionUpgradeCompatibilityValidator { get; private set; }

        public static bool SkipExternalDatabasePermissionsValidation { get; private set; }

        public static bool SkipExternalDatabaseSpaceValidation { get; private set; }

        public static bool SkipKubernetesIPAddressRangeCompatibilityValidation { get; private set; }

        public static bool SkipPostMigrationDatabaseConnectivityValidation { get; private set; }

        public static bool SkipPostMigrationDatabaseEncryptionKeyValidation { get; private set; }

        public static bool SkipDefaultGatewayExistenceValidation { get; private set; }

        #endregion

        #region General Tweaks
        public static bool EnableUpgradeMode { get; private set; }

        public static bool ForceAzureMode { get; private set; }

        public static bool ForceAwsMode { get; private set; }

        public static int AwsIdmsTimeoutInSec { get; private set; }

        public static int AwsTimeoutInSec { get; private set; }

        public static int AwsMaxErrorRetry { get; private set; }

        public static bool AwsSshConnectWithPassword { get; private set; }

        public static int KubernetesConnectivityTimeoutInSeconds { get; private set; }

        public static int ContainerInstanceStartTimeoutInSeconds { get; private set; }

        public static int PodRestartCommandTimeoutInSeconds { get; private set; }

        public static int SshConnectTimeoutInSeconds { get; private set; }

        public static int VCenterResponseTimeoutInSeconds { get; private set; }

        public static int DatabaseCopyTimeoutInSeconds { get; private set; }

        public static int MaxNumberOfSecondsToWaitForUIToLoad { get; private set; }


        public static bool SkipSendingAnalytics { get; private set; }

        public static bool SkipExternalDatabaseCloning { get; private set; }

        public static bool UpgradeVra { get; private set; }

        public static int UpgradeVraTimeoutInSeconds { get; private set; }


        /// <summary>
        /// Version tweaks go through Version.Parse, so a file entry needs two to four dot-separated
        /// numbers, such as 9.7.40.2235.
        /// </summary>
        public static Version KnobcreekU2ZvmServiceVersion { get; private set; }
        public static Version KnobcreekU3ZvmServiceVersion { get; private set; }
        public static Version KnobcreekU3P1ZvmServiceVersion { get; private set; }
        public static Version KnobcreekU4ZvmServiceVersion { get; private set; }
        public static Version LagavulinZvmServiceVersion { get; private set; }
        public static Version LagavulinU1ZvmServiceVersion { get; private set; }

        #endregion

        #region Awaiting IP change

        /// <summary>
        /// Defaults to 0 in the static constructor; only a tweaks file entry raises it.
        /// </summary>
        public static int TimeToWaitForIPAddressChangeInSeconds { get; private set; }
        #endregion




        /// <summary>
        /// Defaults must be assigned before PopulateTweaks runs, because the file only overwrites
        /// values; reversing the order would let the defaults replace file entries.
        /// </summary>
        static Tweaks()
        {
            UpgradeVra = true;
            EnableUpgradeMode = true;
            UpgradeVraTimeoutInSeconds = 180;
            InternalDatabaseRestoreTimeoutInSeconds = 900;
            DatabaseBackupTimeoutInSeconds = 600;
            KubernetesConnectivityTimeoutInSeconds = 60;
            ContainerInstanceStartTimeoutInSeconds = 480;
            PodRestartCommandTimeoutInSeconds = 90;
            SshConnectTimeoutInSeconds = 30;
            VCenterResponseTimeoutInSeconds = 100;
            MaxNumberOfSecondsToWaitForUIToLoad = 360;
            DatabaseCopyTimeoutInSeconds = 600;
            KnobcreekU2ZvmServiceVersion = new Version(9, 7, 20, 282);
            KnobcreekU3ZvmServiceVersion = new Version(9, 7, 30, 212);
            KnobcreekU3P1ZvmServiceVersion = new Version(9, 7, 31, 87);
            KnobcreekU4ZvmServiceVersion = new Version(9, 7, 40, 2235);
            LagavulinZvmServiceVersion = new Version(10, 0, 0, 1637);
            LagavulinU1ZvmServiceVersion = new Version(10, 0, 10, 1830);
            AwsIdmsTimeoutInSec = 3;
            AwsTimeoutInSec = 30;
            AwsMaxErrorRetry = 3;
            AwsSshConnectWithPassword = false;
            TimeToWaitForIPAddressChangeInSeconds = 0;


            PopulateTweaks();
        }

        private static void PopulateTweaks()
        {
            var keysAndValues = ReadTweaksFile();
            // Every public static property is a candidate, so a new bool, int or Version property
            // becomes tweakable with no further code. A property of another type reaches the
            // NotImplementedException in ParseValue, which is logged and skipped.
            var declaredProperties = typeof(Tweaks).GetProperties(BindingFlags.Public | BindingFlags.Static);
            foreach (var prop in declaredProperties)
            {
                //If a tweak is defined in the file, override the default value.
                if (keysAndValues.TryGetValue(prop.Name, out var val))
                {
                    object convertedValue;
                    try
                    {
                        convertedValue = ParseValue(prop.PropertyType, val);
                    }
                    catch (Exception exception)
                    {
                        // A bad value is logged and the property keeps its default instead of
                        // stopping startup; for example SshConnectTimeoutInSeconds=abc leaves 30
                        // in place.
                        s_logger.Error(exception, $"Failed to parse tweak {prop.Name}, value: {val}");
                        continue;
                    }

                    // PropertyInfo.SetValue reaches the private setter, and the target is null
                    // because the properties are static.
                    prop.SetValue(null, convertedValue);
                    s_logger.Info($"Tweak {prop.Name} was set to {convertedValue}");
                }
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts only true or false, in any letter case, so 1 or yes throws.
        /// Convert.ToInt32 throws on non-numeric or out-of-range text. Each of these counts as a
        /// parse failure in the caller.
        /// </summary>
        private static object ParseValue(Type propertyType, string propertyValue)
        {
            if (propertyType == typeof(bool))
            {
                return Convert.ToBoolean(propertyValue);
            }

            if (propertyType == typeof(int))
            {
                return Convert.ToInt32(propertyValue);
            }

            if (propertyType == typeof(Version))
            {
                return Version.Parse(propertyValue);
            }

            throw new NotImplementedException($"Parsing tweaks of type {propertyType.Name} is not implemented");
        }

        /// <summary>
        /// Keys are matched against property names case-sensitively, since the dictionary uses the
        /// default comparer.
        /// </summary>
        private static Dictionary<string, string> ReadTweaksFile()
        {
            var tweaksFilePath = Path.Combine(AppContext.BaseDirectory, c_tweaksFileName);

            var keysAndValues = new Dictionary<string, string>();

            // A missing file yields an empty dictionary, leaving every default untouched.
            if (File.Exists(tweaksFilePath))
            {
                s_logger.Info("Tweaks file found");

                var tweaksRows = File.ReadAllLines(tweaksFilePath);

                foreach (var row in tweaksRows)
                {
                    var index = row.IndexOf("=");
                    // Only the first '=' splits, so a value may itself contain '='. The index > 0
                    // test drops blank lines, lines without '=' and lines starting with '='.
                    if (index > 0)
                    {
                        var key = row.Substring(0, index).Trim();
                        var val = row.Substring(index + 1).Trim();
                        // Indexer assignment means a repeated key keeps its last value instead of
                        // throwing. Example: '  SshConnectTimeoutInSeconds = 45 ' yields the key
                        // SshConnectTimeoutInSeconds and the value 45, which later replaces the
                        // default 30.
                        keysAndValues[key] = val;
                    }
                }
            }

            return keysAndValues;
        }
    }
}
