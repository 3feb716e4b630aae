/*
 * Wraps Azure Resource Manager calls made through a managed-identity client. CreateArmClient picks
 * sovereign-cloud endpoints from an environment string and returns the ArmClient that every other
 * public method takes as its first argument. Those methods use a resource identifier to list a
 * resource group's network interfaces with their private addresses, or to fetch a virtual
 * machine's location or identity. Each of these calls blocks until Azure answers.
 */
namespace ObriRo.Accessors.Azure
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using global::Azure;
    using global::Azure.Core;
    using global::Azure.Identity;
    using global::Azure.ResourceManager;
    using global::Azure.ResourceManager.Compute;
    using global::Azure.ResourceManager.Models;
    using global::Azure.ResourceManager.Network;
    using global::Azure.ResourceManager.Resources;

    using NLog;

    /// <summary>
    /// The Azure cloud accessor (mostly for querying VMs metadata).
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class AzureResourceManagerProxy : IAzureResourceManagerProxy
    {
        private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();
        
        /// <inheritdoc />
        public ArmClient CreateArmClient(string zcaEnvironment)
        {
            // A null environment is logged as the text null. Like an empty or unrecognised value,
            // it leaves the library's default public-cloud options in place. The null client id
            // below selects the system-assigned identity.
            s_logger.Info($"Azure environment is {zcaEnvironment ?? "null"}");
            (TokenCredentialOptions tokenCredentialOptions, ArmClientOptions armClientOptions) = SetClientEnvironmentOptions(zcaEnvironment);

            // The "base" client uses managed identity. All following calls should be issued by this client
            return new ArmClient(new ManagedIdentityCredential(clientId: null, options: tokenCredentialOptions), string.Empty, armClientOptions);
        }

        /// <inheritdoc />
        public Dictionary<NetworkInterfaceResource, string> GetResourceGroupNicsToPrivateIps(ArmClient armClient, string resourceGroupId)
        {
            ResourceGroupResource resourceGroupResource = armClient.GetResourceGroupResource(new ResourceIdentifier(resourceGroupId));
            // Building the resource group object sends no request. The network interfaces are only
            // listed from Azure when the loop enumerates the collection, so an empty group yields
            // an empty dictionary.
            NetworkInterfaceCollection nicCollection = resourceGroupResource?.GetNetworkInterfaces();

            var result = new Dictionary<NetworkInterfaceResource, string>();

            if (nicCollection is null)
            {
                return result;
            }

            // assuming there is only one ip configuration
            foreach (NetworkInterfaceResource nicResource in nicCollection)
            {
                // Only the first IP configuration's private address is kept for each NIC, so a NIC
                // with several configurations maps to just one address.
                result.Add(nicResource, nicResource.Data.IPConfigurations[0].PrivateIPAddress);
            }

            return result;
        }

        /// <inheritdoc />
        public KeyValuePair<VirtualMachineResource, AzureLocation> GetVmToVmLocation(ArmClient armClient, ResourceIdentifier vmId)
        {
            VirtualMachineResource vmResource = armClient.GetVirtualMachineResource(vmId);
            // Get sends the request, and the returned Response converts implicitly to the
            // resource. A VM that does not exist normally surfaces as a RequestFailedException
            // from Get before this null check runs.
            VirtualMachineResource vm = vmResource.Get();

            if (vm is not null)
            {
                return new KeyValuePair<VirtualMachineResource, AzureLocation>(vm, vm.Data.Location);
            }

            throw new Exception($"Failed to fetch VM resource from Azure for VM {vmId}");
        }

        /// <inheritdoc />
        public ManagedServiceIdentity GetVmManagedIdentity(ArmClient armClient, ResourceIdentifier vmId)
        {
            VirtualMachineResource vmResource = armClient.GetVirtualMachineResource(vmId);
            var vm = vmResource.Get().Value;
            // Identity is null for a VM with no managed identity assigned, so that case returns
            // null instead of throwing.
            return vm?.Data?.Identity;
        }

        /// <summary>
        /// Matches by substring in the order China, Germany, US Government. For example,
        /// "AzureUSGovernment" sets both the government token authority and the government ARM
        /// environment. A string that contains several of these names takes the first match.
        /// </summary>
        private static (TokenCredentialOptions tokenCredentialOptions, ArmClientOptions armClientOptions) SetClientEnvironmentOptions(string zcaEnvironment)
        {
            var tokenCredentialOptions = new TokenCredentialOptions();
            var armClientOptions = new ArmClientOptions();
            if (!string.IsNullOrEmpty(zcaEnvironment))
            {
                if (zcaEnvironment.Contains("AzureChina"))
                {
                    tokenCredentialOptions.AuthorityHost = AzureAuthorityHosts.AzureChina;
                    armClientOptions.Environment = ArmEnvironment.AzureChina;
                }
                else if (zcaEnvironment.Contains("AzureGermany"))
                {
                    tokenCredentialOptions.AuthorityHost = AzureAuthorityHosts.AzureGermany;
                    armClientOptions.Environment = ArmEnvironment.AzureGermany;
                }
                else if (zcaEnvironment.Contains("AzureUSGovernment"))
                {
                    tokenCredentialOptions.AuthorityHost = AzureAuthorityHosts.AzureGovernment;
                    armClientOptions.Environment = ArmEnvironment.AzureGovernment;
                }
            }
            return (tokenCredentialOptions, armClientOptions);
        }
    }
}
