/*
 * Decodes text in the alphabet held by Base32Chars into bytes, each character's index giving five
 * bits packed from the lowest bit up.
 */
using System;

namespace ObriRo.Helpers
{
    public static class Base32Helper
    {
        private const string Base32Chars = "QAZ2WSX3EDC4RFV5TGB6YHN7UJM8K9LP";

        public static byte[] FromBase32String(string str)
        {
            if (str == null) throw new ArgumentException("null", nameof(str));
            // Trailing partial bits are dropped: 8 chars give 5 bytes, 3 chars give 1.
            var data = new byte[str.Length * 5 / 8];
            if (str.Length == 0) return data;
            foreach (var c in str)
            {
                if (Base32Chars.IndexOf(c) == -1)
                {
                    throw new ArgumentException("Invalid base32 char " + c);
                }
            }
            if (str.Length < 3)
            {
                data[0] = (byte)((Base32Chars.IndexOf(str[0])) | (Base32Chars.IndexOf(str[1]) << 5));
                return data;
            }

            int buffer = (Base32Chars.IndexOf(str[0])) | (Base32Chars.IndexOf(str[1]) << 5);
            int bufferRemains = 10;
            int j = 2;

            // Each pass emits the buffer's low 8 bits, then stacks 5-bit values above the leftover
            // bits until 8 are held; for 8 chars the held count goes 10, 2→12, 4→9, 1→11, 3→8.
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)buffer;
                buffer >>= 8;
                bufferRemains -= 8;

                while (bufferRemains < 8 && j < str.Length)
                {
                    buffer |= Base32Chars.IndexOf(str[j++]) << bufferRemains;
                    bufferRemains += 5;
                }
            }
            return data;
        }
    }
}
