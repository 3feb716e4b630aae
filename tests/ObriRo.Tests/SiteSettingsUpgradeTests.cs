using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors;
using ObriRo.Accessors.SiteSettings;
using ObriRo.DataUpgraders.SiteSettings.Converters;
using Xunit;

namespace ObriRo.Tests
{
    public class SiteSettingsUpgradeTests
    {
        /// <summary>
        /// Ties the site row to its email rows. The email table gets this id in lower case, in
        /// upper case, and a different random id, and only the two matching addresses are expected
        /// in Email/ToAccounts.
        /// </summary>
        private const string c_settingsId = "0d6b6c84-5c3a-4b8e-9a57-2f1f3e0c7a11";

        /// <summary>
        /// The source site's row of SiteConfigurationStorageObject: column (M_ and A_ stand for the management details and
        /// advanced settings prefixes), type (s nvarchar, b bit, i int, g uniqueidentifier), value.
        /// </summary>
        private static readonly string[] s_siteRow =
        {
            "M_SiteName s N'Main site'", "M_Location s N'Lab'", "M_ContactInfo s N'Ops'", "M_ExternalIp s N'10.0.0.5'",
            "M_ContactEmail s N'ops@example.com'", "M_ContactPhone s NULL", "M_IsLoginBannerEnabled b 1",
            "M_LoginBanner s N'Authorized use only.\nGO\nIt''s logged.'", $"Id g '{c_settingsId}'",
            "A_DefaultMoveCommitWaitInSec i 90", "A_DefaultMoveRollbackWaitInSec i 600", "A_PrePostOperationTimeoutInSec i 300",
            "A_ReplicationPauseTimeInMinutesDefault i 10", "A_AllowCreationOfSelfProtectedVpg b 1", "A_KeepVmUuid b 0",
            "A_KeepInstanceUuid b 1", "A_CopyVmTagsToRecoveredVm b 0", "A_AllowSDRSforVRAs b 1",
            "A_AutoPopulateVraPostExitMaintenanceMode b 1", "A_EnableVraAutoEvacuateOnHostEnterMaintenanceMode b 0",
            "A_AllowAutoVraInstallHostAddedToCluster b 1", "A_AutoPopulateVraPostInstallation b 0",
            "A_AllowAutoVraUninstallHostRemovedFromInventory b 1", "A_IsAutoProtectVmEnabled b 0",
            "A_IsRansomwareDetectionEnabled b 1", "A_ShouldEnterMMDuringRemediation b 0", "A_IsCallHomeEnabled b 0",
            "A_IsSaasTransmitterEnabled b 0", "A_PerformanceGraphGraphScaleIops i 5000",
            "A_PerformanceGraphGraphScaleBandwidthInMB i 100", "A_PerformanceGraphGraphScaleThroughputInMB i 100",
            "A_PerformanceGraphGraphScaleRPOInSeconds i 300", "A_PerformanceGraphGraphScaleCPU i 50",
            "A_PerformanceGraphGraphScaleVraLocalMemory i 500", "A_PerformanceGraphGraphScaleVraRemoteMemory i 500",
            "A_IoCongestionParamsIsEnabled b 1", "A_IoCongestionParamsBadIoLatencyMs i 50",
            "A_IoCongestionParamsNumBadIosInPeriod i 3", "A_IoCongestionParamsPeriodDurationMs i 1000",
            "A_IoCongestionParamsNumBadPeriodsForCongested i 2", "A_EmailConfigurationIsEnabled b 1",
            "A_EmailConfigurationSmtpServerAddress s N'smtp.example.com'", "A_EmailConfigurationSmtpServerPort i 25",
            "A_EmailConfigurationFrom s N'zvm@example.com'", "A_EmailConfigurationTo s N''",
            "A_EmailConfigurationBackupNotificationEnabled b 0", "A_EmailConfigurationBackupNotificationScheduleType i 1",
            "A_EmailConfigurationBackupNotificationScheduleDayOfWeek i 3",
            "A_EmailConfigurationBackupNotificationScheduleTimeOfDay i 0", "A_BandwidthSettingsEnabled b 1",
            "A_BandwidthSettingsFromTimeInMinutes i 135", "A_BandwidthSettingsToTimeInMinutes i 360",
            "A_BandwidthSettingsMaxBandwidthInLBpsInTime i 2048", "A_BandwidthSettingsMaxBandwidthInLBpsOutsideTime i 4096",
            "A_BandwidthSettingsTimeBasedBandwidthEnabled b 1", "A_CloudPortalConfigCloudPortalExternalHostName s N''",
            "A_ResourcesReportSettingsResolution i 1", "A_ResourcesReportSettingsTimeOfDayInMinutes i 750",
            "A_PublicCloudSiteSettingsPublicCloudInstanceTypeIdentifierInstanceType s N''",
            "A_PublicCloudSiteSettingsAzureSiteSettingsDefaultRecoveryResourceGroupIdInternalId s NULL",
            "A_PublicCloudSiteSettingsAzureSiteSettingsDefaultRecoveryResourceGroupIdResourceGroupName s NULL",
            "A_GuestContentSiteSettingsIndexRepositoryIdIdentifier g '00000000-0000-0000-0000-000000000000'"
        };

