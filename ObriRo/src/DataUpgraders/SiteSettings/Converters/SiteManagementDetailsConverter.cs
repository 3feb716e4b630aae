/*
 * Turns SiteManagementDetails into settings-service items. It splits the object into site
 * information, the Vra2Vra encryption flag and login banner settings, converts each part with its
 * own converter created once in the constructor, and appends the results in that order.
 */
using System.Collections.Generic;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors.SiteSettings;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    internal class SiteManagementDetailsConverter : ISettingsConverter<SiteManagementDetails>
    {
        private readonly SiteInformationConverter                 m_siteInformationConverter;
        private readonly Vra2VraEncryptionTweakConverter          m_vra2VraEncryptionTweakConverter;
        private readonly LoginBannerConverter                     m_loginBannerConverter;

        public SiteManagementDetailsConverter()
        {
            m_siteInformationConverter = new SiteInformationConverter();
            m_loginBannerConverter = new LoginBannerConverter();
            m_vra2VraEncryptionTweakConverter = new Vra2VraEncryptionTweakConverter();
        }

        /// <summary>
        /// Output order is site information, then the encryption tweak, then the login banner.
        /// settingsObj must be non-null, since every helper reads its members directly.
        /// </summary>
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(SiteManagementDetails settingsObj)
        {
            var result = new List<SetSettingItemModel>();
            result.AddRange(m_siteInformationConverter.ConvertToSettingsServiceModel(GetSiteInformation(settingsObj)));
            result.AddRange(m_vra2VraEncryptionTweakConverter.ConvertToSettingsServiceModel(GetVra2VraEncryptionTweakInformation(settingsObj)));
            result.AddRange(m_loginBannerConverter.ConvertToSettingsServiceModel(GetLoginBannerSettings(settingsObj)));
            return result;
        }

        /// <summary>
        /// The encryption tweak converter takes a plain bool rather than a settings object, so only
        /// Vra2VraEncryptionEnabled is passed.
        /// </summary>
        private static bool GetVra2VraEncryptionTweakInformation(SiteManagementDetails settingsObj)
        {
            return settingsObj.Vra2VraEncryptionEnabled;
        }

        /// <summary>
        /// Copies the name, location and three contact fields unchanged.
        /// </summary>
        private static SiteInformationSettings GetSiteInformation(SiteManagementDetails settingsObj)
        {
            return new SiteInformationSettings
            {
                SiteName = settingsObj.SiteName,
                Location = settingsObj.Location,
                ContactInfo = settingsObj.ContactInfo,
                ContactEmail = settingsObj.ContactEmail,
                ContactPhone = settingsObj.ContactPhone,
            };
        }

        /// <summary>
        /// Carries the banner switch and the banner text together in one LoginBannerSettings
        /// object.
        /// </summary>
        private LoginBannerSettings GetLoginBannerSettings(SiteManagementDetails settingsObj)
        {
            return new LoginBannerSettings()
            {
                IsLoginBannerEnabled = settingsObj.IsLoginBannerEnabled,
                LoginBanner = settingsObj.LoginBanner
            };
        }
    }
}
