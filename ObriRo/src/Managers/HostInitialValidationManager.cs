/*
 * Runs the initial host checks before a migration and, if they all pass, records the ZVM host's
 * network settings for later steps. Validate collects the active network interfaces once and
 * builds a list of validators used on every platform. It then adds platform-specific checks and an
 * optional disk-space check, and hands the list to RunValidators. Only on success does it read the
 * configuration of the first active interface and write it to this object's properties and to
 * MigrationSettings, together with the peer-site flags gathered by the peer-site validator.
 * KubernetesIPAddressRangeCompatibilityValidator later reads the IP address and subnet mask from
 * MigrationSettings.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using ObriRo.Accessors;
using ObriRo.Helpers;
using ObriRo.Validators;

namespace ObriRo.Managers
{
    public class HostInitialValidationManager : ValidationManagerBase
    {
        /// <summary>
        /// Set only by a successful Validate call; until then these properties hold null.
        /// </summary>
        public IPAddress IpAddressAssociatedWithZvm { get; private set; }
        public IPAddress SubnetMaskAssociatedWithZvm { get; private set; }
        public IPAddress GatewayAssociatedWithZvm { get; private set; }
        public IPAddress[] DnsServersAssociatedWithZvm { get; private set; }

        public override bool Validate(out string errorMessage)
        {
            List<NetworkInterface> activeNetworkInterfaces = NetworkInterfaceHelper.GetActiveNetworkInterfaces();
            var zvmAccessor = new ZvmLocalAccessor();

            // Kept in its own variable because its HasPeerSiteUsingDnsName and
            // HasPeerSiteUsingHostnameWhichIsNotFullyQualified results are copied into
            // MigrationSettings after the validators have run.
            var peerSitePropertiesValidator = new PeerSitePropertiesValidator(zvmAccessor);
            var validators = new List<IValidator>
            {
                new AdministratorRoleValidator(),
                new ZvmVersionValidator(zvmAccessor),
                new LicenseValidator(zvmAccessor, new LicenseDecoder()),
                new PlatformTypeValidator(MigrationSettings.HypervisorPlatformType),
                new ZvmServicesRunningValidator(),
                peerSitePropertiesValidator,
                new ZvmServicesPortValidator(zvmAccessor)
            };

            switch (MigrationSettings.HypervisorPlatformType)
            {
                case PlatformType.VCenter:
                    validators.Add(new VCenterSettingsValidator(zvmAccessor));
                    validators.Add(new SingleIpAddressValidator(activeNetworkInterfaces));
                    // The interface-specific checks look only at the first active interface, which
                    // is also the one whose configuration is stored below; with an empty list they
                    // are not added.
                    if (activeNetworkInterfaces.Count > 0)
                    {
                        validators.Add(new StaticIpAddressValidator(activeNetworkInterfaces[0]));
                        validators.Add(new DefaultGatewayExistenceValidator(activeNetworkInterfaces[0]));
                    }
                    break;
                case PlatformType.Azure:
                case PlatformType.AWS:
                    validators.Add(new PublicCloudZcaPrimaryNicDetachedValidator(zvmAccessor, activeNetworkInterfaces));
                    break;
            }

            if (!Tweaks.SkipDiskSpaceValidation)
            {
                validators.Add(new FreeDiskSpaceValidator(zvmAccessor, new FreeDiskSpaceChecker()));
            }

            // On failure, errorMessage carries the message from RunValidators, and none of the
            // properties or settings below are written.
            if (!RunValidators(validators, out errorMessage)) return false;

            (IPAddress ipAddressAssociatedWithZvm, IPAddress subnetMaskAssociatedWithZvm, IPAddress gatewayAssociatedWithZvm, IPAddress[] dnsServersAssociatedWithZvm) =
                NetworkInterfaceHelper.GetNetworkConfigurationForInterface(activeNetworkInterfaces[0]);

            IpAddressAssociatedWithZvm = ipAddressAssociatedWithZvm;
            SubnetMaskAssociatedWithZvm = subnetMaskAssociatedWithZvm;
            GatewayAssociatedWithZvm = gatewayAssociatedWithZvm;
            DnsServersAssociatedWithZvm = dnsServersAssociatedWithZvm;

            MigrationSettings.IpAddressAssociatedWithZvm = IpAddressAssociatedWithZvm;
            MigrationSettings.SubnetMaskAssociatedWithZvm = SubnetMaskAssociatedWithZvm;
            MigrationSettings.HasPeerSiteUsingDnsName = peerSitePropertiesValidator.HasPeerSiteUsingDnsName;
            MigrationSettings.ReplacePeerSiteDnsNameWithIPAddress = peerSitePropertiesValidator.HasPeerSiteUsingHostnameWhichIsNotFullyQualified;
            return true;
        }
    }
}