        /// <summary>
        /// Builds one SQL batch with three tables. The first holds the single site row, with one
        /// column per s_siteRow entry. The second holds the encryption tweak, and the third holds
        /// three email addresses.
        /// </summary>
        private static string SourceDatabase()
        {
            var types = new Dictionary<string, string> { ["s"] = "nvarchar(max)", ["b"] = "bit", ["i"] = "int", ["g"] = "uniqueidentifier" };
            // After the prefixes expand, Split(' ', 3) keeps the rest of the entry as the value,
            // spaces and all. For example, "A_KeepVmUuid b 0" becomes column
            // [AdvancedSiteSettingsKeepVmUuid] of type bit with value 0.
            var columns = s_siteRow.Select(c => c.Replace("M_", "CurrentSiteConfigurationSiteManagementDetails").Replace("A_", "AdvancedSiteSettings").Split(' ', 3));
            return $"CREATE TABLE [SiteConfigurationStorageObject] ({string.Join(", ", columns.Select(c => $"[{c[0]}] {types[c[1]]}"))});\n" +
                   $"INSERT INTO [SiteConfigurationStorageObject] VALUES ({string.Join(", ", columns.Select(c => c[2]))});\n" +
                   "CREATE TABLE [TweaksStorageObject] ([Name] nvarchar(255), [Value] nvarchar(max));\n" +
                   "INSERT INTO [TweaksStorageObject] VALUES (N't_Vra2VraEncryptionEnabled', N'True');\n" +
                   "CREATE TABLE [EmailToAddress] ([ToAddress] nvarchar(255), [AdvancedSiteSettingsEmailConfigurationEventsEmailConfiguration_id] uniqueidentifier);\n" +
                   $"INSERT INTO [EmailToAddress] VALUES (N'a@example.com', '{c_settingsId}');\n" +
                   $"INSERT INTO [EmailToAddress] VALUES (N'other@example.com', '{Guid.NewGuid()}');\n" +
                   $"INSERT INTO [EmailToAddress] VALUES (N'b@example.com', '{c_settingsId.ToUpperInvariant()}');\n";
        }

        /// <summary>
        /// (section/name, SQL value) of each setting the script inserts.
        /// </summary>
        private static Dictionary<string, string> ScriptedSettings(string script)
        {
            // Multiline anchors each match to one script line, and the greedy last group runs to
            // the final ')' on that line. A value such as CAST(N'' AS nvarchar(max)) + ...
            // therefore stays whole. ToDictionary throws if a script inserts the same section/name
            // twice.
            return Regex.Matches(script, @"^INSERT INTO \[SettingsStorageObject\] \(\[Section\], \[Name\], \[Value\]\) VALUES \(N'(\w+)', N'(\w+)', (.*)\)$", RegexOptions.Multiline)
                .ToDictionary(m => m.Groups[1].Value + "/" + m.Groups[2].Value, m => m.Groups[3].Value);
        }

        private static Dictionary<string, string> Settings(IEnumerable<SetSettingItemModel> items)
        {
            // Same Section/Name key shape as ScriptedSettings, so the two kinds of test compare
            // alike; a duplicate item throws.
            return items.ToDictionary(i => i.Section + "/" + i.Name, i => i.Value);
        }

