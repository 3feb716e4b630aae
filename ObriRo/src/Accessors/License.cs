/*
 * Holds a decoded license: its numeric id, type and enabled feature flags.
 */
namespace ObriRo.Accessors
{
    public class License
    {
        public uint Id { get; set; }
        public LicenseType Type { get; set; }
        public LicenseFeatures EnabledFeatures { get; set; }
    }
}
