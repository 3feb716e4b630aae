/*
 * Fails while any active interface still carries, as its first IPv4 address, the IP configured in
 * the ZVM database, which the message treats as the reassignment script not yet having run. It
 * passes once no interface holds that address.
 */
using System.Net.NetworkInformation;
using ObriRo.Accessors;
using ObriRo.Helpers;

namespace ObriRo.Validators;

public class PublicCloudZcaPrimaryNicDetachedValidator : IValidator
{
    #region Private fields

    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    private readonly List<NetworkInterface> m_activeNetworkInterfaces;
    /// <summary>
    /// Built once during static initialization from MigrationSettings.HypervisorPlatformType, so
    /// that setting must hold its final value before this type is first used; later changes do not
    /// reach the message.
    /// </summary>
    private static readonly string c_needToReassingIpAddressErrorMessage = $"Before running the migration utility, you must execute the NIC reassignment script for the {MigrationSettings.HypervisorPlatformType} {UserFacingTextHelper.GetTargetProductName(MigrationSettings.HypervisorPlatformType)} to use the current {MigrationSettings.HypervisorPlatformType} {UserFacingTextHelper.GetSourceProductName(MigrationSettings.HypervisorPlatformType)} VM IP.";

    #endregion

    #region Public methods

    public PublicCloudZcaPrimaryNicDetachedValidator(
        IZvmLocalAccessor zvmAccessor,
        List<NetworkInterface> activeNetworkInterfaces)
    {
        m_zvmLocalAccessor = zvmAccessor;
        m_activeNetworkInterfaces = activeNetworkInterfaces;
    }

    public ValidationResult Validate()
    {
        var dbAccessor = m_zvmLocalAccessor.GetDatabaseAccessor();
        var configuredIpAddress = dbAccessor.GetConfiguredIPAddress();
        // Takes each interface's first IPv4 address only. An interface without one cannot hold the
        // configured address.
        if (m_activeNetworkInterfaces
            .Select(ni => ni.GetIPProperties().UnicastAddresses
                .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .FirstOrDefault()?.Address.ToString())
            .Any(actualAddress => string.Equals(actualAddress, configuredIpAddress, StringComparison.InvariantCultureIgnoreCase)))
        {
            return new ValidationResult(false, c_needToReassingIpAddressErrorMessage);
        }

        return new ValidationResult(true);
    }

    #endregion
}
