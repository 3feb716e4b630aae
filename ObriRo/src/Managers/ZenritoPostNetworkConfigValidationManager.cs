/*
 * Assembles the connectivity checks run after the network change and passes them to the base
 * class's RunValidators. A vCenter validator is included only on the VCenter platform without its
 * skip tweak, and a peer validator only when peer validation is not skipped. The error message
 * from RunValidators comes back through the out parameter.
 */
using System.Collections.Generic;
using ObriRo.Accessors;
using ObriRo.Validators;

namespace ObriRo.Managers
{
    internal class ZenritoPostNetworkConfigValidationManager : ValidationManagerBase
    {
        private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;
        private readonly List<PeerSite> m_peerSites;
        private readonly VCenterConnectionSettings? m_vCenterConnectionSettings;

        public ZenritoPostNetworkConfigValidationManager(
            List<PeerSite> peerSites,
            VCenterConnectionSettings? vCenterConnectionSettings,
            IZenritoRemoteAccessor zenritoRemoteAccessor)
        {
            m_zenritoRemoteAccessor = zenritoRemoteAccessor;
            m_peerSites = peerSites;
            m_vCenterConnectionSettings = vCenterConnectionSettings;
        }

        public override bool Validate(out string errorMessage)
        {
            var validators = new List<IValidator>();

            // This matches the condition under which Migrate reads the vCenter settings, so the
            // settings passed here were read whenever this validator is added. With both tweaks
            // set, an empty list is run.
            if (MigrationSettings.HypervisorPlatformType == PlatformType.VCenter &&
                !Tweaks.SkipVCenterConnectivityValidation)
            {
                validators.Add(new VCenterConnectivityValidator(m_vCenterConnectionSettings, m_zenritoRemoteAccessor));
            }

            if (!Tweaks.SkipPeerConnectivityValidation)
            {
                validators.Add(new PeerSiteConnectivityValidator(m_peerSites, m_zenritoRemoteAccessor));
            }

            return RunValidators(validators, out errorMessage);
        }
    }
}
