/*
 * Loads peer sites from the ZVM database and checks that each has a public key, a host name and a
 * port, failing on the first missing field with that site's identifier. While checking, it records
 * in two properties whether any host name is not an IPv4 address, and whether any is neither IPv4
 * nor dotted. Having no peer sites passes; database connection errors get their own message, and
 * other exceptions are logged as a generic failure.
 */
using NLog;
using ObriRo.Accessors;
using ObriRo.Exceptions;
using ObriRo.Utilities;

namespace ObriRo.Validators;

public class PeerSitePropertiesValidator : IValidator
{
    #region Fields

    public const string ValidationFailedMessage = "Failed to get peer sites from the database.";
    public const string MissingPublicKeyMessage = "Failed to get peer sites from the database. Missing public key for peer site {0}";
    public const string MissingHostNameMessage = "Failed to get peer sites from the database. Missing host name for peer site {0}";
    public const string MissingPortMessage = "Failed to get peer sites from the database. Missing port for peer site {0}";
    public const string UnableDbCommunicationMessage = "Unable to establish communication with the database";
    private readonly IZvmLocalAccessor m_zvmLocalAccessor;
    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set to true when any site's host name is rejected by IPAddressParser, and never reset, so
    /// values from an earlier Validate call persist and sites checked before a failing one still
    /// set it.
    /// </summary>
    public bool HasPeerSiteUsingDnsName { get; private set; }
    /// <summary>
    /// Example: a host name that IPAddressParser rejects, such as "zvm.example.local", sets only
    /// the DNS-name flag, while one without a dot, such as "zvm01", sets both flags.
    /// </summary>
    public bool HasPeerSiteUsingHostnameWhichIsNotFullyQualified { get; private set; }

    #endregion

    #region Ctor

    public PeerSitePropertiesValidator(IZvmLocalAccessor zvmLocalAccessor)
    {
        m_zvmLocalAccessor = zvmLocalAccessor;
    }

    #endregion

    #region Public methods

    public ValidationResult Validate()
    {
        try
        {
            var peerSites = m_zvmLocalAccessor.GetDatabaseAccessor().GetPeerSites();
            if (peerSites.Any())
            {
                return Validate(peerSites);
            }

            s_logger.Info("No peer sites in the database");
            return new ValidationResult(true);
        }
        catch (DatabaseConnectionException)
        {
            return new ValidationResult(false, UnableDbCommunicationMessage);
        }
        catch (Exception e)
        {
            s_logger.Error(e, ValidationFailedMessage);
            return new ValidationResult(false, ValidationFailedMessage);
        }
    }

    #endregion

    #region Private methods

    private ValidationResult Validate(List<PeerSite> peerSites)
    {
        foreach (var peerSite in peerSites)
        {
            // Checks run in the order public key, host name, port, so a site missing several
            // fields reports only the first.
            if (peerSite.PublicKey == null)
            {
                var errorMessage = string.Format(MissingPublicKeyMessage, peerSite.SiteIdentifier);
                s_logger.Error(errorMessage);
                return new ValidationResult(false, errorMessage);
            }
            if(peerSite.SiteHostName == null)
            {
                var errorMessage = string.Format(MissingHostNameMessage, peerSite.SiteIdentifier);
                s_logger.Error(errorMessage);
                return new ValidationResult(false, errorMessage);
            }
            if(!peerSite.ConnectionPort.HasValue)
            {
                var errorMessage = string.Format(MissingPortMessage, peerSite.SiteIdentifier);
                s_logger.Error(errorMessage);
                return new ValidationResult(false, errorMessage);
            }
            if (!IsHostNameAnIPv4Address(peerSite.SiteHostName))
            {
                HasPeerSiteUsingDnsName = true;
            }
            if (!IsHostNameAnIPv4AddressOrFullyQualifiedDomainName(peerSite.SiteHostName))
            {
                s_logger.Info(peerSite.SiteHostName + " is not a fully qualified domain name");
                HasPeerSiteUsingHostnameWhichIsNotFullyQualified = true;
            }
        }

        s_logger.Info("Peer sites properties validation succeeded");
        return new ValidationResult(true);
    }

    private static bool IsHostNameAnIPv4Address(string hostName)
    {
        return IPAddressParser.TryParse(hostName) != null;
    }

    private static bool IsHostNameAnIPv4AddressOrFullyQualifiedDomainName(string hostName)
    {
        if (IsHostNameAnIPv4Address(hostName))
        {
            return true;
        }
        else
        {
            // Any dot counts, so "a.b" passes as fully qualified while "server" does not.
            bool isFullyQualifiedDomainName = hostName.Contains(".");
            return isFullyQualifiedDomainName;
        }
    }

    #endregion
}
