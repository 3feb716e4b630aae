using System;
using System.IO;

namespace ObriRo.Utilities
{
    public static class StreamUtils
    {
        /// <summary>
        /// Reads up to length bytes from the current position. The array is shorter than length
        /// only when the stream ends first.
        /// </summary>
        public static byte[] ReadStream(Stream stream, int length)
        {
            byte[] buffer = new byte[length];
            int totalRead = 0;
            while (totalRead < length)
            {
                int read = stream.Read(buffer, totalRead, length - totalRead);
                if (read == 0)
                {
                    break;
                }
                totalRead += read;
            }

            if (totalRead < length)
            {
                Array.Resize(ref buffer, totalRead);
            }
            return buffer;
        }
    }
}
