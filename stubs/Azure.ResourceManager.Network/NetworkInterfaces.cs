// Stand-in for the Azure.ResourceManager.Network package (not served here): only the members ObriRo calls.
// The network interfaces of a resource group are listed with the ARM REST call
// GET {resourceGroupId}/providers/Microsoft.Network/networkInterfaces, sent through the ArmClient's pipeline.
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.Network
{
    public static class NetworkExtensions
    {
        public static NetworkInterfaceCollection GetNetworkInterfaces(this ResourceGroupResource resourceGroupResource)
        {
            return resourceGroupResource.GetCachedClient(client => new NetworkInterfaceCollection(client, resourceGroupResource.Id));
        }
    }

    public class NetworkInterfaceCollection : ArmCollection, IEnumerable<NetworkInterfaceResource>
    {
        private const string c_defaultApiVersion = "2024-05-01";

        internal NetworkInterfaceCollection(ArmClient client, ResourceIdentifier resourceGroupId) : base(client, resourceGroupId)
        {
        }

        public IEnumerator<NetworkInterfaceResource> GetEnumerator()
        {
            TryGetApiVersion(NetworkInterfaceResource.ResourceType, out string apiVersion);
            var uri = new System.Uri(Endpoint, $"{Id}/providers/Microsoft.Network/networkInterfaces?api-version={apiVersion ?? c_defaultApiVersion}");

            while (uri != null)
            {
                using HttpMessage message = Pipeline.CreateMessage();
                message.Request.Method = RequestMethod.Get;
                message.Request.Uri.Reset(uri);
                message.Request.Headers.Add("Accept", "application/json");
                Pipeline.Send(message, CancellationToken.None);
                if (message.Response.Status != 200)
                {
                    throw new RequestFailedException(message.Response);
                }

                using JsonDocument page = JsonDocument.Parse(message.Response.Content);
                foreach (JsonElement nic in page.RootElement.GetProperty("value").EnumerateArray())
                {
                    yield return new NetworkInterfaceResource(Client, NetworkInterfaceData.FromJson(nic));
                }

                uri = null;
                if (page.RootElement.TryGetProperty("nextLink", out JsonElement nextLink) && nextLink.ValueKind == JsonValueKind.String)
                {
                    uri = new System.Uri(nextLink.GetString());
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NetworkInterfaceResource : ArmResource
    {
        public static readonly ResourceType ResourceType = "Microsoft.Network/networkInterfaces";

        internal NetworkInterfaceResource(ArmClient client, NetworkInterfaceData data) : base(client, data.Id)
        {
            Data = data;
        }

        public virtual NetworkInterfaceData Data { get; }
    }

    public class NetworkInterfaceData
    {
        public ResourceIdentifier Id { get; private set; }

        public IList<NetworkInterfaceIPConfigurationData> IPConfigurations { get; } = new List<NetworkInterfaceIPConfigurationData>();

        /// <summary>
        /// The virtual machine the interface is attached to; null when it is attached to none.
        /// </summary>
        public ResourceIdentifier VirtualMachineId { get; private set; }

        /// <summary>
        /// Only the id, the attached virtual machine's id and each IP configuration's private
        /// address are read, whereas the package's NetworkInterfaceData also exposes location,
        /// tags, MAC address, DNS settings and the other interface properties, which this stub
        /// lacks.
        /// </summary>
        internal static NetworkInterfaceData FromJson(JsonElement nic)
        {
            var data = new NetworkInterfaceData { Id = new ResourceIdentifier(nic.GetProperty("id").GetString()) };
            if (!nic.TryGetProperty("properties", out JsonElement properties))
            {
                return data;
            }

            if (properties.TryGetProperty("virtualMachine", out JsonElement virtualMachine) &&
                virtualMachine.TryGetProperty("id", out JsonElement virtualMachineId))
            {
                data.VirtualMachineId = new ResourceIdentifier(virtualMachineId.GetString());
            }

            if (properties.TryGetProperty("ipConfigurations", out JsonElement ipConfigurations))
            {
                foreach (JsonElement ipConfiguration in ipConfigurations.EnumerateArray())
                {
                    string privateIPAddress = null;
                    if (ipConfiguration.TryGetProperty("properties", out JsonElement ipProperties) &&
                        ipProperties.TryGetProperty("privateIPAddress", out JsonElement address))
                    {
                        privateIPAddress = address.GetString();
                    }
                    data.IPConfigurations.Add(new NetworkInterfaceIPConfigurationData { PrivateIPAddress = privateIPAddress });
                }
            }

            return data;
        }
    }

    public class NetworkInterfaceIPConfigurationData
    {
        public string PrivateIPAddress { get; set; }
    }
}
