/*
 * Requires the machine to expose exactly one active network interface carrying exactly one IPv4
 * address. Validate checks the interface count first and only then inspects that interface's
 * unicast addresses. It fails at the first unmet rule, logging the details and returning a user
 * message that lists what was found. The interface list is supplied by the caller and read on each
 * call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using NLog;

namespace ObriRo.Validators
{
    public class SingleIpAddressValidator : IValidator
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The triple braces format to literal braces around the list, so two interfaces give text
        /// ending in {Ethernet, Wi-Fi}.
        /// </summary>
        private static readonly string c_numOfNetworkInterfacesIsNotOne = "For migration, the Windows ZVM machine must use a single network interface controller - following networks were found {{{0}}}";
        private static readonly string c_numOfIpAddressesIsNotOne = "For migration, the Windows ZVM machine must use a single IP address - following IP addresses were found {{{0}}}";

        private List<NetworkInterface> m_activeNetworkInterfaces;

        public SingleIpAddressValidator(List<NetworkInterface> activeNetworkInterfaces)
        {
            m_activeNetworkInterfaces = activeNetworkInterfaces;
        }

        public ValidationResult Validate()
        {
            if (m_activeNetworkInterfaces.Count != 1)
            {
                // Aggregate throws on an empty sequence, so zero interfaces maps to an empty list
                // explicitly; otherwise the names are joined with a comma and a space.
                var foundInterfaces = m_activeNetworkInterfaces.Count == 0 ? "" : m_activeNetworkInterfaces.Select(x => x.Name).Aggregate((acc, next) => acc + ", " + next);
                var errorMsg = string.Format(c_numOfNetworkInterfacesIsNotOne, foundInterfaces);
                s_logger.Info($"Single IP address validation failed: Number of active network interfaces is {m_activeNetworkInterfaces.Count} when it should be 1. Found the following network interfaces: {foundInterfaces}");
                return new ValidationResult(false, errorMsg);
            }

            s_logger.Info($"Found one network interface: {m_activeNetworkInterfaces[0].Name}");

            // Only IPv4 unicast addresses are counted, so IPv6 addresses on the same interface,
            // such as link-local ones, do not cause a failure.
            var ipAddressesInNetworkInterface = m_activeNetworkInterfaces[0]
                                                                .GetIPProperties()
                                                                .UnicastAddresses
                                                                .Where(ip => ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                                                .ToList();
            var numOfIpV4Addresses = ipAddressesInNetworkInterface.Count;
            if (numOfIpV4Addresses != 1)
            {
                // The same empty-sequence guard as for interfaces applies, so no IPv4 address
                // gives {} in the message.
                var foundIpAddresses = numOfIpV4Addresses == 0 ? "" : ipAddressesInNetworkInterface.Select(x => x.Address.ToString()).Aggregate((acc, next) => acc + ", " + next);
                var errorMsg = string.Format(c_numOfIpAddressesIsNotOne, foundIpAddresses);
                s_logger.Info($"Single IP address validation failed: Number of IP addresses in the network interface is {numOfIpV4Addresses} when it should be 1. Found the following IP addresses: {foundIpAddresses}");
                return new ValidationResult(false, errorMsg);
            }

            s_logger.Info($"Found one IP address: {ipAddressesInNetworkInterface[0].Address.ToString()}");
            s_logger.Info("Single IP address validation succeeded");
            // Success carries an empty error message, matching the default of the single-argument
            // ValidationResult constructor.
            return new ValidationResult(true, "");
        }
    }
}
