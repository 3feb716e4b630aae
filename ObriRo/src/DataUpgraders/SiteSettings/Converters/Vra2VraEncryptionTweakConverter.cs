/*
 * Turns one boolean into a single-entry list for the settings service, logging the raw value at
 * Debug level and the finished entry at Info level. The input is a value type, so there is no null
 * case to handle.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// Takes a bare bool and writes it as Policies/Vra2VraEncryptionEnabled.
    /// </summary>
    internal class Vra2VraEncryptionTweakConverter : ISettingsConverter<bool> 
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(bool settingsObj)
        {
            s_logger.Debug($"Called with {settingsObj}");
            // Overload resolution picks the non-generic bool Create over the generic one, so the
            // value is sent as "true" or "false" and not as "True" or "False".
            var res =  new List<SetSettingItemModel>
                       {
                           SettingsConverterExtensions.Create(
                                                           SiteSettingsMapping.Policies.SectionName,
                                                           SiteSettingsMapping.Policies.Vra2VraEncryptionEnabled,
                                                           settingsObj)
                       };
            s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }
    }
}
