/*
 * Holds on/off switches for automatic VRA handling on host changes and for automatic VM
 * protection; unset fields default to false.
 */
namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

public record WorkloadAutomationSettings
{
    public bool AutoPopulateVraPostInstallation;
    public bool AutoPopulateVraPostExitMaintenanceMode;
    public bool EnableVraAutoEvacuateOnHostEnterMaintenanceMode;
    public bool AllowAutoVraInstallHostAddedToCluster;
    public bool AllowAutoVraUninstallHostRemovedFromInventory;
    public bool IsAutoProtectVmEnabled;
}
