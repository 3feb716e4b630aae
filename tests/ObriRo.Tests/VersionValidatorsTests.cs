/*
 * Drives the two version validators with fakes whose version getters either return a value or
 * throw. The tests check validity, upgrade mode and the exact error text. The platform is set
 * through the static MigrationSettings before each validator is built, which is why these tests
 * rely on running one at a time.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Helpers;
using ObriRo.Validators;
using Xunit;

namespace ObriRo.Tests
{
    public class VersionValidatorsTests
    {
        /// <summary>
        /// The function runs on each GetZvmVersion call, so a test can make the read throw instead
        /// of returning a version.
        /// </summary>
        private static IZvmLocalAccessor LocalZvm(Func<object> version)
        {
            return Fake<IZvmLocalAccessor>.With(("GetZvmVersion", _ => version()));
        }

        private static IZenritoRemoteAccessor Zenrito(Func<object> serviceVersion, Version applianceVersion = null)
        {
            // The appliance version defaults to null; only the mismatch-naming test supplies one.
            return Fake<IZenritoRemoteAccessor>.With(("GetZvmServiceVersion", _ => serviceVersion()), ("GetZvmApplianceVersion", _ => applianceVersion));
        }

        [Theory]
        [InlineData(PlatformType.VCenter, "9.7.20.0", true)]
        [InlineData(PlatformType.VCenter, "9.7.19.900", false)]
        [InlineData(PlatformType.Azure, "9.7.20.0", false)]
        [InlineData(PlatformType.Azure, "9.7.30.1", true)]
        [InlineData(PlatformType.AWS, "10.0.12.5", false)]
        public void ZvmVersionValidator_RequiresThePlatformsMinimumVersion(PlatformType platform, string version, bool valid)
        {
            MigrationSettings.HypervisorPlatformType = platform;

            ValidationResult result = new ZvmVersionValidator(LocalZvm(() => Version.Parse(version))).Validate();

            Assert.Equal(valid, result.IsValid);
            if (platform == PlatformType.AWS)
            {
                Assert.Equal(string.Format(ZvmVersionValidator.WindowsVersionMismatchMessage, "10.0 U2", "10.0 U1 P2"), result.ErrorMessage);
            }
        }

        /// <summary>
        /// Each read failure type maps to its own fragment of the error message.
        /// </summary>
        public static TheoryData<Exception, string> ZvmVersionReadFailures => new()
        {
            { new SecurityException(), "due to a security exception" },
            { new RegistryKeyNotFoundException(), "ZVM service is not installed" },
            { new FileNotFoundException(), "executable file was not found" },
            { new FileHasNoVersionException(), "executable file has no version" },
        };

        [Theory]
        [MemberData(nameof(ZvmVersionReadFailures))]
        public void ZvmVersionValidator_TurnsEachReadFailureIntoItsMessage(Exception failure, string message)
        {
            ValidationResult result = new ZvmVersionValidator(LocalZvm(() => throw failure)).Validate();

            Assert.False(result.IsValid);
            Assert.Contains(message, result.ErrorMessage);
        }

        [Theory]
        // Knobcreek sources on vCenter must match the tweak versions to the revision.
        [InlineData(PlatformType.VCenter, "9.7.30.212", "10.0.10.1830", true, true)]
        [InlineData(PlatformType.VCenter, "9.7.30.213", "10.0.10.1830", false, false)]
        [InlineData(PlatformType.VCenter, "9.7.43.10", "10.0.21.5", true, true)]
        [InlineData(PlatformType.VCenter, "9.7.43.10", "10.0.20.5", false, false)]
        // In upgrade mode vCenter has no exact-match path.
        [InlineData(PlatformType.VCenter, "10.0.20.5", "10.0.20.5", false, false)]
        [InlineData(PlatformType.Azure, "9.7.31.87", "10.0.21.1", true, true)]
        [InlineData(PlatformType.Azure, "9.7.31.87", "10.0.30.1", false, false)]
        [InlineData(PlatformType.Azure, "10.0.22.1", "10.0.12.1", false, false)]
        [InlineData(PlatformType.Azure, "10.0.40.1", "10.0.40.2", true, false)]
        [InlineData(PlatformType.AWS, "10.0.40.1", "10.0.40.9", true, true)]
        [InlineData(PlatformType.AWS, "10.0.70.1", "10.0.70.2", true, false)]
        public void ZenritoVersionValidator_AllowsUpgradePairsAndExactMatches(PlatformType platform, string windows, string linux, bool valid, bool upgrade)
        {
            MigrationSettings.HypervisorPlatformType = platform;
            // The Windows version comes from the local ZVM and the Linux version from the
            // appliance service.
            var validator = new ZenritoVersionValidator(Zenrito(() => Version.Parse(linux)), LocalZvm(() => Version.Parse(windows)));

            ValidationResult result = validator.Validate();

            Assert.Equal(valid, result.IsValid);
            Assert.Equal(upgrade, validator.IsUpgradeMode);
            // The mismatch message lists the Linux version before the Windows version, both in
            // external form. A valid result carries an empty string rather than null.
            string expected = string.Format(ZenritoVersionValidator.UpgradeModeVersionMismatchMessage,
                VersionFormatter.GetExternalVersionString(Version.Parse(linux)), VersionFormatter.GetExternalVersionString(Version.Parse(windows)));
            Assert.Equal(valid ? "" : expected, result.ErrorMessage);
        }

        [Fact]
        public void ZenritoVersionValidator_NamesTheApplianceVersionInAMismatch()
        {
            MigrationSettings.HypervisorPlatformType = PlatformType.Azure;
            var validator = new ZenritoVersionValidator(Zenrito(() => new Version(10, 0, 20, 5), new Version(10, 0, 30)), LocalZvm(() => new Version(10, 0, 40, 5)));

            ValidationResult result = validator.Validate();

            Assert.Contains("Linux ZCA (10.0 U3) are not compatible", result.ErrorMessage);
        }

        /// <summary>
        /// The first value says whether the local read throws too. In the first row both reads
        /// throw, and the message still names the ZENRITO executable.
        /// </summary>
        public static TheoryData<bool, Exception, string> ZenritoVersionReadFailures => new()
        {
            { true, new FileNotFoundException(), "ZENRITO service executable file was not found." },
            { false, new FileHasNoVersionException(), "ZENRITO service executable file has no version." },
            { false, new UnsupportedDeploymentException("microk8s missing"), "deployment platform is not supported." },
            { false, new RemoteCommandException("exit 1"), "version validation failed." },
            { false, new SocketException((int)SocketError.HostUnreachable), "version validation failed." },
        };

        [Theory]
        [MemberData(nameof(ZenritoVersionReadFailures))]
        public void ZenritoVersionValidator_TurnsEachReadFailureIntoItsMessage(bool local, Exception failure, string message)
        {
            MigrationSettings.HypervisorPlatformType = PlatformType.VCenter;
            var validator = new ZenritoVersionValidator(Zenrito(() => throw failure), LocalZvm(() => local ? throw failure : new Version(9, 7, 40, 1)));

            ValidationResult result = validator.Validate();

            Assert.False(result.IsValid);
            // EndsWith checks only the tail, since the start of each message is not fixed by these
            // rows.
            Assert.EndsWith(message, result.ErrorMessage);
        }
    }
}
