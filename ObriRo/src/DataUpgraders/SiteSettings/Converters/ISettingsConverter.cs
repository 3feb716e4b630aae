/*
 * Converts a settings object of type T into a sequence of SetSettingItemModel items for the
 * settings service.
 */
using System.Collections.Generic;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;

namespace ObriRo.DataUpgraders.SiteSettings.Converters
{
    internal interface ISettingsConverter<T>
    {
        IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(T settingsObj);
    }
}
