/*
 * Abstracts turning a license key string into a decoded License object.
 */
namespace ObriRo.Accessors
{
    public interface ILicenseDecoder
    {
        License DecodeLicense(string licenseKey);
    }
}
