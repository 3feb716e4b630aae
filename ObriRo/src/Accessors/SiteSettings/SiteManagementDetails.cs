/*
 * Carries a site's name, location, contact details, external IP, login banner text with its on/off
 * flag, and an encryption flag. As a record with settable properties, it compares by value, member
 * by member.
 */
namespace ObriRo.Accessors.SiteSettings
{
    /// <summary>
    /// Management details of a site.
    /// </summary>
    public record SiteManagementDetails
    {
        public string SiteName { get; set; }

        public string Location { get; set; }

        public string ContactInfo { get; set; }

        public string ExternalIp { get; set; }

        public string ContactEmail { get; set; }

        public string ContactPhone { get; set; }

        public bool IsLoginBannerEnabled { get; set; }

        public string LoginBanner { get; set; }

        public bool Vra2VraEncryptionEnabled { get; set; }
    }
}
