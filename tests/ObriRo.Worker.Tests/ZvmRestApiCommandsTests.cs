/*
 * Tests of the Worker commands that get a Keycloak token and then call the REST API served by
 * StandInServer in the shared collection fixture. Each test configures the server, runs one
 * command, and checks the exit code, the output, and which upgrade requests the server received.
 * Failures are expected to come first from the token step.
 */
using System.IO;
using System.Threading.Tasks;
using ApplianceHttpsStandIn;
using Xunit;

namespace ObriRo.Worker.Tests
{
    [Collection(ApplianceHttpsStandInCollection.Name)]
    public class ZvmRestApiCommandsTests
    {
        [Fact]
        public async Task UpgradeVraAsksToUpgradeTheInstalledVras()
        {
            // Of three VRAs, vra-2 is not installed. The expected request lists only vra-1 and
            // vra-3, in order.
            var configuration = new StandInConfiguration
            {
                Vras =
                {
                    new Vra { Link = { Identifier = "vra-1" }, VraName = "Z-VRA-esx1", Status = "Installed", VraVersion = "10.0.40" },
                    new Vra { Link = { Identifier = "vra-2" }, VraName = "Z-VRA-esx2", Status = "NotInstalled" },
                    new Vra { Link = { Identifier = "vra-3" }, VraName = "Z-VRA-esx3", Status = "Installed", VraVersion = "10.0.30" }
                }
            };
            await using StandInServer server = await StandInServer.StartAsync(configuration);

            var (exitCode, output, _) = WorkerProcess.Run("upgrade_vra");

            Assert.Equal(ExitCode.Success, exitCode);
            // Standard output is exactly one line: the task identifier, 36 lowercase hex digits
            // and dashes.
            Assert.Matches("^Task identifier: [0-9a-f-]{36}$", output);
            // Assert.Single requires exactly one upgrade request.
            Assert.Equal(new[] { "vra-1", "vra-3" }, Assert.Single(server.UpgradeRequests));
        }

        [Fact]
        public async Task UpgradeVraRefusesACertificateThatThisMachineDoesNotTrust()
        {
            var configuration = new StandInConfiguration
            {
                Vras = { new Vra { Link = { Identifier = "vra-1" }, VraName = "Z-VRA-esx1", Status = "Installed", VraVersion = "10.0.40" } }
            };
            await using StandInServer server = await StandInServer.StartAsync(configuration);
            // A home without the .NET root store that the setup added the stand-in's certificate to.
            string home = Directory.CreateTempSubdirectory("obriro-home-").FullName;
            try
            {
                // The token request is expected to fail the TLS handshake because this home has no
                // trust for the server's certificate, so no upgrade request is sent.
                var (exitCode, _, error) = WorkerProcess.RunWithHome(home, "upgrade_vra");

                Assert.Equal(ExitCode.Failure, exitCode);
                Assert.StartsWith("Failed to retrieve keycloak token, The SSL connection could not be established", error);
                Assert.Empty(server.UpgradeRequests);
            }
            finally
            {
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public async Task UpgradeVraFailsWithoutTheKeycloakSecrets()
        {
            await using StandInServer server = await StandInServer.StartAsync(new StandInConfiguration());
            // Moving the secrets directory aside makes the client id file missing, and the finally
            // block moves it back.
            Directory.Move(StandInSetup.c_secretsDirectory, StandInSetup.c_secretsDirectory + ".moved");
            try
            {
                var (exitCode, _, error) = WorkerProcess.Run("upgrade_vra");

                Assert.Equal(ExitCode.Failure, exitCode);
                Assert.StartsWith($"Failed to retrieve keycloak token, keycloak file {StandInSetup.c_clientIdFile} is not ready yet", error);
                Assert.Empty(server.UpgradeRequests);
            }
            finally
            {
                Directory.Move(StandInSetup.c_secretsDirectory + ".moved", StandInSetup.c_secretsDirectory);
            }
        }

        /// <summary>
        /// Each command reports only its own platform's failures and ignores those set for the
        /// other platform. Output is compared exactly, so a pass prints nothing.
        /// </summary>
        [Theory]
        [InlineData("run_azure_pre_upgrade_validations", null, "AWS: no S3 endpoint", ExitCode.Success, "")]
        [InlineData("run_azure_pre_upgrade_validations", "Azure: no managed identity", null, ExitCode.Failure, "Azure: no managed identity")]
        [InlineData("run_aws_pre_upgrade_validations", "Azure: no managed identity", null, ExitCode.Success, "")]
        [InlineData("run_aws_pre_upgrade_validations", null, "AWS: no S3 endpoint", ExitCode.Failure, "AWS: no S3 endpoint")]
        public async Task PreUpgradeValidationsPrintTheFailuresOfTheirPlatform(string command, string azureFailures, string awsFailures, ExitCode expectedExitCode, string expectedOutput)
        {
            await using StandInServer server = await StandInServer.StartAsync(new StandInConfiguration
            {
                AzurePreUpgradeValidationFailures = azureFailures,
                AwsPreUpgradeValidationFailures = awsFailures
            });

            var (exitCode, output, _) = WorkerProcess.Run(command);

            Assert.Equal(expectedExitCode, exitCode);
            Assert.Equal(expectedOutput, output);
        }

        /// <summary>
        /// No server is started in this test, so every command fails at the token request with
        /// nothing on standard output.
        /// </summary>
        [Theory]
        [InlineData("upgrade_vra")]
        [InlineData("run_azure_pre_upgrade_validations")]
        [InlineData("run_aws_pre_upgrade_validations")]
        public void CommandsFailWhenTheStandInIsStopped(string command)
        {
            var (exitCode, output, error) = WorkerProcess.Run(command);

            Assert.Equal(ExitCode.Failure, exitCode);
            Assert.Empty(output);
            Assert.StartsWith("Failed to retrieve keycloak token, Connection refused", error);
        }
    }
}
