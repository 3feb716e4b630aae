/*
 * Confirms that the Linux VM owning a given private IP shares the resource group and region of the
 * Windows VM this code runs on. The Windows VM's resource ID, location and cloud environment come
 * from the instance metadata JSON. An ARM client for that cloud lists the NICs in that resource
 * group; the NIC carrying the IP leads to the Linux VM and its location, which are then compared.
 * Each failure path returns a failed ValidationResult with a user-facing message.
 */
using ObriRo.Accessors.Azure;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.Core;
using System.Net.Http;
using System.Text.Json;

namespace ObriRo.Validators
{
    public class AzureZenritoLocationValidator : IValidator
    {
        private const string PlatformErrorMessage = "Unable to fetch Windows ZCA metadata from the Azure metadata service. Wait a few moments and try running the utility again.";
        private const string ResourceGroupMismatchMessage = "The Linux ZCA VM and the Windows ZCA VM are not part of the same resource group. To execute the migration process, both the Linux ZCA VM and the Windows ZCA VM must be assigned to the same resource group.";
        private const string GeneralErrorMessage = "Unable to validate the resource group and region of the Linux ZCA VM. Please contact Ixdavan Support.";
        private const string RegionMismatchMessage = "The Linux ZCA VM and the Windows ZCA VM are not located in the same region. To execute the migration process, both the Linux ZCA VM and the Windows ZCA VM must be located in the same region.";
        private static readonly NLog.Logger s_logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IAzureResourceManagerProxy m_azureResourceManagerProxy;
        private readonly IAzureMetadataAccessor m_azureMetadataAccessor;
        private readonly string m_zenritoIpAddress;

        public AzureZenritoLocationValidator(IAzureResourceManagerProxy azureResourceManagerProxy, IAzureMetadataAccessor azureMetadataAccessor, string zenritoIpAddress)
        {
            m_azureResourceManagerProxy = azureResourceManagerProxy;
            m_azureMetadataAccessor = azureMetadataAccessor;
            m_zenritoIpAddress = zenritoIpAddress;
        }

        public ValidationResult Validate()
        {
            try
            {
                return ValidateImpl();
            }
            catch (HttpRequestException httpRequestException)
            {
                s_logger.Error(httpRequestException, PlatformErrorMessage);
                return new ValidationResult(false, PlatformErrorMessage);
            }
            catch (Exception exception)
            {
                s_logger.Error(exception, GeneralErrorMessage);
                return new ValidationResult(false, GeneralErrorMessage);
            }
        }

        private ValidationResult ValidateImpl()
        {
            var (zcaId, zcaLocation, zcaCloud) = GetZcaMetadata();
            // GetString returns null when a metadata property is JSON null, so this catches an
            // incomplete response; the cloud environment is passed on unchecked.
            if (zcaId == null || zcaLocation == null)
            {
                return new ValidationResult(false, PlatformErrorMessage);
            }

            var armClient = m_azureResourceManagerProxy.CreateArmClient(zcaCloud);

            var zenritoNic = FindNicWithZenritoIpInZcaRg(zcaId, armClient);

            KeyValuePair<VirtualMachineResource, AzureLocation> zenritoVm;
            // If no NIC in the Windows VM's resource group holds the IP, the Linux VM's interface
            // lives elsewhere, which is reported as a resource group mismatch.
            if (zenritoNic != null)
            {
                var zenritoVmId = zenritoNic.Data.VirtualMachineId;

                zenritoVm = m_azureResourceManagerProxy.GetVmToVmLocation(armClient, zenritoVmId);
            }
            else
            {
                return new ValidationResult(false, ResourceGroupMismatchMessage);
            }

            var zcaVmIdentifier = new ResourceIdentifier(zcaId);

            // A NIC in the group does not prove the VM is there too. The parent of each VM ID is
            // its resource group ID, so comparing parents catches a VM in another group.
            if (zenritoVm.Key.Id.Parent != zcaVmIdentifier.Parent)
            {
                return new ValidationResult(false, ResourceGroupMismatchMessage);
            }

            var zenritoLocation = zenritoVm.Value;

            // The metadata location string converts implicitly to AzureLocation for this
            // comparison.
            if (zenritoLocation != zcaLocation)
            {
                return new ValidationResult(false, RegionMismatchMessage);
            }

            s_logger.Info("ZENRITO VM location and resource group passed successfully");
            return new ValidationResult(true);
        }

        private (string zcaId, string zcaLocation, string zcaAzEnvironment) GetZcaMetadata()
        {
            JsonDocument metadata = JsonDocument.Parse(m_azureMetadataAccessor.GetCurrentVmMetadata());
            JsonElement computeData = metadata.RootElement.GetProperty("compute");
            var zcaId = computeData.GetProperty("resourceId").GetString();
            var zcaLocation = computeData.GetProperty("location").GetString();
            var zcaAzEnvironment = computeData.GetProperty("azEnvironment").GetString();

            return (zcaId, zcaLocation, zcaAzEnvironment);
        }

        private Azure.ResourceManager.Network.NetworkInterfaceResource FindNicWithZenritoIpInZcaRg(string zcaVmId, ArmClient armClient)
        {
            // Dropping the last four path segments turns
            // /subscriptions/s/resourceGroups/rg/providers/Microsoft.Compute/virtualMachines/vm
            // into /subscriptions/s/resourceGroups/rg.
            var zcaRgId = "/" + string.Join("/", zcaVmId
                    .Trim('/')
                    .Split('/')
                    .Reverse()
                    .Skip(4)
                    .Reverse());

            var resourceGroupNicIps = m_azureResourceManagerProxy.GetResourceGroupNicsToPrivateIps(armClient, zcaRgId);

            var zenritoIpAddress = m_zenritoIpAddress;
            // With no match, FirstOrDefault yields a default pair whose Key is null; if several
            // NICs share the IP, the first wins.
            var zenritoNic = resourceGroupNicIps.FirstOrDefault(x => x.Value == zenritoIpAddress).Key;

            return zenritoNic;
        }
    }
}
