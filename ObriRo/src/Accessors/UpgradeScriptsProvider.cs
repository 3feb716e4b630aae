/*
 * Builds the ordered list of named SQL script streams that takes the database from a start version
 * to an end version. Fixed schema scripts come from embedded resources and are picked in upgrade
 * order by version windows, each window checked on its own. For end versions from Z10U5 on, a
 * script generated by SiteSettingsDataUpgrader follows them. A generated script stamping the end
 * version into SiteConfigurationStorageObject comes last. GetMigrateOnlyScriptsInOrder returns
 * just the generated data script. Each stream is opened or created anew per call and handed to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using ObriRo.DataUpgraders;
using ObriRo.DataUpgraders.SiteSettings;
using ObriRo.Helpers;

namespace ObriRo.Accessors
{
    public class UpgradeScriptsProvider
    {
        /// <summary>
        /// Resource file names, resolved under the ObriRo.UpgradeScripts. prefix.
        /// </summary>
        private const string KU3P1_TO_L_FILE_NAME = "KnobcreekU3P1ToLagavulinUpgrade.sql";
        private const string L_TO_LU1_FILE_NAME = "LagavulinToLagavulinU1Upgrade.sql";
        private const string LU1P1_TO_LU1P2_FILE_NAME = "LagavulinU1P1ToLagavulinU1P2Upgrade.sql";
        private const string LU1P1_TO_FY23Q4_FILE_NAME = "LagavulinU1P1ToFy23q4Upgrade.sql";
        private const string FY23Q4P2_TO_Z10U3_FILE_NAME = "Fy23q4P2ToZ10U3Upgrade.sql";
        private const string Z10U3P1_TO_Z10U4_FILE_NAME = "Z10U3P1ToZ10U4Upgrade.sql";
        private const string Z10U4P2_TO_Z10U5_FILE_NAME = "Z10U4P2ToZ10U5Upgrade.sql";
        private const string Z10U5P2_TO_Z10U6_FILE_NAME = "Z10U5P2ToZ10U6Upgrade.sql";
        private const string Z10U6P1_TO_Z10U7_FILE_NAME = "Z10U6P1ToZ10U7Upgrade.sql";

        /// <summary>
        /// Paired with the generated version script; unlike the names above, it is never looked up
        /// as a resource here.
        /// </summary>
        private const string UPDATE_VERSION_FILE_NAME = "Update_version.sql";

        /// <summary>
        /// Passed to data upgraders when they generate their scripts.
        /// </summary>
        private readonly IDbAccessor m_dbAccessor;

        private static readonly NLog.ILogger s_logger = NLog.LogManager.GetCurrentClassLogger();

        public UpgradeScriptsProvider(IDbAccessor dbAccessor)
        {
            m_dbAccessor = dbAccessor;
        }

        /// <summary>
        /// Provides the upgrade scripts, in order, needed to upgrade the zvm service from the start version to the end version
        /// </summary>
        public List<(string name, Stream content)> GetUpgradeScriptsInOrder(Version startVersion, Version endVersion)
        {
            // Every start version matched by this else-if chain gets the same KU3P1_TO_L script.
            // KU3 and KU3P1 are matched with ==, while the KU4 versions go through
            // CompareVersionIgnoreRevision.
            var orderedScripts = new List<(string, Stream)>();
            if (startVersion == Tweaks.KnobcreekU3ZvmServiceVersion || startVersion == Tweaks.KnobcreekU3P1ZvmServiceVersion)
            {
                s_logger.Info("Added KU3 upgrade script");
                orderedScripts.Add((KU3P1_TO_L_FILE_NAME, GetUpgradeScriptStreamByName(KU3P1_TO_L_FILE_NAME)));
            }
            else if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.KnobcreekU4) == 0)
            {
                s_logger.Info("Added KU4 upgrade script");
                orderedScripts.Add((KU3P1_TO_L_FILE_NAME, GetUpgradeScriptStreamByName(KU3P1_TO_L_FILE_NAME)));
            }
            else if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.KnobcreekU4P1) == 0)
            {
                s_logger.Info("Added KU4P1 upgrade script");
                orderedScripts.Add((KU3P1_TO_L_FILE_NAME, GetUpgradeScriptStreamByName(KU3P1_TO_L_FILE_NAME)));
            }
            else if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.KnobcreekU4P2) == 0)
            {
                s_logger.Info("Added KU4P2 upgrade script");
                orderedScripts.Add((KU3P1_TO_L_FILE_NAME, GetUpgradeScriptStreamByName(KU3P1_TO_L_FILE_NAME)));
            }
            else if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.KnobcreekU4P3) == 0)
            {
                s_logger.Info("Added KU4P3 upgrade script");
                orderedScripts.Add((KU3P1_TO_L_FILE_NAME, GetUpgradeScriptStreamByName(KU3P1_TO_L_FILE_NAME)));
            }

            // Each later step is tested on its own: a start at or below the step's source and an
            // end at or above its target adds it. A range spanning several steps therefore picks
            // them all up, in the order written here.
            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, Tweaks.LagavulinZvmServiceVersion) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, Tweaks.LagavulinU1ZvmServiceVersion) >= 0)
            {
                s_logger.Info("Added LU1 upgrade script");
                orderedScripts.Add((L_TO_LU1_FILE_NAME, GetUpgradeScriptStreamByName(L_TO_LU1_FILE_NAME)));
            }

            // Unlike the other steps, the target test here is equality: only an end version equal
            // to LagavulinU1P2 adds this script.
            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.LagavulinU1P1) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.LagavulinU1P2) == 0)
            {
                s_logger.Info("Added LU1P2 upgrade script");
                orderedScripts.Add((LU1P1_TO_LU1P2_FILE_NAME, GetUpgradeScriptStreamByName(LU1P1_TO_LU1P2_FILE_NAME)));
            }

            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.LagavulinU1P2) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.FY23Q4) >= 0)
            {
                s_logger.Info("Added FY23Q4 upgrade script");
                orderedScripts.Add((LU1P1_TO_FY23Q4_FILE_NAME, GetUpgradeScriptStreamByName(LU1P1_TO_FY23Q4_FILE_NAME)));
            }

            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.FY23Q4P2) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.Z10U3) >= 0)
            {
                s_logger.Info("Added Z10U3 upgrade script");
                orderedScripts.Add((FY23Q4P2_TO_Z10U3_FILE_NAME, GetUpgradeScriptStreamByName(FY23Q4P2_TO_Z10U3_FILE_NAME)));
            }

            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.Z10U3P1) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.Z10U4) >= 0)
            {
                s_logger.Info("Added Z10U4 upgrade script");
                orderedScripts.Add((Z10U3P1_TO_Z10U4_FILE_NAME, GetUpgradeScriptStreamByName(Z10U3P1_TO_Z10U4_FILE_NAME)));
            }

            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.Z10U4P2) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.Z10U5) >= 0)
            {
                s_logger.Info("Added Z10U5 upgrade script");
                orderedScripts.Add((Z10U4P2_TO_Z10U5_FILE_NAME, GetUpgradeScriptStreamByName(Z10U4P2_TO_Z10U5_FILE_NAME)));
            }

            // E.g. start Z10U5P2, end Z10U6: both comparisons return 0, so <= 0 and >= 0 hold and
            // the Z10U6 script is added.
            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.Z10U5P2) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.Z10U6) >= 0)
            {
                s_logger.Info("Added Z10U6 upgrade script");
                orderedScripts.Add((Z10U5P2_TO_Z10U6_FILE_NAME, GetUpgradeScriptStreamByName(Z10U5P2_TO_Z10U6_FILE_NAME)));
            }

            if (VersionComparer.CompareVersionIgnoreRevision(startVersion, ZvmVersion.Z10U6P1) <= 0 &&
                VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.Z10U7) >= 0)
            {
                s_logger.Info("Added Z10U7 upgrade script");
                orderedScripts.Add((Z10U6P1_TO_Z10U7_FILE_NAME, GetUpgradeScriptStreamByName(Z10U6P1_TO_Z10U7_FILE_NAME)));
            }

            // The generated data script runs after every schema script above and before the
            // version stamp; it is omitted when the end is below Z10U5.
            if (VersionComparer.CompareVersionIgnoreRevision(endVersion, ZvmVersion.Z10U5) >= 0)
            {
                AddDataUpgradeScript(orderedScripts, new SiteSettingsDataUpgrader());

            }

            // The version stamp is appended last even when no other script was chosen, so the list
            // is never empty. An end version outside 10.0 makes CreateUpdateVersionScript throw
            // NotSupportedException.
            orderedScripts.Add((UPDATE_VERSION_FILE_NAME, CreateUpdateVersionScript(endVersion)));
            s_logger.Info($"Number of scripts returned from provider is: {orderedScripts.Count}");
            return orderedScripts;
        }

        /// <summary>
        /// Returns only the generated data script, for a version from Z10U5 on. The list is empty
        /// when the version is lower or the upgrader yields no stream, and no version stamp is
        /// added.
        /// </summary>
        public List<(string name, Stream content)> GetMigrateOnlyScriptsInOrder(Version version)
        {
            var orderedScripts = new List<(string, Stream)>();
            if (VersionComparer.CompareVersionIgnoreRevision(version, ZvmVersion.Z10U5) >= 0)
            {
                AddDataUpgradeScript(orderedScripts, new SiteSettingsDataUpgrader());
            }
            s_logger.Info($"Number of scripts returned from provider is: {orderedScripts.Count}");
            return orderedScripts;
        }

        /// <summary>
        /// Appends ".sql" to the upgrader's name; a null stream is logged and skipped rather than
        /// added.
        /// </summary>
        private void AddDataUpgradeScript(List<(string, Stream)> orderedScripts, IDataUpgrader dataUpgrader)
        {
            var (name, stream) = dataUpgrader.GenerateDataUpgradeScriptStream(m_dbAccessor);
            if (stream != null)
            {

                var scriptName = name + ".sql";
                s_logger.Info($"Added {scriptName} upgrade script");
                orderedScripts.Add((scriptName, stream));
            }
            else
            {
                s_logger.Info($"Script from {name} is null, skipping upgrade script");
            }
        }

        private Stream GetUpgradeScriptStreamByName(string upgradeScriptName)
        {
            var scriptStream =
                Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ObriRo.UpgradeScripts." + upgradeScriptName);
            if (scriptStream == null)
            {
                throw new Exception("Failed to load upgrade script " + upgradeScriptName + " from manifest");
            }
            return scriptStream;
        }

        private Stream CreateUpdateVersionScript(Version targetVersion)
        {
            var targetVersionApiVersion = GetZvmApiVersion(targetVersion);
            // Single quotes are doubled for the T-SQL string literal; a null branch name
            // concatenates as nothing, giving ''.
            var targetVersionBranch = VersionInformationHelper.GetBranchName(targetVersion)?.Replace("'", "''");
            var updateScript = "DECLARE @Major int = " + targetVersion.Major + "; \n" +
                        "DECLARE @Minor int = " + targetVersion.Minor + "; \n" +
                        "DECLARE @Update int = " + targetVersion.Build + "; \n" +
                        "DECLARE @Build int = " + targetVersion.Revision + ";\n" +
                        "DECLARE @Branch nvarchar(255) = '" + targetVersionBranch + "';\n" +
                        "DECLARE @ApiVersion bigint = " + targetVersionApiVersion + ";\n" +
                        "UPDATE [dbo].[SiteConfigurationStorageObject] SET\n" +
                        "CurrentSiteConfigurationSiteVersionInfoZvmApiVersionInnerVersion = @ApiVersion,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoMinimalVraVersionsIxdavanVersionMajor = @Major,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoMinimalVraVersionsIxdavanVersionMinor = @Minor,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoMinimalVraVersionsIxdavanVersionUpdate = @Update,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoMinimalVraVersionsIxdavanVersionBranch = @Branch,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoMinimalVraVersionsIxdavanVersionBuild = @Build,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMajor = @Major,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoIxdavanVersionMinor = @Minor,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoIxdavanVersionUpdate = @Update,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBranch = @Branch,\n" +
                        "    CurrentSiteConfigurationSiteVersionInfoIxdavanVersionBuild = @Build;";
            // The script is returned as UTF-8 bytes in a new MemoryStream positioned at the start.
            var bytes = Encoding.UTF8.GetBytes(updateScript);
            return new MemoryStream(bytes);
        }

        /// <summary>
        /// Only 10.0.x versions are supported: major 1, minor 43 and the version's Build are packed
        /// by ToInnerVersion; anything else throws NotSupportedException.
        /// </summary>
        internal static long GetZvmApiVersion(Version zvmVersion)
        {
            if (zvmVersion.Major == 10 && zvmVersion.Minor == 0)
            {
                return ToInnerVersion(1, 43, zvmVersion.Build);
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Packs major into bits 16 and up, minor's low byte into bits 8-15 and update's low byte
        /// into bits 0-7. E.g. (1, 43, 5) gives 65536 + 11008 + 5 = 76549; an update of 300 wraps
        /// to 44, and -1 becomes 255.
        /// </summary>
        private static long ToInnerVersion(long pMajor, int pMinor, int pUpdate)
        {
            var major = pMajor << 16;
            var minor = (pMinor & 0xFF) << 8;
            var update = pUpdate & 0xFF;

            return major + minor + update;
        }
    }
}
