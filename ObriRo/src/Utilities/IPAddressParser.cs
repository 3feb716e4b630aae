using System.Net;
using System.Net.Sockets;

namespace ObriRo.Utilities
{
    public static class IPAddressParser
    {
        /// <summary>
        /// Returns the address when the text is an IPv4 address in full dotted form (four
        /// decimal parts, such as "10.0.0.5"), and null otherwise. IPAddress.TryParse alone would
        /// also take host names made only of digits, such as "1234" or "10.1".
        /// </summary>
        public static IPAddress TryParse(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Split('.').Length != 4)
            {
                return null;
            }

            if (IPAddress.TryParse(text, out IPAddress address) && address.AddressFamily == AddressFamily.InterNetwork)
            {
                return address;
            }
            return null;
        }
    }
}
