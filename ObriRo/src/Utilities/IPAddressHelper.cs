using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ObriRo.Utilities
{
    public static class IPAddressHelper
    {
        /// <summary>
        /// The first IPv4 address, or the first address when there is no IPv4 one.
        /// </summary>
        public static IPAddress SelectAddressPreferIPv4(IPAddress[] addresses)
        {
            return addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork)
                   ?? addresses.FirstOrDefault();
        }
    }
}
