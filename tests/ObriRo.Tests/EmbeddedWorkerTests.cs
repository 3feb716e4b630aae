/*
 * Stands up a TLS server on a free loopback port with a fresh self-signed certificate and points
 * the accessor at it through a shell connection rooted in a temporary directory. The test checks
 * that the returned public key is the certificate's and that a file named ObriRo.Worker now exists
 * under migration_worker in that directory. The server task handles a single client and swallows
 * the handshake failure. Whatever the outcome, the listener is stopped and the directory deleted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ObriRo.Accessors;
using Xunit;

namespace ObriRo.Tests
{
    public class EmbeddedWorkerTests
    {
        [Fact]
        public async Task GetPeerSitePublicKey_UploadsAndRunsTheEmbeddedWorker()
        {
            string home = Directory.CreateTempSubdirectory("obriro-appliance-").FullName;
            using RSA rsa = RSA.Create(2048);
            using X509Certificate2 certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // Port 0 lets the OS choose a free port, which the test reads back from LocalEndpoint
            // when calling the accessor.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task server = Task.Run(async () =>
            {
                using TcpClient client = await listener.AcceptTcpClientAsync();
                using var tls = new SslStream(client.GetStream());
                try
                {
                    await tls.AuthenticateAsServerAsync(certificate);
                }
                catch (Exception)
                {
                    // The Worker reads the certificate during the handshake and then rejects it.
                }
            });

            try
            {
                var accessor = new ZenritoRemoteAccessor(new LocalShellConnection(home), ZenritoDeploymentPlatform.Docker);
                byte[] publicKey = accessor.GetPeerSitePublicKey("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);

                Assert.Equal(certificate.GetPublicKey(), publicKey);
                Assert.True(File.Exists(Path.Combine(home, "migration_worker", "ObriRo.Worker")));
                // The server task is awaited only after the assertions, so it has finished before
                // the listener is stopped.
                await server;
            }
            finally
            {
                listener.Stop();
                Directory.Delete(home, true);
            }
        }
    }
}
