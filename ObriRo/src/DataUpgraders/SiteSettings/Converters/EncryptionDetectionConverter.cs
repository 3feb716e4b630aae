/*
 * Converts the encryption-detection settings object into a one-entry list for the settings
 * service, logging the input at Debug level and the finished list at Info level. The section and
 * key names come from SiteSettingsMapping, and SettingsConverterExtensions.Create formats the
 * value.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// Emits the single EncryptionDetection/EncryptionAnalyzer flag. The bool overload writes it as
    /// lowercase "true" or "false".
    /// </summary>
    public class EncryptionDetectionConverter : ISettingsConverter<EncryptionDetectionSettings>
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// A null settings object gets through the Debug call but throws when EncryptionAnalyzer is
        /// read, so callers must pass an instance.
        /// </summary>
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(EncryptionDetectionSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            var res = new List<SetSettingItemModel>
                      {
                          SettingsConverterExtensions.Create(SiteSettingsMapping.EncryptionDetection.SectionName, 
                                                          SiteSettingsMapping.EncryptionDetection.EncryptionAnalyzer,
                                                          settingsObj.EncryptionAnalyzer),
                      };
            s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }
    }
}