        [Fact]
        public void MigrateOnlyScripts_CarryTheSourceSiteSettingsIntoTheSettingsTable()
        {
            using var database = new StandInDatabase(SourceDatabase());

            // Assert.Single requires exactly one migrate-only script for source version
            // 10.0.50.1200.
            var (name, content) = Assert.Single(new UpgradeScriptsProvider(database.Accessor).GetMigrateOnlyScriptsInOrder(new Version(10, 0, 50, 1200)));

            Assert.Equal("SiteSettingsDataUpgrade.sql", name);
            string script = new StreamReader(content).ReadToEnd();
            Dictionary<string, string> settings = ScriptedSettings(script);
            // Each setting is a batch of its own: no line of a value stands alone as GO.
            Assert.Equal(settings.Count, script.Split('\n').Count(line => line == "GO"));
            // Derived values traced from the row. TimeOfDayInMinutes 750 becomes 12:30 and
            // FromTimeInMinutes 135 becomes 02:15. A 90-second commit wait becomes 1 minute, and
            // the tweak's 'True' becomes lower-case 'true'. The banner keeps its doubled quote,
            // and the leading CAST makes the whole concatenation nvarchar(max).
            var expected = new Dictionary<string, string>
            {
                ["SiteInformation/SiteName"] = "N'Main site'",
                ["Policies/Vra2VraEncryptionEnabled"] = "N'true'",
                ["LoginBanner/LoginBannerMessage"] = "CAST(N'' AS nvarchar(max)) + N'Authorized use only.' + NCHAR(10) + N'GO' + NCHAR(10) + N'It''s logged.'",
                ["WorkloadAutomation/EnableVraAutoInstallation"] = "N'true'",
                ["WorkloadAutomation/EnableVraAutoEvacuation"] = "N'false'",
                ["Email/ToAccounts"] = "N'a@example.com,b@example.com'",
                ["Reports/ReportsSamplingTimeDaily"] = "N'12:30'",
                ["Policies/FailoverMoveCommitPolicy"] = "N'Commit'",
                ["Policies/DefaultCommitTimeoutInMinutes"] = "N'1'",
                ["Throttling/MaxBandwidthInMBps"] = "N'2'",
                ["Throttling/TimeBasedMaxBandwidthInMBps"] = "N'1'",
                ["Throttling/TimeBasedBandwidthStartTime"] = "N'02:15'",
                ["Throttling/BadIoLatencyVMInMs"] = "N'50'",
                ["EncryptionDetection/EncryptionAnalyzer"] = "N'true'",
            };
            // Projecting only the expected keys lets a missing setting show as null in the diff
            // instead of throwing, and lets the script carry other settings too.
            Assert.Equal(expected, expected.Keys.ToDictionary(k => k, k => settings.GetValueOrDefault(k)));
            // With a commit wait present, the rollback timeout is not written even though the row
            // holds 600 seconds.
            Assert.False(settings.ContainsKey("Policies/DefaultRollbackTimeoutInMinutes"));
        }

        /// <summary>
        /// Baseline for the converter tests: -1 leaves both waits unset, and the nested settings
        /// are default-constructed. Tests vary it only through with-expressions.
        /// </summary>
        private static readonly AdvancedSiteSettings s_advancedSettings = new()
        {
            DefaultMoveCommitWaitInSec = -1,
            DefaultMoveRollbackWaitInSec = -1,
            EmailConfiguration = new EventsEmailConfiguration(),
            ResourcesReportSettings = new ResourcesReportSettings { Resolution = SamplingResolution.Hourly, TimeOfDayInMinutes = 30 },
            BandwidthSettings = new BandwidthLimitSettings(),
            IoCongestionControlParameters = new VraIoCongestionControlParams(),
        };

        /// <summary>
        /// Commit is checked first, then rollback. 59 seconds gives Commit with 0 minutes, since
        /// minutes are whole, and 600 gives Rollback with 10. With both waits at -1 the policy is
        /// None and no timeout key appears.
        /// </summary>
        [Theory]
        [InlineData(-1, 600, "Rollback", "DefaultRollbackTimeoutInMinutes", "10")]
        [InlineData(59, 600, "Commit", "DefaultCommitTimeoutInMinutes", "0")]
        [InlineData(-1, -1, "None", null, null)]
        public void CommitPolicy_TakesCommitFirstThenRollback(int commitSeconds, int rollbackSeconds, string policy, string timeoutName, string minutes)
        {
            var settings = Settings(new SiteConfigurationConverter().ConvertFromAdvancedSiteSettings(
                s_advancedSettings with { DefaultMoveCommitWaitInSec = commitSeconds, DefaultMoveRollbackWaitInSec = rollbackSeconds }));

            Assert.Equal(policy, settings["Policies/FailoverMoveCommitPolicy"]);
            // SingleOrDefault also fails the test if more than one Policies/Default...InMinutes
            // key is written.
            Assert.Equal(timeoutName, settings.Keys.SingleOrDefault(k => k.StartsWith("Policies/Default") && k.EndsWith("InMinutes"))?.Split('/')[1]);
            Assert.Equal(minutes, timeoutName == null ? null : settings["Policies/" + timeoutName]);
        }

