/*
 * Finds the peer sites from the local database that answer over HTTPS with the public key stored
 * for them. The sites are loaded through the database accessor and probed one at a time. Each
 * probe's certificate callback compares keys and then rejects the handshake. The result therefore
 * comes from a flag set in the callback, not from the response.
 */
using NLog;
using ObriRo.Exceptions;

namespace ObriRo.Accessors;

public class ZvmPeerSitesConnector
{
   /// <summary>
   /// Per-probe timeout; probes run sequentially, so three silent sites can take about 30 seconds
   /// in total.
   /// </summary>
   private const int c_requestTimeoutInSeconds = 10;

   private readonly ZvmLocalAccessor m_zvmLocalAccessor;

   public ZvmPeerSitesConnector(ZvmLocalAccessor zvmLocalAccessor)
   {
      m_zvmLocalAccessor = zvmLocalAccessor;
   }

   public List<PeerSite> GetConnectablePeerSites()
   {
      s_logger.Info("GetConnectablePeerSites called");

      // ToList forces every probe to run here, before the log line.
      List<PeerSite> connectablePeerSites = GetPeerSites().Where(IsPeerSiteConnectable).ToList();
      s_logger.Info("Connected peer sites before migration: " + string.Join(',', connectablePeerSites.Select(x => x.SiteIdentifier)));

      return connectablePeerSites;
   }

   private List<PeerSite> GetPeerSites()
   {
      List<PeerSite> peerSites = new List<PeerSite>();
      IDbAccessor dbAccessor = m_zvmLocalAccessor.GetDatabaseAccessor();

      try
      {
         peerSites = dbAccessor.GetPeerSites();
      }
      catch (Exception ex)
      {
         string errorMessage = "Unable to get peer sites from the database";
         s_logger.Error(ex, errorMessage);

         // Callers get only the message; the underlying exception appears only in the log.
         throw new DatabaseQueryException(errorMessage);
      }

      // An empty result is returned as is, giving an empty connectable list.
      if (!peerSites.Any())
      {
         s_logger.Info("No peer sites in the database");
      }

      return peerSites;
   }

   private bool IsPeerSiteConnectable(PeerSite peerSite)
   {
      s_logger.Info($"IsPeerSiteConnectable called for the peer site {peerSite.SiteIdentifier} with host address {peerSite.SiteHostName} and port {peerSite.ConnectionPort}");

      bool isConnectable = false;
      HttpClientHandler handler = new HttpClientHandler();
      // Writes isConnectable through the closure, the only way the key check leaves the request.
      handler.ServerCertificateCustomValidationCallback = (httpRequestMessage, cert, cetChain, policyErrors) =>
      {
         if (cert == null)
         {
            s_logger.Error($"Server certificate is null for host address {peerSite.SiteHostName} and port {peerSite.ConnectionPort}");
            return false;
         }

         isConnectable = peerSite.PublicKey.SequenceEqual(cert.GetPublicKey());
         string isEqualLog = isConnectable ? string.Empty : " not";
         s_logger.Info($"The public key received from the host address {peerSite.SiteHostName} and port {peerSite.ConnectionPort} is{isEqualLog} equal to the public key from the database");
         // Returning false aborts the handshake even on a match, so GetAsync throws.
         return false;
      };

      try
      {
         using HttpClient httpClient = new HttpClient(handler);
         httpClient.Timeout = TimeSpan.FromSeconds(c_requestTimeoutInSeconds);
         using HttpResponseMessage response = httpClient.GetAsync($"https://{peerSite.SiteHostName}:{peerSite.ConnectionPort}/").GetAwaiter().GetResult();
      }
      catch (Exception ex)
      {
         // Example: keys match, callback returns false, GetAsync throws, this block is skipped,
         // and the method returns true.
         if (!isConnectable)
         {
            s_logger.Error(ex, $"Failed to connect to the peer site {peerSite.SiteIdentifier} with host address {peerSite.SiteHostName} and port {peerSite.ConnectionPort}");
            return false;
         }
      }

      s_logger.Info($"Successfully connected to the peer site {peerSite.SiteIdentifier} with host address {peerSite.SiteHostName} and port {peerSite.ConnectionPort}");
      return isConnectable;
   }

   private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
}
