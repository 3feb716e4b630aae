/*
 * Gives one entry point per source type for turning site settings into settings-service items:
 * management details and advanced settings each go to their own converter. Both converters are
 * built once in the constructor and reused, and each method returns that converter's list as it
 * is.
 */
using System.Collections.Generic;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors.SiteSettings;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    public class SiteConfigurationConverter
    {
        private readonly SiteManagementDetailsConverter       m_siteManagementDetailsConverter;
        private readonly AdvancedSiteSettingsConverter        m_advancedSiteSettingsConverter;

        public SiteConfigurationConverter()
        {
            m_siteManagementDetailsConverter = new SiteManagementDetailsConverter();
            m_advancedSiteSettingsConverter = new AdvancedSiteSettingsConverter();
        }

        public IEnumerable<SetSettingItemModel> ConvertFromSiteManagementDetails(SiteManagementDetails details)
        {
            return m_siteManagementDetailsConverter.ConvertToSettingsServiceModel(details);
        }
        public IEnumerable<SetSettingItemModel> ConvertFromAdvancedSiteSettings(AdvancedSiteSettings settings)
        {
            return m_advancedSiteSettingsConverter.ConvertToSettingsServiceModel(settings);
        }
    }
}
