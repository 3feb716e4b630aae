/*
 * Runs test_vcenter_connectivity against the HTTPS server from the shared collection fixture. The
 * tests check the exit code, the error text, and that the Worker's log file records the command
 * without the password that was sent.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ApplianceHttpsStandIn;
using Xunit;

namespace ObriRo.Worker.Tests
{
    /// <summary>
    /// Joins the collection that sets up the HTTPS server's files and certificate once.
    /// </summary>
    [Collection(ApplianceHttpsStandInCollection.Name)]
    public class VCenterConnectivityTests
    {
        private const string c_userName = "administrator@vsphere.local";

        [Theory]
        [InlineData("localhost", true, ExitCode.Success, "")]
        [InlineData("localhost", false, ExitCode.Failure, "Failed to connect to VCenter, Cannot complete login due to an incorrect user name or password. (InvalidLoginFault)")]
        [InlineData("localhost:1", true, ExitCode.Failure, "Failed to connect to VCenter, Connection refused")]
        public async Task TestVCenterConnectivityLogsInWithoutLoggingThePassword(string host, bool rightPassword, ExitCode expectedExitCode, string expectedError)
        {
            // A fresh password for each run makes the DoesNotContain check against the log
            // meaningful.
            string password = "Vc-" + Guid.NewGuid();
            await using StandInServer server = await StandInServer.StartAsync(new StandInConfiguration { VCenterUserName = c_userName, VCenterPassword = password });
            string sentPassword = rightPassword ? password : "Wrong-" + Guid.NewGuid();

            var (exitCode, _, error) = WorkerProcess.Run("test_vcenter_connectivity", host, c_userName, sentPassword, "10");

            Assert.Equal(expectedExitCode, exitCode);
            Assert.StartsWith(expectedError, error);
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "logs", "ObriRo.Worker.log"));
            Assert.Contains("started with the command test_vcenter_connectivity,", log);
            // Fails if any part of the command line that included the password reaches the log.
            Assert.DoesNotContain(sentPassword, log);
        }

        [Fact]
        public void TestVCenterConnectivityNeedsHostUserAndPassword()
        {
            var (exitCode, output, _) = WorkerProcess.Run("test_vcenter_connectivity", "localhost", c_userName);

            Assert.Equal(ExitCode.InvalidArguments, exitCode);
            // This error goes to standard output, not standard error, and ends with a newline.
            Assert.Equal("Missing arguments" + Environment.NewLine, output);
        }
    }
}
