/*
 * Decrypts DPAPI data under the machine-wide key with no extra entropy; Windows only.
 */
using System.Security.Cryptography;

namespace ObriRo.Helpers
{
    public class DpapiHelper
    {
        public static byte[] Unprotect(byte[] encrypted)
        {
            return ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
        }
    }
}
