/*
 * Converts throttling settings into Throttling section entries, with four enable flags first and
 * then the dependent values for maximum bandwidth, the time-based window and I/O throttling. Both
 * window times are formatted before any flag is checked, so they are computed even when the window
 * entries are dropped. Flags tested in if statements are bool, so they reach the service as
 * lowercase text.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// The four enable flags are always written. The dependent values are only written when their
    /// flag is on.
    /// </summary>
    internal class ThrottlingSettingsConverter : ISettingsConverter<ThrottlingSettings> 
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(ThrottlingSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            // Splits minutes into "HH:MM", for example 135 becomes "02:15". Values of 1440 or more
            // produce hours above 23 and are not wrapped.
            var startTime = $"{settingsObj.TimeBasedBandwidthStartTime / 60:D2}:{settingsObj.TimeBasedBandwidthStartTime % 60:D2}";
            // The end time is split the same way as the start time: 1439 becomes "23:59" and 0
            // becomes "00:00".
            var endTime = $"{settingsObj.TimeBasedBandwidthEndTime / 60:D2}:{settingsObj.TimeBasedBandwidthEndTime % 60:D2}";

            // The flags come before any value entries. BandwidthRegulationEnabled is only a flag
            // here, and no value entry depends on it.
            var res = new List<SetSettingItemModel>
                      {
                          SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                     SiteSettingsMapping.Throttling.MaxBandwidthEnabled,
                                     settingsObj.MaxBandwidthEnabled),
                                     
                          SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                      SiteSettingsMapping.Throttling.TimeBasedBandwidthEnabled,
                                      settingsObj.TimeBasedBandwidthEnabled),

                          SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                      SiteSettingsMapping.Throttling.BandwidthRegulationEnabled,
                                      settingsObj.BandwidthRegulationEnabled),
                                      
                          SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                      SiteSettingsMapping.Throttling.IoThrottlingEnabled,
                                      settingsObj.IoThrottlingEnabled)

                      };
            // When the flag is off, MaxBandwidthInMBps is left out entirely rather than written as
            // zero.
            if (settingsObj.MaxBandwidthEnabled)
            {
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                SiteSettingsMapping.Throttling.MaxBandwidthInMBps,
                                settingsObj.MaxBandwidthInMBps));

            }
            // The time-window entries are written only when time-based bandwidth is on. The
            // time-based maximum also needs its own flag.
            if (settingsObj.TimeBasedBandwidthEnabled)
            {
                // The time-based maximum flag is written here, inside the window check, and not
                // with the four flags that are always written.
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                SiteSettingsMapping.Throttling.TimeBasedMaxBandwidthEnabled,
                                settingsObj.TimeBasedMaxBandwidthEnabled));
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                SiteSettingsMapping.Throttling.TimeBasedBandwidthStartTime,
                                startTime));
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                SiteSettingsMapping.Throttling.TimeBasedBandwidthEndTime,
                                endTime));

                // Nested under the outer check, so TimeBasedMaxBandwidthInMBps needs both
                // TimeBasedBandwidthEnabled and TimeBasedMaxBandwidthEnabled. With only the inner
                // flag on, neither that flag nor the value is written.
                if (settingsObj.TimeBasedMaxBandwidthEnabled)
                {
                    res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                 SiteSettingsMapping.Throttling.TimeBasedMaxBandwidthInMBps,
                                 settingsObj.TimeBasedMaxBandwidthInMBps));
                }

            }
            // Both latency entries share one flag, so they are written together or not at all.
            if(settingsObj.IoThrottlingEnabled)
            {
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                 SiteSettingsMapping.Throttling.BadIoLatencyVMInMs,
                                 settingsObj.BadIoLatencyVMInMs));
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.Throttling.SectionName,
                                 SiteSettingsMapping.Throttling.DurationInMs,
                                 settingsObj.DurationInMs));
            }
            // With every flag on, the list holds eleven entries. With every flag off, it holds
            // only the four flags.
            s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }
    }
}
