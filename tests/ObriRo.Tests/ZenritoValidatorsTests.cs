/*
 * Unit tests for four upgrade validators. Each test fakes the accessors by mapping member names to
 * lambdas that return a value or throw, builds one validator, calls Validate, and checks the
 * ValidationResult. An empty expected message means the case should pass. Because every string
 * contains the empty string, Assert.Contains and Assert.StartsWith then hold for any error text.
 * The first test writes static MigrationSettings, which any later reader of those settings will
 * see.
 */
using System;
using System.IO;
using System.Net;
using ObriRo.Accessors;
using ObriRo.Validators;
using ObriRo.Validators.UpgradeValidations;
using Xunit;

namespace ObriRo.Tests
{
    public class ZenritoValidatorsTests
    {
        /// <summary>
        /// Builds the storage-properties XML that the local accessor fake returns. Only the
        /// provider varies, and EncryptedPassword is an empty element.
        /// </summary>
        public static string StorageProperties(string provider)
        {
            return $"<StorageProperties><Provider>{provider}</Provider><ServerHostAddress>db.example.local</ServerHostAddress>" +
                   "<DatabaseName>zvm</DatabaseName><UserName>zvm_user</UserName><EncryptedPassword /></StorageProperties>";
        }

        [Theory]
        [InlineData("{\"Network\": \"10.1.0.0/16\", \"Backend\": {\"Type\": \"vxlan\"}}", "10.0.255.1", "255.255.0.0", "")]
        [InlineData("{\"Network\": \"10.1.0.0/16\"}", "10.1.5.7", "255.255.255.0", "IP subnet conflict")]
        [InlineData("{\"Network\": \"10.1.0.0/16\"}", "10.0.0.5", "255.254.0.0", "IP subnet conflict")]
        [InlineData("{\"Backend\": {\"Type\": \"vxlan\"}}", "10.0.0.5", "255.255.255.0", "Failed to parse Kubernetes IP address range")]
        [InlineData(null, "10.0.0.5", "255.255.255.0", "Failed to read Kubernetes network configuration")]
        public void KubernetesIPAddressRangeValidator_FailsWhenFlannelOverlapsTheZvmSubnet(string flannelConfiguration, string zvmIp, string zvmMask, string message)
        {
            // These settings are static. Each case overwrites both of them before the validator is
            // built.
            MigrationSettings.IpAddressAssociatedWithZvm = IPAddress.Parse(zvmIp);
            MigrationSettings.SubnetMaskAssociatedWithZvm = IPAddress.Parse(zvmMask);
            // A null configuration makes the fake throw IOException, standing for a configuration
            // file that cannot be read.
            var zenrito = Fake<IZenritoRemoteAccessor>.With(("ReadFlannelNetworkConfiguration", _ => flannelConfiguration ?? throw new IOException("no such file")));

            ValidationResult result = new KubernetesIPAddressRangeCompatibilityValidator(zenrito).Validate();

            Assert.Equal(message == "", result.IsValid);
            Assert.Contains(message, result.ErrorMessage);
        }

        /// <summary>
        /// A fresh deployment here means a password is present, the database does not exist, the
        /// storage properties are empty, and the logs folder is empty. A null password or a timeout
        /// on the database check gives "Cannot determine the state". Breaking any other condition
        /// gives "is already configured", even when the storage properties are a single space.
        /// </summary>
        [Theory]
        [InlineData("pa55", false, "", true, "")]
        [InlineData(null, false, "", true, "Cannot determine the state")]
        [InlineData("pa55", null, "", true, "Cannot determine the state")]
        [InlineData("pa55", true, "", true, "is already configured")]
        [InlineData("pa55", false, " ", true, "is already configured")]
        [InlineData("pa55", false, "", false, "is already configured")]
        public void ZenritoStateValidator_RequiresAFreshlyDeployedZenrito(string password, bool? databaseExists, string storageProperties, bool logsFolderEmpty, string message)
        {
            var zenrito = Fake<IZenritoRemoteAccessor>.With(
                ("GetZenritoInternalDatabasePassword", _ => password),
                ("IsDatabaseExists", _ => databaseExists ?? throw new TimeoutException()),
                ("ReadStorageProperties", _ => storageProperties),
                ("IsZvmLogsFolderEmpty", _ => logsFolderEmpty));

            ValidationResult result = new ZenritoStateValidator(zenrito).Validate();

            Assert.Equal(message == "", result.IsValid);
            Assert.Contains(message, result.ErrorMessage);
        }

        [Theory]
        [InlineData("10.0.40.1", true, "", true, "")]
        [InlineData("10.0.31.7", null, null, true, "")]
        [InlineData("10.0.40.1", false, "S3 error: You have attempted to create more buckets than allowed.", true, "")]
        [InlineData("10.0.40.1", false, "Request failed: 500 InternalServerError", false, "Failed to run AWS pre-upgrade validations.")]
        [InlineData("10.0.40.1", false, "The subnet has no route to the internet", false, "The subnet has no route to the internet")]
        public void AwsPreUpgradeValidator_ExcusesOnlyS3BucketLimits(string zenritoVersion, bool? success, string output, bool valid, string message)
        {
            var zenrito = Fake<IZenritoRemoteAccessor>.With(
                ("GetZvmServiceVersion", _ => Version.Parse(zenritoVersion)),
                ("RunAwsPreUpgradeValidations", _ => (success ?? throw new InvalidOperationException("must not run"), output)));

            ValidationResult result = new AwsPreUpgradeValidator(zenrito).Validate();

            Assert.Equal(valid, result.IsValid);
            // With an empty expected message, StartsWith accepts any error text, so valid cases
            // check only IsValid.
            Assert.StartsWith(message, result.ErrorMessage);
        }

        [Theory]
        [InlineData("SqlServer", "10.0.50.12", "Z10U5", "")]
        [InlineData("LocalDB", "10.0.50.12", "Z10U5P1", PostMigrationDbValidator.DataMismatchMessage)]
        [InlineData("LocalDB", "10.0.50.13", "Z10U5", PostMigrationDbValidator.DataMismatchMessage)]
        public void PostMigrationDbValidator_ComparesTheMigratedVersionAndBranch(string provider, string version, string branch, string message)
        {
            var zvm = Fake<IZvmLocalAccessor>.With(("ReadStoragePropertiesXml", _ => StorageProperties(provider)));
            // The migrated database answers only when asked the way its provider needs.
            var zenrito = Fake<IZenritoRemoteAccessor>.With(("GetVersionInformationFromZvmDatabase",
                args => (bool)args[0] == (provider == "SqlServer") ? (Version.Parse(version), branch) : throw new IOException("wrong database")));

            ValidationResult result = new PostMigrationDbValidator(zenrito, zvm, (new Version(10, 0, 50, 12), "Z10U5")).Validate();

            Assert.Equal(message == "", result.IsValid);
            // This is an exact comparison, so a passing result must carry an empty ErrorMessage,
            // not null.
            Assert.Equal(message, result.ErrorMessage);
        }
    }
}
