namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

/// <summary>
/// The login banner text matters only while the banner is enabled.
/// </summary>
public record LoginBannerSettings
{
    public bool   IsLoginBannerEnabled;
    public string LoginBanner;
}
