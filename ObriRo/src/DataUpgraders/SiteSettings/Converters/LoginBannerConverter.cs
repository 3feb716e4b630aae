/*
 * Maps login-banner settings to entries in the LoginBanner section of the settings service. The
 * flag is a bool, because it is tested in an if statement, so it reaches the service as lowercase
 * text. The message is written through Create with its own ToString and no trimming.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    /// <summary>
    /// The enable flag is always emitted. The message text is only emitted when the banner is
    /// enabled, so a disabled banner's stored text is not migrated.
    /// </summary>
    internal class LoginBannerConverter : ISettingsConverter<LoginBannerSettings> 
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(LoginBannerSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            var res = new List<SetSettingItemModel>
                      {
                          SettingsConverterExtensions.Create(SiteSettingsMapping.LoginBanner.SectionName, 
                                     SiteSettingsMapping.LoginBanner.EnableLoginBanner,
                                     settingsObj.IsLoginBannerEnabled),

                      };
            // The test reads the same flag that was just written, so a disabled banner gives one
            // entry and an enabled one gives two, with the flag always first.
            if (settingsObj.IsLoginBannerEnabled)
            {
                res.Add(SettingsConverterExtensions.Create(SiteSettingsMapping.LoginBanner.SectionName, 
                               SiteSettingsMapping.LoginBanner.LoginBannerMessage,
                               settingsObj.LoginBanner));
            }
            // The log line shows each entry's own ToString, joined with ", ".
            s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }
    }
}
