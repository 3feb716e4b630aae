using System.Collections.Generic;
using Azure.Core;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Network;

namespace ObriRo.Accessors.Azure
{
    /// <summary>
    /// Looks up Azure NICs, VMs and identities through an ArmClient.
    /// </summary>
    public interface IAzureResourceManagerProxy
    {
        /// <param name="zcaEnvironment">
        /// Should be sent for a ZCA. Any other empty/invalid value will result in
        /// connecting to ARM's public global endpoint (always working in Ixdavan's subscription) which
        /// is usually only applicable for PAS & HZOP. 
        /// </param>
        ArmClient CreateArmClient(string zcaEnvironment);

        /// <summary>
        /// Maps each NIC in the resource group to its private IP.
        /// </summary>
        Dictionary<NetworkInterfaceResource, string> GetResourceGroupNicsToPrivateIps(ArmClient armClient, string resourceGroupId);

        KeyValuePair<VirtualMachineResource, AzureLocation> GetVmToVmLocation(
            ArmClient armClient,
            ResourceIdentifier vmId);

        ManagedServiceIdentity GetVmManagedIdentity(ArmClient armClient, ResourceIdentifier vmId);
    }
}
