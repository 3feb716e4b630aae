/*
 * Rejects a network interface whose first IPv4 address was not manually configured, treating any
 * other prefix origin, such as DHCP, as a non-static address. A failure is logged as an error with
 * the address and returns a fixed message.
 */
using System.Linq;
using System.Net.NetworkInformation;

namespace ObriRo.Validators
{
    public class StaticIpAddressValidator : IValidator
    {
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();
        private const string c_ipAddressNotStatic = "For migration, the Windows ZVM machine must a have static IP address";
        private NetworkInterface m_networkInterface;

        public StaticIpAddressValidator(NetworkInterface networkInterface)
        {
            m_networkInterface = networkInterface;
        }
        public ValidationResult Validate()
        {
            // First throws InvalidOperationException when the interface has no IPv4 unicast
            // address; when there are several, only the first one is judged.
            var ipAddress = m_networkInterface.GetIPProperties().UnicastAddresses
                                           .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).First();
            if (ipAddress.PrefixOrigin != PrefixOrigin.Manual)
            {
                s_logger.Error("Static IP address validation failed, IP address: " + ipAddress.Address.ToString());
                return new ValidationResult(false, c_ipAddressNotStatic);
            }

            s_logger.Info("Static IP address validation succeeded, IP address: " + ipAddress.Address.ToString());
            return new ValidationResult(true);
        }
    }
}
