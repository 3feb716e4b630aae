/*
 * Flattens the site-information object into a fixed list of SiteInformation section entries for
 * the settings service. Each source field goes to SettingsConverterExtensions.Create as it stands,
 * with no trimming or validation. The input is logged at Debug level before conversion and the
 * finished list at Info level afterwards.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// Emits the five SiteInformation entries unconditionally. A null field becomes an entry with a
    /// null Value.
    /// </summary>
    internal class SiteInformationConverter: ISettingsConverter<SiteInformationSettings>
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A null settingsObj throws once SiteName is read, though the Debug call before it still
        /// runs.
        /// </summary>
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(SiteInformationSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            // Two source names differ from their target keys: Location is stored under
            // SiteLocation and ContactInfo under ContactName, so renaming either side must keep
            // these pairings. The entries appear in the log in the order listed here.
            var res = new List<SetSettingItemModel>
            {
                SettingsConverterExtensions.Create(SiteSettingsMapping.SiteInformation.SectionName,
                                         SiteSettingsMapping.SiteInformation.SiteName,
                                         settingsObj.SiteName),

                           SettingsConverterExtensions.Create(SiteSettingsMapping.SiteInformation.SectionName,
                                         SiteSettingsMapping.SiteInformation.SiteLocation,
                                         settingsObj.Location),
                                         
                           SettingsConverterExtensions.Create(SiteSettingsMapping.SiteInformation.SectionName,
                                         SiteSettingsMapping.SiteInformation.ContactName,
                                         settingsObj.ContactInfo),

                           SettingsConverterExtensions.Create(SiteSettingsMapping.SiteInformation.SectionName,
                                         SiteSettingsMapping.SiteInformation.ContactEmail,
                                         settingsObj.ContactEmail),

                           SettingsConverterExtensions.Create(SiteSettingsMapping.SiteInformation.SectionName,
                                         SiteSettingsMapping.SiteInformation.ContactPhone,
                                         settingsObj.ContactPhone),

            };
            s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }
    }
}
