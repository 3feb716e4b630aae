/*
 * Confirms that each stored peer site still presents the public key recorded for it, by fetching
 * the key from the site's host and port and comparing the bytes. The first unreachable site or
 * mismatched key fails the whole check with one shared message, and an empty list passes.
 */
using NLog;
using ObriRo.Accessors;

namespace ObriRo.Validators;

public class PeerSiteConnectivityValidator : IValidator
{
    #region Fields

    public const string ValidationFailedMessage =
        "Migration failed. Unable to establish communication with at least one peer site.";

    private readonly IZenritoRemoteAccessor m_zenritoRemoteAccessor;
    private readonly List<PeerSite> m_peerSites;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    #endregion

    #region Ctor

    public PeerSiteConnectivityValidator(
        List<PeerSite> peerSites,
        IZenritoRemoteAccessor zenritoRemoteAccessor)
    {
        m_zenritoRemoteAccessor = zenritoRemoteAccessor;
        m_peerSites = peerSites;
    }

    #endregion

    #region Public methods

    public ValidationResult Validate()
    {
        foreach (var peerSite in m_peerSites)
        {
            byte[] peerSitePublicKey;
            try
            {
                // The port must be set, which PeerSitePropertiesValidator requires; a null port
                // makes .Value throw inside this try, and that is reported as a connection
                // failure.
                peerSitePublicKey =
                    m_zenritoRemoteAccessor.GetPeerSitePublicKey(peerSite.SiteHostName,
                        peerSite.ConnectionPort!.Value);
            }
            catch (Exception e)
            {
                s_logger.Error(e,
                    $"Failed to get public key for host address {peerSite.SiteHostName} and port {peerSite.ConnectionPort}");
                return new ValidationResult(false, ValidationFailedMessage);
            }

            // The comparison runs byte by byte, so a key of different length or with any differing
            // byte fails.
            if (!peerSitePublicKey.SequenceEqual(peerSite.PublicKey))
            {
                s_logger.Info(
                    $"Peer site validation failed, host address: {peerSite.SiteHostName} and port {peerSite.ConnectionPort}");
                return new ValidationResult(false, ValidationFailedMessage);
            }
        }

        s_logger.Info("Peer site validation succeeded");
        return new ValidationResult(true);
    }

    #endregion
}
