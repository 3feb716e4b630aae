/*
 * Connects to a host over HTTPS only to capture the public key of the certificate the server
 * presents, then writes that key to standard output as hex. WritePublicKeyToConsole parses the
 * host, the port and an optional TLS protocol value that defaults to TLS 1.2, then calls
 * GetPublicKey and turns any exception into the Failure exit code. Inside GetPublicKey, the
 * validation callback and the method body share one local variable. The callback fills it, and the
 * body returns it even though the request itself fails.
 */
using NLog;
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace ObriRo.Worker.Managers
{
    public static class ServerCertificateManager
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Covers the whole request, handshake included, so an unreachable host fails after ten
        /// seconds instead of HttpClient's 100-second default.
        /// </summary>
        private const int c_requestTimeoutInSeconds = 10;

        public static ExitCode WritePublicKeyToConsole(string[] args)
        {
            // args[0] is the command name, so the host and port must follow it. Arguments after
            // the fourth are ignored.
            if (args.Length < 3)
            {
                string message = $"Missing arguments, {String.Join(' ', args)}";
                s_logger.Error(message);
                Console.Error.WriteLine(message);
                return ExitCode.InvalidArguments;
            }

            string hostAddress = args[1];

            // Only non-numeric ports are rejected here. A number outside the valid port range
            // fails later, when the URI is built inside GetPublicKey, and ends as Failure.
            if (!int.TryParse(args[2], out int port))
            {
                string message = $"Invalid arguments, {String.Join(' ', args)}";
                s_logger.Error(message);
                Console.Error.Write(message);
                return ExitCode.InvalidArguments;
            }

            SslProtocols sslProtocols = SslProtocols.Tls12;

            // The optional fourth argument is the raw numeric value of SslProtocols. It is cast
            // without checking that it names a defined value.
            if (args.Length > 3)
            {
                if (!int.TryParse(args[3], out int tlsProtocolsEnumerationValue))
                {
                    Console.Error.Write("Invalid arguments");
                    return ExitCode.InvalidArguments;
                }

                sslProtocols = (SslProtocols)tlsProtocolsEnumerationValue;
            }

            try
            {
                // ToHexString writes two uppercase characters per byte, so the key bytes 0x0A 0xFF
                // 0x01 print as 0AFF01. No newline follows.
                Console.Write(Convert.ToHexString(GetPublicKey(hostAddress, port, sslProtocols)));
                return ExitCode.Success;
            }
            catch (Exception ex)
            {
                string message = $"Failed to get public key for host address {hostAddress} and port {port}, TLS protocols: {sslProtocols}";
                // The full exception always goes to the log, whichever form is printed to stderr
                // below.
                s_logger.Error(ex, message);
                // Authentication errors print only the message and the inner exception. Everything
                // else prints the full exception.
                if (ex?.InnerException is AuthenticationException)
                {
                    Console.Error.Write($"{message}, {ex.Message}, {ex.InnerException}");
                }
                else
                {
                    Console.Error.Write($"{message}, {ex}");
                }
                return ExitCode.Failure;
            }
        }

        /// <summary>
        /// Returns the encoded public key bytes exactly as the validation callback captured them.
        /// </summary>
        private static byte[] GetPublicKey(string hostAddress, int port, SslProtocols sslProtocols)
        {
            s_logger.Info($"GetPublicKey called with host address {hostAddress} and port {port}, TLS protocols: {sslProtocols}");

            byte[] publicKey = null;
            // The callback records the key and then always rejects the certificate. That aborts
            // the request after the handshake, so no HTTP exchange takes place.
            using HttpClient httpClient = new HttpClient(new HttpClientHandler
            {
                SslProtocols = sslProtocols,
                ServerCertificateCustomValidationCallback = ((httpRequestMessage, cert, certChain, policyErrors) =>
                {
                    // Nothing is captured when the certificate is null, so the request fails and
                    // the catch below rethrows.
                    if (cert == null)
                    {
                        string message = $"Server certificate is null for host address {hostAddress} and port {port}";
                        s_logger.Error(message);
                        Console.Error.WriteLine(message);
                        return false;
                    }

                    s_logger.Info($"Public key for host address {hostAddress} and port {port} received successfully");
                    // The method's result depends on this assignment happening before the callback
                    // returns false.
                    publicKey = cert.GetPublicKey();
                    return false;
                })
            });

            // This must be set before the first request is sent on this client.
            httpClient.Timeout = TimeSpan.FromSeconds(c_requestTimeoutInSeconds);

            // GetResult blocks until the request completes or fails, so the callback has already
            // run when publicKey is checked.
            try
            {
                using HttpResponseMessage httpResponseMessage = httpClient.GetAsync($"https://{hostAddress}:{port}/").GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Failure is expected because validation is rejected. It only propagates when no
                // key was captured.
                if (publicKey == null)
                {
                    // A bare throw keeps the original exception, and WritePublicKeyToConsole
                    // inspects its inner exception for an AuthenticationException.
                    throw;
                }
            }

            return publicKey;
        }
    }
}
