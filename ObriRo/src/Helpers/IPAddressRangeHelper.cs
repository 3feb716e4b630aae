using System;
using System.Linq;
using System.Net;

namespace ObriRo.Helpers
{
    /// <summary>
    /// Checks IP address ranges written as "address/mask", where the mask is either a dotted
    /// subnet mask ("10.0.0.5/255.255.255.0") or a prefix length ("10.1.0.0/16", as in the flannel
    /// configuration).
    /// </summary>
    public static class IPAddressRangeHelper
    {
        /// <summary>
        /// Two ranges overlap when their addresses agree on every bit of the shorter of the two
        /// masks. Ranges of different address families never overlap. Throws FormatException for a
        /// range that cannot be read.
        /// </summary>
        public static bool DoRangesOverlap(string rangeA, string rangeB)
        {
            (byte[] addressA, byte[] maskA) = ParseRange(rangeA);
            (byte[] addressB, byte[] maskB) = ParseRange(rangeB);

            if (addressA.Length != addressB.Length)
            {
                return false;
            }

            for (int i = 0; i < addressA.Length; i++)
            {
                byte commonMask = (byte)(maskA[i] & maskB[i]);
                if ((addressA[i] & commonMask) != (addressB[i] & commonMask))
                {
                    return false;
                }
            }

            return true;
        }

        private static (byte[] address, byte[] mask) ParseRange(string range)
        {
            string[] parts = range.Trim().Split('/');
            if (parts.Length != 2 || !IPAddress.TryParse(parts[0], out IPAddress address))
            {
                throw new FormatException($"'{range}' is not an IP address range (address/mask)");
            }

            byte[] addressBytes = address.GetAddressBytes();
            byte[] maskBytes;

            if (int.TryParse(parts[1], out int prefixLength))
            {
                if (prefixLength < 0 || prefixLength > addressBytes.Length * 8)
                {
                    throw new FormatException($"'{range}' has an invalid prefix length");
                }

                maskBytes = Enumerable.Range(0, addressBytes.Length)
                    .Select(i => (byte)(0xFF << (8 - Math.Clamp(prefixLength - i * 8, 0, 8))))
                    .ToArray();
            }
            else if (IPAddress.TryParse(parts[1], out IPAddress mask) && mask.GetAddressBytes().Length == addressBytes.Length)
            {
                maskBytes = mask.GetAddressBytes();
            }
            else
            {
                throw new FormatException($"'{range}' has an invalid subnet mask");
            }

            return (addressBytes, maskBytes);
        }
    }
}