        [Fact]
        public void AdvancedSettings_WithLimitsOffWriteOnlyTheSwitchesAndTheHourlyMinute()
        {
            var settings = Settings(new SiteConfigurationConverter().ConvertFromAdvancedSiteSettings(s_advancedSettings));

            // With the defaults, exactly these four Throttling switches are written, all false,
            // and no limit values. The hourly resolution writes its minute 30, and the empty email
            // configuration gives an empty ToAccounts.
            Assert.Equal(new[] { "BandwidthRegulationEnabled", "IoThrottlingEnabled", "MaxBandwidthEnabled", "TimeBasedBandwidthEnabled" },
                settings.Where(s => s.Key.StartsWith("Throttling/")).Select(s => s.Key.Split('/')[1]).Order());
            Assert.All(settings.Where(s => s.Key.StartsWith("Throttling/")), s => Assert.Equal("false", s.Value));
            Assert.Equal("30", settings["Reports/ReportsSamplingTimeHourly"]);
            Assert.Equal("", settings["Email/ToAccounts"]);
        }

        [Fact]
        public void ManagementDetails_LeaveOutTheTextOfADisabledLoginBanner()
        {
            // The banner text is set but disabled; only the false switch should be written, while
            // the encryption setting still appears, as false.
            var settings = Settings(new SiteConfigurationConverter().ConvertFromSiteManagementDetails(
                new SiteManagementDetails { SiteName = "Main site", IsLoginBannerEnabled = false, LoginBanner = "Old banner" }));

            Assert.Equal("false", settings["LoginBanner/EnableLoginBanner"]);
            Assert.False(settings.ContainsKey("LoginBanner/LoginBannerMessage"));
            Assert.Equal("false", settings["Policies/Vra2VraEncryptionEnabled"]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpgradeScripts_EndWithTheVersionUpdateAndSkipSettingsThatCannotBeRead(bool settingsReadable)
        {
            // The fake answers only these two calls and throws on any other, so the provider may
            // read nothing else. The unreadable case throws a database connection exception.
            var database = Fake<IDbAccessor>.With(
                ("GetSiteManagementDetails", _ => settingsReadable ? new SiteManagementDetails() : throw new ObriRo.Exceptions.DatabaseConnectionException()),
                ("GetAdvancedSiteSettings", _ => s_advancedSettings));

            var scripts = new UpgradeScriptsProvider(database).GetUpgradeScriptsInOrder(new Version(10, 0, 70, 1000), new Version(10, 0, 70, 1234));

            // When the settings cannot be read, their script is dropped but the version update is
            // still produced and stays last.
            Assert.Equal(settingsReadable ? new[] { "SiteSettingsDataUpgrade.sql", "Update_version.sql" } : new[] { "Update_version.sql" },
                scripts.Select(s => s.name));
            string update = new StreamReader(scripts.Last().content).ReadToEnd();
            // The target 10.0.70.1234 is split into Major 10, Minor 0, Update 70 and Build 1234,
            // followed by the branch and API version as the provider renders them.
            Assert.Contains("DECLARE @Major int = 10; \nDECLARE @Minor int = 0; \nDECLARE @Update int = 70; \nDECLARE @Build int = 1234;\n" +
                            "DECLARE @Branch nvarchar(255) = 'Z10U7';\nDECLARE @ApiVersion bigint = 76614;\n", update);
        }

        [Fact]
        public void MigrateOnlyScripts_BelowZ10U5AreNone()
        {
            // The fake has no answers, so passing also proves the provider makes no accessor call
            // for this source version.
            Assert.Empty(new UpgradeScriptsProvider(Fake<IDbAccessor>.With()).GetMigrateOnlyScriptsInOrder(new Version(10, 0, 42, 100)));
        }
    }
}
