/*
 * Validate either skips on a tweak or asks GetNonCompatiblePeerZvms for the peers whose ZVM
 * version matches 9.5, then turns that list into a ValidationResult. If the database lookup
 * throws, the result is a failure with a fixed message and the details go only to the log. A
 * non-empty list fails with a message naming those peers, and an empty list passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using ObriRo.Accessors;
using ObriRo.Helpers;
using ObriRo.Resources;

namespace ObriRo.Validators.UpgradeValidations
{
    /// <summary>
    /// Fails if any peer site runs a ZVM at major.minor 9.5.
    /// </summary>
    public class PeerZvmVersionUpgradeCompatibilityValidator : IValidator
    {
        private static NLog.Logger s_logger = LogManager.GetCurrentClassLogger();
        private IDbAccessor m_dbAccessor;

        public PeerZvmVersionUpgradeCompatibilityValidator(IDbAccessor dbAccessor)
        {
            m_dbAccessor = dbAccessor;
        }

        public ValidationResult Validate()
        {
            if (Tweaks.SkipPeerZvmVersionUpgradeCompatibilityValidator)
            {
                s_logger.Info("Skip Peer ZVM version compatibility validation");
                return new ValidationResult(true);
            }

            s_logger.Info("Starting peer zvm compatibility upgrade Validation");

            List<string> nonCompatibleVersionPeerZvms;
            // Only the lookup is inside the try. An exception thrown while building the failure
            // message below goes to the caller.
            try
            {
                nonCompatibleVersionPeerZvms = GetNonCompatiblePeerZvms();
            }
            catch (Exception ex)
            {
                s_logger.Error(ex, "Had Exception - PeerZvmVersionUpgradeCompatibilityValidator");
                return new ValidationResult(false, "Validation Failed - Failed to retrieve peer data from the database");
            }

            // An empty list passes, and that includes a site that has no peers at all.
            if (nonCompatibleVersionPeerZvms.Any())
            {
                // For example, peers A and B give "A, B", which is used in both the log and the
                // user message.
                var stringSeparatedByComma = string.Join(", ", nonCompatibleVersionPeerZvms);
                s_logger.Error($"Validation Failed - VerifyPeerSitesCompatible. Non Compatible Peer Zvms: {stringSeparatedByComma}");
                // {0} is the target Linux ZVM version in external form; {1} is the list of peer
                // IPs separated by commas.
                return new ValidationResult(false, string.Format(UpgradeValidationMessages.ListOfNotCompatiblePeerZvmsMessage, VersionFormatter.GetExternalVersionString(MigrationSettings.LinuxZvmServiceVersion), stringSeparatedByComma));
            }

            s_logger.Info("All peer zvms are compatible");
            return new ValidationResult(true);
        }

        private List<string> GetNonCompatiblePeerZvms()
        {
            // The peer list is read once. A null result makes the Where call throw, and Validate
            // reports that as the retrieval failure.
            var peerZvmVersions = m_dbAccessor.GetPeerZvmVersions();
            // Build and revision are ignored, so 9.5.x.y matches and 9.6 or 9.4 does not. Peers
            // are reported by IP.
            return peerZvmVersions.Where(peer => VersionComparer.CompareVersionIgnoreRevisionAndBuild(peer.Version, new Version(9, 5)) == 0).Select(peer => peer.SiteName).ToList();
        }
    }
}
