namespace ObriRo.UI.Models;

/// <summary>
/// Network settings of a machine as text. Gateway may be null; DnsServers is null when there are
/// none.
/// </summary>
internal class NetworkDetails
{
    public string Host { get; }

    public string SubnetMask { get; }

    public string Gateway { get; }

    public string[] DnsServers { get; }

    public NetworkDetails(string host, string subnetMask, string gateway, string[] dnsServers)
    {
        Host = host;
        SubnetMask = subnetMask;
        Gateway = gateway;
        DnsServers = dnsServers;
    }

    public override string ToString()
    {
        return $"Host: {Host}, SubnetMask: {SubnetMask}, Gateway: {Gateway}, " +
               $"DnsServers: {(DnsServers == null ? string.Empty : string.Join(",", DnsServers))}";
    }
}
