/*
 * Reads AWS-related settings by name from the ZVM database and falls back to built-in defaults.
 * Each getter queries the database on every call. A missing value (null) or any read exception
 * yields the default and an info log line.
 */
using System;
using NLog;

namespace ObriRo.Accessors.Aws
{
    /// <summary>
    /// Aws specific tweaks
    /// </summary>
    internal class AwsTweaks
    {
        private readonly IDbAccessor m_dbAccessor;
        protected static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Each instance fetches its own database accessor from a new ZvmLocalAccessor. An
        /// exception here propagates to whoever constructs AwsTweaks.
        /// </summary>
        internal AwsTweaks()
        {
            var zvmAccessor = new ZvmLocalAccessor();
            m_dbAccessor = zvmAccessor.GetDatabaseAccessor();
        }
        
        internal string GetAwsZImportSecurityGroupName()
        {
            return GetOrDefaultTweak("t_awsZImportSecurityGroupName", string.Empty);
        }

        internal string GetMD5MainPathOnS3()
        {
            return GetOrDefaultTweak("t_md5MainPathOnS3", "volume_md5");
        }

        internal string GetZasaInstanceNameSuffix()
        {
            return GetOrDefaultTweak("t_zasaInstanceNameSuffix", string.Empty);
        }

        internal string GetZasaProjectName()
        {
            return GetOrDefaultTweak("t_zasaProjectName", "zasa");
        }

        internal string GetZsatProjectName()
        {
            return GetOrDefaultTweak("t_zsatProjectName", "zsatellite");
        }

        internal string GetScriptsContainerName()
        {
            return GetOrDefaultTweak("t_scriptsContainerName", "Scripts");
        }
        
        /// <summary>
        /// Only the exact text "True" enables spot instances; "true" or "1" count as false.
        /// </summary>
        internal bool GetUseSpotInstances() => GetOrDefaultTweak("t_useAwsSpotInstances", "False") == "True";

        /// <summary>
        /// int.Parse is outside the guarded read, so a stored non-numeric value throws
        /// FormatException to the caller instead of falling back to the default.
        /// </summary>
        internal int GetAwsInstanceActionTimeout() => int.Parse(GetOrDefaultTweak("t_awsInstanceActionTimeout", "10"));
        
        internal int GetAwsInstanceActionInterval() => int.Parse(GetOrDefaultTweak("t_awsInstanceActionInterval", "30"));



        private string GetOrDefaultTweak(string name, string defaultValue)
        {
            var value = ReadTweakFromDb(name);
            if (value != null)
            {
                return value;
            }

            s_logger.Info("using default value for tweak " + name);
            return defaultValue;
        }

        private string ReadTweakFromDb(string tweakName)
        {
            try
            {
                return m_dbAccessor.GetTweakValue(tweakName);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
