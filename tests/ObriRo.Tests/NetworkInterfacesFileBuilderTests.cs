/*
 * Checks the text that the interfaces-file builder produces in its two modes. With the constructor
 * flag true, the output is a whole file: a header, the loopback stanza, then the primary
 * interface's allow-hotplug line ahead of its static stanza. With the flag false, the output is
 * only the static stanza.
 */
using ObriRo.Managers.Network;
using Xunit;

namespace ObriRo.Tests
{
    public class NetworkInterfacesFileBuilderTests
    {
        [Fact]
        public void PermanentConfiguration_IsAWholeInterfacesFileWithLoopbackAndStaticPrimary()
        {
            // Built as NetworkConfigurator.CreatePermanentNetworkConfiguration builds it.
            string file = new NetworkInterfacesFileBuilder(true)
                .AddPrimaryNetworkInterface("ens160")
                .AddStaticIPInterface("ens160")
                .WithIPAddress("10.0.0.5")
                .WithSubnetMask("255.255.255.0")
                .WithDefaultGateway("10.0.0.1")
                .WithDNSNameServers(new[] { "10.0.0.2", "10.0.0.3" })
                .Build();

            Assert.Equal("# Static Network Configuration by Ixdavan\n\nauto lo\niface lo inet loopback\n\n" +
                         "# The primary network interface\nallow-hotplug ens160\niface ens160 inet static\n" +
                         "address 10.0.0.5\nnetmask 255.255.255.0\ngateway 10.0.0.1\ndns-nameservers 10.0.0.2 10.0.0.3\n", file);
        }

        [Fact]
        public void TemporaryStanza_HasNoHeaderAndNoEmptyNameServerLine()
        {
            // No WithDefaultGateway call here, so the expected stanza has no gateway line. The
            // empty name-server list must produce no dns-nameservers line either.
            string stanza = new NetworkInterfacesFileBuilder(false)
                .AddStaticIPInterface("ens160")
                .WithIPAddress("10.0.0.5")
                .WithSubnetMask("255.255.255.0")
                .WithDNSNameServers(new string[0])
                .Build();

            Assert.Equal("iface ens160 inet static\naddress 10.0.0.5\nnetmask 255.255.255.0\n", stanza);
        }
    }
}
