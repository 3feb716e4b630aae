/*
 * Describes a peer site by identifier, host name, public key bytes and a nullable connection port.
 */
using System;

namespace ObriRo.Accessors
{
    public class PeerSite
    {
        public Guid SiteIdentifier { get; set; }
        public string SiteHostName { get; set; }
        public byte[] PublicKey { get; set; }
        public int? ConnectionPort { get; set; }
    }
}
