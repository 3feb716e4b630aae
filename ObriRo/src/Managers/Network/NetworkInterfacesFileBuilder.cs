namespace ObriRo.Managers.Network
{
    /// <summary>
    /// Builds the interfaces file text by appending in call order. Each WithX line belongs to the
    /// last iface stanza that was added.
    /// </summary>
    public class NetworkInterfacesFileBuilder
    {
        /// <summary>
        /// Raw contents of the interfaces file that will be built starting this point
        /// </summary>
        private string m_interfacesFileContents;

        /// <summary>
        /// ctor for class NetworkInterfacesFileBuilder
        /// </summary>
        /// <param name="newFile">should delete old file contents and replace it completely</param>
        public NetworkInterfacesFileBuilder(bool newFile = true)
        {
            // Initialize interface file contents
            m_interfacesFileContents = "";

            // Append the current addition to the file
            if (newFile)
            {
                // This is the loopback header for a full replacement file. Leaving it out would
                // drop the lo configuration.
                m_interfacesFileContents = "# Static Network Configuration by Ixdavan\n\n" +
                                           "auto lo\n" +
                                           "iface lo inet loopback\n\n";
            }
        }

        /// <summary>
        /// Configures the given interface as the primary interface
        /// </summary>
        /// <param name="interfaceName">the name of the interface to configure as primary</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder AddPrimaryNetworkInterface(string interfaceName)
        {
            // Only the allow-hotplug line is written here. The iface stanza has to be added
            // separately after it.
            m_interfacesFileContents += "# The primary network interface\n" +
                                        $"allow-hotplug {interfaceName}\n";
            return this;
        }

        /// <summary>
        /// Configures the given interface to get its settings from a DHCP server
        /// </summary>
        /// <param name="interfaceName">the interface for which to configure DHCP</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder AddDHCPInterface(string interfaceName)
        {
            m_interfacesFileContents += $"iface {interfaceName} inet dhcp\n";
            return this;
        }

        /// <summary>
        /// Configure the given interface to use a static IP address
        /// </summary>
        /// <param name="interfaceName">the interface for which static ip's are to be configured</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder AddStaticIPInterface(string interfaceName)
        {
            m_interfacesFileContents += $"iface {interfaceName} inet static\n";
            return this;
        }
        /// <summary>
        /// Configure the static ip address
        /// </summary>
        /// <param name="ip">the ip address to configure</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder WithIPAddress(string ip)
        {
            m_interfacesFileContents += $"address {ip}\n";
            return this;
        }
        /// <summary>
        /// Configure the subnet mask
        /// </summary>
        /// <param name="subnetMask">the subnet mask to configure</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder WithSubnetMask(string subnetMask)
        {
            m_interfacesFileContents += $"netmask {subnetMask}\n";
            return this;
        }
        /// <summary>
        /// Configure the default gateway
        /// </summary>
        /// <param name="gateway">the gateway to configure</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder WithDefaultGateway(string gateway)
        {
            m_interfacesFileContents += $"gateway {gateway}\n";
            return this;
        }

        /// <summary>
        /// Configure the dns name servers to use
        /// </summary>
        /// <param name="dnsNameservers">a list of name servers to use</param>
        /// <returns>this</returns>
        public NetworkInterfacesFileBuilder WithDNSNameServers(string[] dnsNameservers)
        {
            // A null or empty list writes no dns-nameservers line, because an empty one would be
            // malformed.
            if (dnsNameservers is null || dnsNameservers.Length == 0)
            {
                return this;
            }
            m_interfacesFileContents += "dns-nameservers";
            foreach (var nameserver in dnsNameservers)
            {
                m_interfacesFileContents += $" {nameserver}";
            }
            m_interfacesFileContents += "\n";
            return this;
        }
        /// <summary>
        /// Build the eventual interfaces file
        /// </summary>
        /// <returns>interfaces file contents</returns>
        public string Build()
        {
            return m_interfacesFileContents;
        }
    }
}
