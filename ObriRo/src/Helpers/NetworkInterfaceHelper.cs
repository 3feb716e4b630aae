using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Reads the network interfaces of the local (Windows ZVM) machine.
    /// </summary>
    public static class NetworkInterfaceHelper
    {
        /// <summary>
        /// The interfaces that are up, leaving out loopback and tunnel interfaces.
        /// </summary>
        public static List<NetworkInterface> GetActiveNetworkInterfaces()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(networkInterface => networkInterface.OperationalStatus == OperationalStatus.Up &&
                                           networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                           networkInterface.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToList();
        }

        /// <summary>
        /// The IPv4 settings of the interface: its first IPv4 address with that address's subnet
        /// mask, its first IPv4 gateway and its IPv4 DNS servers. An item the interface does not
        /// have is null (the DNS servers are then an empty array).
        /// </summary>
        public static (IPAddress ip, IPAddress subnetMask, IPAddress gateway, IPAddress[] dnsServers) GetNetworkConfigurationForInterface(NetworkInterface networkInterface)
        {
            IPInterfaceProperties properties = networkInterface.GetIPProperties();

            UnicastIPAddressInformation unicastAddress = properties.UnicastAddresses
                .FirstOrDefault(address => address.Address.AddressFamily == AddressFamily.InterNetwork);

            IPAddress gateway = properties.GatewayAddresses
                .Select(gatewayAddress => gatewayAddress.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);

            IPAddress[] dnsServers = properties.DnsAddresses
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
                .ToArray();

            return (unicastAddress?.Address, unicastAddress?.IPv4Mask, gateway, dnsServers);
        }
    }
}
