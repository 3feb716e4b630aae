using NLog;
using ObriRo.DataUpgraders.SiteSettings.DataObjects;
using Ixdavan.Zvm.Accessors.ZvmServices.SettingsService.Model;

namespace ObriRo.DataUpgraders.SiteSettings.Converters;

class WorkloadAutomationConverter : ISettingsConverter<WorkloadAutomationSettings>
{
    /// <summary>
    /// Maps each legacy workload-automation flag to one settings-service item under the
    /// "WorkloadAutomation" group. Several target keys differ from the source property names, so
    /// renaming either side silently breaks the mapping.
    /// </summary>
    public IEnumerable<SetSettingItemModel> ConvertToSettingsServiceModel(WorkloadAutomationSettings settingsObj)
    {
        s_logger.Debug($"Called with: {settingsObj}");

        var res = new List<SetSettingItemModel>
        {
            "WorkloadAutomation".Create("AutoPopulateVraPostInstallation", settingsObj.AutoPopulateVraPostInstallation),
            "WorkloadAutomation".Create("AutoPopulateVraPostExitMaintenanceMode", settingsObj.AutoPopulateVraPostExitMaintenanceMode),
            "WorkloadAutomation".Create("EnableVraAutoEvacuation", settingsObj.EnableVraAutoEvacuateOnHostEnterMaintenanceMode),
            "WorkloadAutomation".Create("EnableVraAutoInstallation", settingsObj.AllowAutoVraInstallHostAddedToCluster),
            "WorkloadAutomation".Create("EnableVraRemoval", settingsObj.AllowAutoVraUninstallHostRemovedFromInventory),
            "WorkloadAutomation".Create("EnableVMsAutoProtection", settingsObj.IsAutoProtectVmEnabled),
        };
        // Logged at Info so the exact converted values appear in the migration log even when Debug
        // output is off.
        s_logger.Info("Converted: " + res.ListAsString(", "));

        return res;
    }

    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
}
