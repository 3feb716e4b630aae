using System.Net;
using System.Net.NetworkInformation;

namespace ObriRo
{
    /// <summary>
    /// Process-wide migration state held in static properties, so every reader shares one copy and
    /// nothing resets it between runs in the same process.
    /// </summary>
    public class MigrationSettings
    {
        /// <summary>
        /// Windows ZVM version
        /// </summary>
        public static Version WindowsZvmServiceVersion { get; set; }

        /// <summary>
        /// Linux Zvm version
        /// </summary>
        public static Version LinuxZvmServiceVersion { get; set; }

        /// <summary>
        /// Indicates if the migration is done as a part of local upgrade
        /// </summary>
        public static bool IsUpgradeMode { get; set; }

        /// <summary>
        /// Both upgrades the VRA hosts and migrates them as well in the multiple VRAs migration case (not the migration procedure itself)
        /// </summary>
        public static bool UpgradeVra { get; set; }

        /// <summary>
        /// The IP address of the Zvm
        /// </summary>
        public static IPAddress IpAddressAssociatedWithZvm { get; set; }

        /// <summary>
        /// The subnet mask of the Zvm
        /// </summary>
        public static IPAddress SubnetMaskAssociatedWithZvm { get; set; }

        /// <summary>
        /// Hypervisor platform type
        /// </summary>
        public static PlatformType HypervisorPlatformType { get; set; }

        /// <summary>
        /// Peer site using fqdn/dns name instead of ip address
        /// </summary>
        public static bool HasPeerSiteUsingDnsName { get; set; }

        /// <summary>
        /// Replace peer site dns name with ip address flag
        /// based on user preference
        /// </summary>
        public static bool ReplacePeerSiteDnsNameWithIPAddress { get; set; }
    }
}
