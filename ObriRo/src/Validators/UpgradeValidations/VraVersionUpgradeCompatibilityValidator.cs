/*
 * Blocks the migration when any VRA recorded in the database, on a peer site or locally, is older
 * than VraVersionsConsts.VraBinVersion_OldestCompatible. Peers are checked first, collecting every
 * site with an old VRA; local VRAs are checked next and stop at the first old one.
 * VerifyVraCompatible reports problems by throwing. Validate catches every exception, including
 * database errors, and returns the fixed VraVersionIncompatibleError, so the site names appear
 * only in the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ObriRo.Accessors;
using ObriRo.Common;
using ObriRo.Resources;

namespace ObriRo.Validators.UpgradeValidations
{
    public class VraVersionUpgradeCompatibilityValidator : IValidator
    {
        /// <summary>
        /// Public constant returned for every failure of this validator, whatever its cause.
        /// </summary>
        public const string VraVersionIncompatibleError = "The target Ixdavan VRA version is not compatible with the existing Ixdavan VRA version. The migration cannot continue. See the document: Upgrading Your Ixdavan Environment.";
        private static NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
        private IDbAccessor m_dbAccessor;

        public VraVersionUpgradeCompatibilityValidator(IDbAccessor dbAccessor)
        {
            m_dbAccessor = dbAccessor;
        }

        public ValidationResult Validate()
        {
            if (Tweaks.SkipVraCompatibilityValidation)
            {
                s_logger.Info("Skip VRA version compatibility validation");
                return new ValidationResult(true);
            }

            try
            {
                VerifyVraCompatible();
                s_logger.Info(UpgradeValidationMessages.VrasAreCompatibleMessage);
                return new ValidationResult(true);
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Validation Failed - VerifyVraCompatible");
                return new ValidationResult(false, VraVersionIncompatibleError);

            }
        }

        private void VerifyVraCompatible()
        {
            var incompatibleSiteNames = GetIncompatiblePeerVrasSiteNames();
            if (incompatibleSiteNames.Any())
            {
                // VrasAreNotCompatibleMessage is used as a format string here; for peer sites
                // SiteA and SiteB with old VRAs, it receives "SiteA, SiteB".
                var errorMessage = string.Format(UpgradeValidationMessages.VrasAreNotCompatibleMessage, string.Join(", ", incompatibleSiteNames));
                s_logger.Error(errorMessage);

                throw new Exception(errorMessage);
            }

            if (LocalVraCompatible()) return;

            // In the local case, the same message is used without format arguments.
            s_logger.Error(UpgradeValidationMessages.VrasAreNotCompatibleMessage);

            throw new Exception(UpgradeValidationMessages.VrasAreNotCompatibleMessage);
        }

        private bool LocalVraCompatible()
        {
            var localVraVersions = m_dbAccessor.GetLocalVraVersions();
            // No local VRAs counts as compatible, as the loop below would also conclude.
            if (!localVraVersions.Any()) return true;

            foreach (var vraVersion in localVraVersions)
            {
                var isNotCompatible = vraVersion < VraVersionsConsts.VraBinVersion_OldestCompatible;
                s_logger.Info($"Local VRA version: {vraVersion}, IsNotCompatible: {isNotCompatible}");
                if (isNotCompatible)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each tuple holds the VRA version in Item1 and its site name in Item2. A site with
        /// several old VRAs is added once per VRA, so its name can repeat in the message.
        /// </summary>
        private List<string> GetIncompatiblePeerVrasSiteNames()
        {
            var peersVraVersions = m_dbAccessor.GetPeersVraVersions();
            var incompatiblePeersNames = new List<string>();
            foreach (var peerVraVersion in peersVraVersions)
            {
                var versionNumber = peerVraVersion.Item1;
                var siteName = peerVraVersion.Item2;
                var isNotCompatible = versionNumber < VraVersionsConsts.VraBinVersion_OldestCompatible;
                s_logger.Info($"Peer VRA version: {versionNumber}, SiteName: {siteName}, IsNotCompatible: {isNotCompatible}");

                if (isNotCompatible)
                {
                    incompatiblePeersNames.Add(siteName);
                }
            }

            return incompatiblePeersNames;
        }
    }
}
