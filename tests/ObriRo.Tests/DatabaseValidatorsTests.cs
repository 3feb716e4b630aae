using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using ObriRo.Accessors;
using ObriRo.Common;
using ObriRo.Exceptions;
using ObriRo.Validators;
using ObriRo.Validators.UpgradeValidations;
using Xunit;

namespace ObriRo.Tests
{
    /// <summary>
    /// Validators reading the source ZVM's database through the core's DbAccessor, from the SQL Server stand-in.
    /// </summary>
    public class DatabaseValidatorsTests
    {
        /// <summary>
        /// The tests fill only the columns a case needs by naming them in each INSERT, so the other
        /// columns stay null.
        /// </summary>
        private const string c_peerSites = @"CREATE TABLE [PeerSiteStorageObject] ([SiteIdentifierSiteGuid] uniqueidentifier,
    [ConnectionParametersHostname] nvarchar(255), [PeerCredentialsPublicKey] varbinary(max), [ConnectionParametersPort] int,
    [SiteConfigurationSiteManagementDetailsSiteName] nvarchar(255), [SiteConfigurationSiteManagementDetailsLocation] nvarchar(255),
    [SiteConfigurationSiteVersionInfoIxdavanVersionMajor] int, [SiteConfigurationSiteVersionInfoIxdavanVersionMinor] int,
    [SiteConfigurationSiteVersionInfoIxdavanVersionUpdate] int, [SiteConfigurationSiteVersionInfoMinimalVraVersionsVraBinVersion] bigint,
    [LicenseType] nvarchar(50));
";
        /// <summary>
        /// The INSERTs give the four values in column order: site guid, public cloud type,
        /// hypervisor type and external IP.
        /// </summary>
        private const string c_siteConfiguration = @"CREATE TABLE [SiteConfigurationStorageObject] ([CurrentSiteConfigurationSiteIdentifierSiteGuid] uniqueidentifier,
    [CurrentSiteConfigurationSiteTypeInfoSitePublicCloudType] nvarchar(50), [CurrentSiteConfigurationSiteTypeInfoSiteHypervisorType] nvarchar(50),
    [CurrentSiteConfigurationSiteManagementDetailsExternalIp] nvarchar(50));
