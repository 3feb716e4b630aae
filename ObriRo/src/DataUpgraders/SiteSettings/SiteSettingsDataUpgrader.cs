using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors;
using ObriRo.DataUpgraders.SiteSettings.Converters;

namespace ObriRo.DataUpgraders.SiteSettings
{
    /// <summary>
    /// Turns the source site's management details and advanced settings into settings-service items
    /// and writes them as one SQL script that stores each item by section and name in the
    /// appliance's settings table. A script file takes no parameters, so every value is written as
    /// a literal with its single quotes doubled.
    /// </summary>
    public class SiteSettingsDataUpgrader : IDataUpgrader
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        private const string c_scriptName = "SiteSettingsDataUpgrade";
        private const string c_settingsTableName = "SettingsStorageObject";

        public SiteSettingsDataUpgrader()
        {
        }

        /// <summary>
        /// When the settings cannot be read or converted the stream is null, so the caller skips
        /// this script and the migration goes on without the site settings.
        /// </summary>
        public (string safeFileName, Stream openReadFileStream) GenerateDataUpgradeScriptStream(IDbAccessor dbAccessor)
        {
            var settingItems = new List<SetSettingItemModel>();
            try
            {
                var siteConfigurationConverter = new SiteConfigurationConverter();
                settingItems.AddRange(siteConfigurationConverter.ConvertFromSiteManagementDetails(dbAccessor.GetSiteManagementDetails()));
                settingItems.AddRange(siteConfigurationConverter.ConvertFromAdvancedSiteSettings(dbAccessor.GetAdvancedSiteSettings()));
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Failed to read and convert the site settings");
                return (c_scriptName, null);
            }

            var script = new StringBuilder();
            foreach (SetSettingItemModel settingItem in settingItems)
            {
                script.Append(CreateSetSettingStatement(settingItem));
            }

            s_logger.Info($"Generated the site settings script with {settingItems.Count} settings");
            return (c_scriptName, new MemoryStream(Encoding.UTF8.GetBytes(script.ToString())));
        }

        /// <summary>
        /// Inserts the setting, or updates its value when the section already holds it. Each
        /// statement is its own batch.
        /// </summary>
        private static string CreateSetSettingStatement(SetSettingItemModel settingItem)
        {
            string section = ToSqlLiteral(settingItem.Section);
            string name = ToSqlLiteral(settingItem.Name);
            string value = ToSqlLiteral(settingItem.Value);

            return $"IF NOT EXISTS (SELECT TOP 1 1 FROM [{c_settingsTableName}] WHERE [Section] = {section} AND [Name] = {name})\n" +
                   "BEGIN\n" +
                   $"INSERT INTO [{c_settingsTableName}] ([Section], [Name], [Value]) VALUES ({section}, {name}, {value})\n" +
                   "END\n" +
                   "ELSE\n" +
                   "BEGIN\n" +
                   $"UPDATE [{c_settingsTableName}] SET [Value] = {value} WHERE [Section] = {section} AND [Name] = {name}\n" +
                   "END\n" +
                   "GO\n";
        }

        /// <summary>
        /// Line breaks are written as NCHAR codes, so no line of a value (a login banner line "GO",
        /// for example) stands alone in the script, where the Worker would split the batch. The
        /// leading nvarchar(max) keeps the joined text from being cut at 4000 characters.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            if (value == null)
            {
                return "NULL";
            }

            string literal = "N'" + value.Replace("'", "''") + "'";
            if (value.Contains('\r') || value.Contains('\n'))
            {
                literal = "CAST(N'' AS nvarchar(max)) + " + literal.Replace("\r", "' + NCHAR(13) + N'").Replace("\n", "' + NCHAR(10) + N'");
            }

            return literal;
        }
    }
}
