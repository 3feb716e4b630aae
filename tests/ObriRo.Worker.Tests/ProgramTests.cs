/*
 * Tests of the Worker's command dispatch and of get_peer_public_key. They run the Worker as a
 * separate process and check its exit code and output.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace ObriRo.Worker.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void NoCommandSucceedsAndUnknownCommandIsRefused()
        {
            // Running with no command at all counts as success.
            Assert.Equal(ExitCode.Success, WorkerProcess.Run().ExitCode);

            var (exitCode, output, _) = WorkerProcess.Run("no_such_command", "x");
            Assert.Equal(ExitCode.InvalidCommand, exitCode);
            // The refusal repeats the command together with its arguments.
            Assert.Contains("Invalid command: no_such_command x", output);
        }

        [Fact]
        public async Task GetPeerPublicKeyPrintsTheServerKeyInHex()
        {
            using RSA rsa = RSA.Create(2048);
            // The self-signed certificate is valid from a day ago to a day ahead and is reloaded
            // from its PFX export with its private key, so SslStream can present it.
            var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(
                request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx), null);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Serves one TLS handshake on a free loopback port while the Worker connects.
            Task server = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                using var ssl = new SslStream(client.GetStream());
                try
                {
                    await ssl.AuthenticateAsServerAsync(certificate);
                }
                catch (Exception)
                {
                    // The Worker rejects the certificate once it has read its key.
                }
            });

            var (exitCode, output, _) = WorkerProcess.Run("get_peer_public_key", "127.0.0.1", port.ToString());
            // The listener is stopped only after the Worker has exited, and awaiting the server
            // task waits for the handshake task to end.
            listener.Stop();
            await server;

            Assert.Equal(ExitCode.Success, exitCode);
            // The expected output is the hex of the certificate's public key.
            Assert.Equal(Convert.ToHexString(certificate.GetPublicKey()), output);
        }

        /// <summary>
        /// A missing port and a non-numeric port must both give InvalidArguments.
        /// </summary>
        [Theory]
        [InlineData("get_peer_public_key", "127.0.0.1")]
        [InlineData("get_peer_public_key", "127.0.0.1", "port")]
        public void GetPeerPublicKeyRefusesAMissingOrNonNumericPort(params string[] args)
        {
            Assert.Equal(ExitCode.InvalidArguments, WorkerProcess.Run(args).ExitCode);
        }
    }
}
