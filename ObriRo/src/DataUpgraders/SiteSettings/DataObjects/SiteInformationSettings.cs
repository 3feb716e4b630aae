/*
 * Holds a site's name, location and contact details as string fields.
 */
namespace ObriRo.DataUpgraders.SiteSettings.DataObjects;

public record SiteInformationSettings
{
    public string SiteName;
    public string Location;
    public string ContactInfo;
    public string ContactEmail;
    public string ContactPhone;
}
