using System.Net;
using ObriRo.Accessors;

namespace ObriRo.Managers.Network
{
    /// <summary>
    /// Migration parameters
    /// </summary>
    public record struct NetworkMigrationParameters(
        IPAddress NewWindowsIpAddress,
        IPAddress NewWindowsSubnetMask,
        IPAddress NewWindowsGateway,
        IPAddress NewWindowsDNSServer,
        IPAddress IpAssociatedWithZvm,
        IPAddress SubnetAssociatedWithZvm,
        IPAddress GatewayAssociatedWithZvm,
        IPAddress[] DnsServersAssociatedWithZvm,
        string CurrentLinuxAddress,
        SshCredentialsBase SshCredentials
    );
}
