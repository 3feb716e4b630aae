using System.Collections.Generic;
using NLog;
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
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(SiteInformationSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            var res = new List<SetSettingItemModel>
            {
                SettingsConverterExtensions.Create("SiteInformation",
                                         "SiteName",
                                         settingsObj.SiteName),

                           SettingsConverterExtensions.Create("SiteInformation",
                                         "SiteLocation",
                                         settingsObj.Location),
                                         
                           SettingsConverterExtensions.Create("SiteInformation",
                                         "ContactName",
                                         settingsObj.ContactInfo),

                           SettingsConverterExtensions.Create("SiteInformation",
                                         "ContactEmail",
                                         settingsObj.ContactEmail),

                           SettingsConverterExtensions.Create("SiteInformation",
                                         "ContactPhone",
                                         settingsObj.ContactPhone),

            };
            s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }
    }
}
