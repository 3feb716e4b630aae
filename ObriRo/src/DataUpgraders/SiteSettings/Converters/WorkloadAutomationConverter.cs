/*
 * Turns a workload automation settings object into the six key-value items the settings service
 * expects, one per automation option, all under the workload automation section name.
 */
using NLog;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;

namespace ObriRo.DataUpgraders.SiteSettings.Converters;

class WorkloadAutomationConverter : ISettingsConverter<WorkloadAutomationSettings>
{
    public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(WorkloadAutomationSettings settingsObj)
    {
        // The raw input is logged at Debug level, while the converted list is logged at Info
        // below.
        s_logger.Debug($"Called with: {settingsObj}");

        // Property names differ from setting keys, for example
        // EnableVraAutoEvacuateOnHostEnterMaintenanceMode maps to EnableVraAutoEvacuation and
        // IsAutoProtectVmEnabled to EnableVMsAutoProtection, so changes must keep each pair
        // matched.
        var res = new List<SetSettingItemModel>
        {
            SiteSettingsMapping.WorkloadAutomation.SectionName.Create(SiteSettingsMapping.WorkloadAutomation.AutoPopulateVraPostInstallation, settingsObj.AutoPopulateVraPostInstallation),
            SiteSettingsMapping.WorkloadAutomation.SectionName.Create(SiteSettingsMapping.WorkloadAutomation.AutoPopulateVraPostExitMaintenanceMode, settingsObj.AutoPopulateVraPostExitMaintenanceMode),
            SiteSettingsMapping.WorkloadAutomation.SectionName.Create(SiteSettingsMapping.WorkloadAutomation.EnableVraAutoEvacuation, settingsObj.EnableVraAutoEvacuateOnHostEnterMaintenanceMode),
            SiteSettingsMapping.WorkloadAutomation.SectionName.Create(SiteSettingsMapping.WorkloadAutomation.EnableVraAutoInstallation, settingsObj.AllowAutoVraInstallHostAddedToCluster),
            SiteSettingsMapping.WorkloadAutomation.SectionName.Create(SiteSettingsMapping.WorkloadAutomation.EnableVraRemoval, settingsObj.AllowAutoVraUninstallHostRemovedFromInventory),
            SiteSettingsMapping.WorkloadAutomation.SectionName.Create(SiteSettingsMapping.WorkloadAutomation.EnableVMsAutoProtection, settingsObj.IsAutoProtectVmEnabled),
        };
        // Logs the items joined with commas after conversion.
        s_logger.Info("Converted: " + res.ListAsString(", "));

        return res;
    }

    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
}
