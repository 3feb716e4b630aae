using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriRo.Utilities
{
    /// <summary>
    /// Reads and rewrites the nameserver lines of a resolv.conf file ("nameserver ADDRESS"),
    /// leaving every other line as it is.
    /// </summary>
    public static class ResolvConfHelper
    {
        private const string c_nameServerKeyword = "nameserver";

        /// <summary>
        /// True when the file names exactly these servers, in this order.
        /// </summary>
        public static bool IsServersDefinitionIdentical(string resolvConf, string[] dnsServers)
        {
            List<string> definedServers = SplitLines(resolvConf)
                .Select(GetNameServer)
                .Where(server => server != null)
                .ToList();

            return definedServers.SequenceEqual(dnsServers ?? Array.Empty<string>());
        }

        /// <summary>
        /// Replaces the nameserver lines with one line per server, where the first nameserver line
        /// was, or at the end when the file had none.
        /// </summary>
        public static string GenerateFileContentWithNewNameServers(string resolvConf, string[] dnsServers)
        {
            List<string> newServerLines = (dnsServers ?? Array.Empty<string>())
                .Select(server => $"{c_nameServerKeyword} {server}")
                .ToList();

            var lines = new List<string>();
            bool serversWritten = false;
            foreach (string line in SplitLines(resolvConf))
            {
                if (GetNameServer(line) == null)
                {
                    lines.Add(line);
                }
                else if (!serversWritten)
                {
                    lines.AddRange(newServerLines);
                    serversWritten = true;
                }
            }

            if (!serversWritten)
            {
                lines.AddRange(newServerLines);
            }

            return string.Join("\n", lines) + "\n";
        }

        private static List<string> SplitLines(string text)
        {
            List<string> lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n').ToList();
            // The newline that ends the last line leaves an empty item behind.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
            {
                lines.RemoveAt(lines.Count - 1);
            }
            return lines;
        }

        /// <summary>
        /// The server of a nameserver line, or null for any other line.
        /// </summary>
        private static string GetNameServer(string line)
        {
            string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0] == c_nameServerKeyword)
            {
                return parts[1];
            }
            return null;
        }
    }
}
