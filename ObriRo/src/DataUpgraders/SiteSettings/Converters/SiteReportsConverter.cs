/*
 * Converts resource-report settings into Reports section entries. The resolution is written
 * through its own ToString, and a sampling time follows whose key and format depend on that
 * resolution. The input is logged at Debug level and the result at Info level.
 */
using System;
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors.SiteSettings;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// The time entry's name and format depend on the sampling resolution.
    /// </summary>
    public class SiteReportsConverter : ISettingsConverter<ResourcesReportSettings>
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(ResourcesReportSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            // The resolution entry is always first, and exactly one time entry follows it, so the
            // list always holds two entries.
            var commonReports = new List<SetSettingItemModel> 
                                {
                                SettingsConverterExtensions.Create(SiteSettingsMapping.Reports.SectionName,
                                              SiteSettingsMapping.Reports.ReportsSamplingRate,
                                              settingsObj.Resolution),
                                };
            // Daily sampling writes a minute offset as "hh:mm", for example 750 minutes as
            // "12:30". The hh format wraps days, so 1500 minutes also gives "01:00".
            if (settingsObj.Resolution == SamplingResolution.Daily)
            {
                var ts = TimeSpan.FromMinutes(settingsObj.TimeOfDayInMinutes);
                // The colon is escaped because a custom TimeSpan format string rejects an
                // unescaped literal colon with a FormatException.
                var timeString = ts.ToString(@"hh\:mm");
                commonReports.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Reports.SectionName,
                                            SiteSettingsMapping.Reports.ReportsSamplingTimeDaily,
                                            timeString));

            }
            else
            {
                // Every resolution other than Daily takes this branch and writes
                // TimeOfDayInMinutes through its own ToString with no hh:mm formatting, for
                // example 15 rather than "00:15".
                commonReports.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Reports.SectionName,
                                            SiteSettingsMapping.Reports.ReportsSamplingTimeHourly,
                                            settingsObj.TimeOfDayInMinutes));

            }
            s_logger.Info("Converted: " + commonReports.ListAsString());
            return commonReports;
        }
    }
}
