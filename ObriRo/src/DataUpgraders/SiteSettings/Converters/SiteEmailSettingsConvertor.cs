/*
 * Converts site email settings into five items in the email section: server address, port, sender,
 * recipients and the alert switch. Each value goes through SettingsConverterExtensions.Create,
 * with the recipient list first collapsed to one comma-separated string. The finished list is
 * logged at Info level before it is returned.
 */
using System.Collections.Generic;
using NLog;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;
using ObriRo.Accessors.SiteSettings;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    public class SiteEmailSettingsConvertor : ISettingsConverter<SiteEmailSettings>
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// settingsObj must be non-null because its members are read directly. The port goes
        /// through the generic Create and is written with ToString. The alert flag takes the bool
        /// overload and is written in lowercase.
        /// </summary>
        public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(SiteEmailSettings settingsObj)
        {
            s_logger.Debug($"Called with: {settingsObj}");
            var res = new List<SetSettingItemModel>
            {
                SettingsConverterExtensions.Create(SiteSettingsMapping.Email.SectionName,
                              SiteSettingsMapping.Email.SMTPServerAddress,
                              settingsObj.SMTPServerAddress),
                              
                SettingsConverterExtensions.Create(SiteSettingsMapping.Email.SectionName,
                              SiteSettingsMapping.Email.SMTPServerPort,
                              settingsObj.SMTPServerPort),
                              
                SettingsConverterExtensions.Create(SiteSettingsMapping.Email.SectionName,
                              SiteSettingsMapping.Email.SenderAccount,
                              settingsObj.SenderAccount),
                              
                SettingsConverterExtensions.Create(SiteSettingsMapping.Email.SectionName,
                              SiteSettingsMapping.Email.ToAccounts,
                              ConvertEmailsToString(settingsObj.ToAccounts)),
                              
                SettingsConverterExtensions.Create(SiteSettingsMapping.Email.SectionName,
                              SiteSettingsMapping.Email.EnableSendingAlerts,
                              settingsObj.EnableSendingAlerts),
            };
             s_logger.Info("Converted: " + res.ListAsString());
            return res;
        }

        /// <summary>
        /// Joins each ToAddress with a bare comma and returns empty for a null or empty list, so
        /// two recipients give "a@x,b@y".
        /// </summary>
        private static string ConvertEmailsToString(List<EmailToAddress> listOfEmails)
        {
            if (listOfEmails == null || listOfEmails.Count == 0)
            {
                return string.Empty;
            }
            var res = string.Empty;
            foreach (var emailAddr in listOfEmails)
            {
                // The check is on the accumulated string, not the position, so leading empty
                // addresses add no comma: ["", "b@y"] yields "b@y". An empty address in the middle
                // still leaves a doubled comma.
                if (string.IsNullOrEmpty(res))
                {
                    res += emailAddr.ToAddress;
                }
                else
                {
                    res += "," + emailAddr.ToAddress;
                }
            }

            return res;
        }

    }
}