";
        /// <summary>
        /// Used as the peer's guid in the peer properties test, where the expected message is
        /// formatted with it. It is also the local site's guid in the license test.
        /// </summary>
        private const string c_peerGuid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

        private static IZvmLocalAccessor LocalZvm(IDbAccessor database)
        {
            return Fake<IZvmLocalAccessor>.With(("GetDatabaseAccessor", _ => database), ("IsLocalDb", _ => false),
                ("GetZvmVersionInformation", _ => (new Version(10, 0, 50, 12), "Z10U5")));
        }

        /// <summary>
        /// The public cloud type wins, so Azure beside VCenter gives Azure. Lowercase vcenter is
        /// not taken as VCenter and gives the unsupported exception. An empty table gives the
        /// unknown exception.
        /// </summary>
        [Theory]
        [InlineData("None", "VCenter", "VCenter")]
        [InlineData("Azure", "VCenter", "Azure")]
        [InlineData("None", "vcenter", nameof(UnsupportedHypervisorPlatformException))]
        [InlineData(null, null, nameof(UnknownHypervisorPlatformException))]
        public void GetHypervisorPlatformType_MapsTheStoredTypes(string publicCloudType, string hypervisorType, string expected)
        {
            // A null cloud type inserts no row, so the table stays empty.
            string row = publicCloudType == null ? "" : $"INSERT INTO [SiteConfigurationStorageObject] VALUES (NULL, N'{publicCloudType}', N'{hypervisorType}', NULL);";
            using var database = new StandInDatabase(c_siteConfiguration + row);

            string actual;
            try
            {
                actual = database.Accessor.GetHypervisorPlatformType().ToString();
            }
            catch (Exception exception) when (exception is UnsupportedHypervisorPlatformException or UnknownHypervisorPlatformException)
            {
                // Using the exception's type name as the result lets one theory compare returned
                // platforms and thrown exceptions alike.
                actual = exception.GetType().Name;
            }

            Assert.Equal(expected, actual);
        }

        [Theory]
        [InlineData("10.0.0.5", true)]
        [InlineData("10.0.0.50", false)]
        public void PublicCloudZenritoIpAddressValidator_RequiresTheZvmAddressOnTheZenrito(string zenritoHost, bool valid)
        {
            using var database = new StandInDatabase(c_siteConfiguration + "INSERT INTO [SiteConfigurationStorageObject] VALUES (NULL, N'Azure', N'None', N'10.0.0.5');");

            ValidationResult result = new PublicCloudZenritoIpAddressValidator(LocalZvm(database.Accessor), zenritoHost).Validate();

            Assert.Equal(valid, result.IsValid);
            // Contains with an empty string holds for any message, so the valid case effectively
            // checks only IsValid.
            Assert.Contains(valid ? "" : "you must execute the NIC reassignment script", result.ErrorMessage);
        }

        [Fact]
        public void PublicCloudZcaPrimaryNicDetachedValidator_PassesAnInterfaceWithoutIPv4()
        {
            using var database = new StandInDatabase(c_siteConfiguration + "INSERT INTO [SiteConfigurationStorageObject] VALUES (NULL, N'Azure', N'None', N'10.0.0.5');");

            ValidationResult result = new PublicCloudZcaPrimaryNicDetachedValidator(LocalZvm(database.Accessor), new List<NetworkInterface> { new InterfaceWithoutIPv4() }).Validate();

            Assert.True(result.IsValid);
        }

        /// <summary>
        /// Only peers at 9.5 are rejected, whatever the update: 9.5.20 and 9.5.0 fail, while
        /// 9.4.99, 9.6.0 and 10.0.0 pass. The failing names are expected joined with a comma, in
        /// the order inserted.
        /// </summary>
        [Theory]
        [InlineData("N'site-a':9.5.20 N'site-b':9.6.0 N'site-c':9.5.0", "site-a, site-c")]
        [InlineData("N'site-a':9.4.99 N'site-b':10.0.0", "")]
        // A peer without a site name is named N/A.
        [InlineData("NULL:9.5.20", "N/A")]
        public void PeerZvmVersionValidator_RejectsPeersAt95(string peers, string incompatibleSites)
        {
            // Each peer such as N'site-a':9.5.20 becomes the values N'site-a',9,5,20 for the name,
            // major, minor and update columns.
            string rows = string.Concat(peers.Split(' ').Select(peer =>
                $"INSERT INTO [PeerSiteStorageObject] ([SiteConfigurationSiteManagementDetailsSiteName], [SiteConfigurationSiteVersionInfoIxdavanVersionMajor], " +
                $"[SiteConfigurationSiteVersionInfoIxdavanVersionMinor], [SiteConfigurationSiteVersionInfoIxdavanVersionUpdate]) VALUES ({peer.Replace(':', ',').Replace('.', ',')});"));
            using var database = new StandInDatabase(c_peerSites + rows);
            // This is a static setting, so it stays set for later tests. With this version the
            // expected message names 10.0 U5.
            MigrationSettings.LinuxZvmServiceVersion = new Version(10, 0, 50, 100);

            ValidationResult result = new PeerZvmVersionUpgradeCompatibilityValidator(database.Accessor).Validate();

            Assert.Equal(incompatibleSites == "", result.IsValid);
            Assert.Equal(incompatibleSites == "" ? "" : $"The following peer sites run a ZVM version that is not compatible with Ixdavan version 10.0 U5: {incompatibleSites}. Upgrade these peer sites before the migration.",
                result.ErrorMessage);
        }

        [Fact]
        public void PeerZvmVersionValidator_FailsWhenThePeersCannotBeRead()
        {
            // Without the peer table the read fails, and the validator returns a failed result
            // rather than throwing.
            using var database = new StandInDatabase("CREATE TABLE [Unrelated] ([Id] int);");

            ValidationResult result = new PeerZvmVersionUpgradeCompatibilityValidator(database.Accessor).Validate();

            Assert.Equal("Validation Failed - Failed to retrieve peer data from the database", result.ErrorMessage);
        }

        /// <summary>
        /// With no VRAs anywhere the check passes. One local VRA at Knobcreek - 1 fails it even
        /// beside a Lagavulin one. A peer whose minimal VRA version is Jameson fails it too.
        /// </summary>
        [Theory]
        [InlineData(new long[0], new long[0], true)]
        [InlineData(new[] { VraVersionsConsts.VraBinVersion_Knobcreek }, new[] { VraVersionsConsts.VraBinVersion_Lagavulin }, true)]
        [InlineData(new[] { VraVersionsConsts.VraBinVersion_Lagavulin, VraVersionsConsts.VraBinVersion_Knobcreek - 1 }, new long[0], false)]
        [InlineData(new[] { VraVersionsConsts.VraBinVersion_Lagavulin }, new[] { VraVersionsConsts.VraBinVersion_Jameson }, false)]
        public void VraVersionValidator_RequiresTheOldestCompatibleVraEverywhere(long[] localVras, long[] peerVras, bool valid)
        {
            // Local VRA versions go to the VRA info table, and each peer's minimal VRA version
            // goes to its own peer row named peer.
            string rows = string.Concat(localVras.Select(v => $"INSERT INTO [VraInfoStorageObject] VALUES ({v});")) +
                string.Concat(peerVras.Select(v => $"INSERT INTO [PeerSiteStorageObject] ([SiteConfigurationSiteManagementDetailsSiteName], " +
                    $"[SiteConfigurationSiteVersionInfoMinimalVraVersionsVraBinVersion]) VALUES (N'peer', {v});"));
            using var database = new StandInDatabase(c_peerSites + "CREATE TABLE [VraInfoStorageObject] ([TrackingInfoVraVersionsVraBinVersion] bigint);" + rows);

            ValidationResult result = new VraVersionUpgradeCompatibilityValidator(database.Accessor).Validate();

            Assert.Equal(valid, result.IsValid);
            Assert.Equal(valid ? "" : VraVersionUpgradeCompatibilityValidator.VraVersionIncompatibleError, result.ErrorMessage);
        }

        /// <summary>
        /// An IP address sets neither flag, peer.example.local counts as a DNS name, and 1234 as a
        /// DNS name that is not fully qualified. A missing port or a missing host name fails with
        /// the matching message.
        /// </summary>
        [Theory]
        [InlineData("N'10.0.0.7'", "9081", "", false, false)]
        [InlineData("N'peer.example.local'", "9081", "", true, false)]
        [InlineData("N'1234'", "9081", "", true, true)]
        [InlineData("N'10.0.0.7'", "NULL", PeerSitePropertiesValidator.MissingPortMessage, false, false)]
        [InlineData("NULL", "9081", PeerSitePropertiesValidator.MissingHostNameMessage, false, false)]
        public void PeerSitePropertiesValidator_RequiresAddressAndPortOfEveryPeer(string hostname, string port, string message, bool usesDnsName, bool notFullyQualified)
        {
            using var database = new StandInDatabase(c_peerSites + "INSERT INTO [PeerSiteStorageObject] ([SiteIdentifierSiteGuid], [ConnectionParametersHostname], " +
                $"[PeerCredentialsPublicKey], [ConnectionParametersPort]) VALUES ('{c_peerGuid}', {hostname}, N'public key', {port});");
            var validator = new PeerSitePropertiesValidator(LocalZvm(database.Accessor));

            ValidationResult result = validator.Validate();

            Assert.Equal(message == "", result.IsValid);
            // string.Format puts the peer guid into any placeholder in the message, and an empty
            // message stays empty.
            Assert.Equal(string.Format(message, c_peerGuid), result.ErrorMessage);
            Assert.Equal(usesDnsName, validator.HasPeerSiteUsingDnsName);
            Assert.Equal(notFullyQualified, validator.HasPeerSiteUsingHostnameWhichIsNotFullyQualified);
        }

        /// <summary>
        /// The dashed key fails at Base32 conversion. The longer key gets past conversion and fails
        /// on its length.
        /// </summary>
        [Theory]
        [InlineData("QAZ2-WSX3", "Invalid license key. Converting from Base32 failed")]
        [InlineData("QQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQQ", "Invalid license key. Wrong key length")]
        public void LicenseDecoder_RefusesABadKey(string licenseKey, string message)
        {
            var exception = Assert.Throws<InvalidLicenseKeyException>(() => new LicenseDecoder().DecodeLicense(licenseKey));

            Assert.Equal(message, exception.Message);
        }

        [Fact]
        public void LicenseValidator_FailsOnTheStoredKeyTheDecoderRefuses()
        {
            // The site configuration row gives the local site a guid. The stored key is one the
            // decoder refuses, so the validator gives its general failure message.
            using var database = new StandInDatabase(c_peerSites + c_siteConfiguration +
                "CREATE TABLE [LicenseStorageObject] ([KeyKey] nvarchar(255)); INSERT INTO [LicenseStorageObject] VALUES (N'QAZ2WSX3EDC4');" +
                $"INSERT INTO [SiteConfigurationStorageObject] VALUES ('{c_peerGuid}', N'None', N'VCenter', NULL);");

            ValidationResult result = new LicenseValidator(LocalZvm(database.Accessor), new LicenseDecoder()).Validate();

            Assert.Equal(LicenseValidator.ValidationFailedMessage, result.ErrorMessage);
        }
    }
}
