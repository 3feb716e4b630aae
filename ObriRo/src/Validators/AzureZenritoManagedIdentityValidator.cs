/*
 * Checks that this VM and the VM whose NIC holds the configured Zenrito IP share a resource group
 * and the same set of user-assigned managed identities. ValidateImpl reads this VM's resource ID
 * and cloud environment from instance metadata, builds an ARM client for that environment, finds
 * the other VM's NIC among this resource group's NICs, and then fetches and compares both VMs'
 * identities. Validate wraps it so that every failure becomes a ValidationResult instead of an
 * exception.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Azure.ResourceManager;
using Azure.ResourceManager.Network;
using Azure.ResourceManager.Models;
using NLog;
using ObriRo.Accessors.Azure;

namespace ObriRo.Validators;

public class AzureZenritoManagedIdentityValidator : IValidator
{
    private const string PlatformErrorMessage =
        "Unable to fetch Windows ZCA metadata from the Azure metadata service. Wait a few moments and try running the utility again.";

    private const string ManagedIdentityMismatchMessage =
        "The Linux ZCA VM and the Windows ZCA VM are not assigned with the same managed identity. To run the migration process, both the Linux ZCA VM and the Windows ZCA VM must be assigned the same Managed Identity.";

    private const string GeneralErrorMessage =
        "Unable to validate the managed identity of the Linux ZCA VM. Please contact Ixdavan Support.";

    private const string ResourceGroupMismatchErrorMessage =
        "The Linux ZCA VM and the Windows ZCA VM are not part of the same resource group. To execute the migration process, both the Linux ZCA VM and the Windows ZCA VM must be assigned to the same resource group.";

    private readonly IAzureResourceManagerProxy m_azureResourceManagerProxy;
    private readonly IAzureMetadataAccessor m_azureMetadataAccessor;
    private readonly string m_zenritoIpAddress;

    private static readonly Logger s_logger = LogManager.GetCurrentClassLogger();

    public AzureZenritoManagedIdentityValidator(IAzureResourceManagerProxy azureResourceManagerProxy,
        IAzureMetadataAccessor azureMetadataAccessor,
        string zenritoIpAddress)
    {
        m_azureResourceManagerProxy = azureResourceManagerProxy;
        m_azureMetadataAccessor = azureMetadataAccessor;
        m_zenritoIpAddress = zenritoIpAddress;
    }

    /// <inheritdoc />
    public ValidationResult Validate()
    {
        // HttpRequestException is caught first and gets the retry-later platform message; any
        // other exception, such as a missing metadata property, gets the general message.
        try
        {
            return ValidateImpl();
        }
        catch (HttpRequestException e)
        {
            s_logger.Error(e, PlatformErrorMessage);
            return new ValidationResult(false, PlatformErrorMessage);
        }
        catch (Exception e)
        {
            s_logger.Error(e, GeneralErrorMessage);
            return new ValidationResult(false, GeneralErrorMessage);
        }
    }

    private ValidationResult ValidateImpl()
    {
        // 1. Get the ZCA ID and Azure Environment from this VM metadata
        var (zcaVmId, azEnvironment) = GetZcaMetaData();
        // This is null only when resourceId is JSON null; a missing property throws instead and
        // reaches the general catch in Validate.
        if (zcaVmId == null)
        {
            return new ValidationResult(false, PlatformErrorMessage);
        }
            
        // 2. Init the azure management client
        var armClient = m_azureResourceManagerProxy.CreateArmClient(azEnvironment);
            
        // 3. Get the Zenrito VM NIC with the configured IP, whether its private or public, within the ZCA RG
        var zenritoNic = FindNicWithZenritoIpInZcaRg(zcaVmId, armClient);
        // Without a matching NIC the configured IP is not in this resource group, so the result is
        // a resource group mismatch rather than an identity mismatch.
        if (zenritoNic != null)
        {
            // 4. Get the ZCA & Zenrito VM Managed Identities
            var zcaManagedIdentity = m_azureResourceManagerProxy.GetVmManagedIdentity(armClient, new (zcaVmId));
            var zenritoVmId = zenritoNic.Data.VirtualMachineId;
            var zenritoManagedIdentity = m_azureResourceManagerProxy.GetVmManagedIdentity(armClient, zenritoVmId);
                
            // Short-circuit order guards the comparison: it runs only when both identities are
            // non-null and each has at least one user-assigned identity, so two VMs that both have
            // none fail instead of matching.
            if (!IsUserAssignedIdentityExist(zcaManagedIdentity) || 
                !IsUserAssignedIdentityExist(zenritoManagedIdentity) ||
                !AreSequencesContainingSameObjects(zcaManagedIdentity, zenritoManagedIdentity))
            {
                return new ValidationResult(false, ManagedIdentityMismatchMessage);
            }
        }
        else
        {
            return new ValidationResult(false, ResourceGroupMismatchErrorMessage);
        }

        s_logger.Info("ZENRITO VM Managed Identity validation passed successfully");
        return new ValidationResult(true);
    }

    private static bool IsUserAssignedIdentityExist(
        ManagedServiceIdentity? managedIdentity)
    {
        // Only user-assigned entries count; a null identity or an empty map returns false.
        return managedIdentity != null && managedIdentity.UserAssignedIdentities.Any();
    }

    /// <summary>
    /// Sorting both key sets first makes the comparison independent of order: {A, B} matches {B,
    /// A}, while {A} and {A, B} differ.
    /// </summary>
    private static bool AreSequencesContainingSameObjects(
        ManagedServiceIdentity zcaManagedIdentity,
        ManagedServiceIdentity zenritoManagedIdentity)
    {
        // https://stackoverflow.com/questions/7362624
        return zcaManagedIdentity.UserAssignedIdentities.Keys.OrderBy(x => x)
            .SequenceEqual(zenritoManagedIdentity.UserAssignedIdentities.Keys.OrderBy(x => x));
    }

    private (string? zcaId, string azEnvironment) GetZcaMetaData()
    {
        var zcaVmDoc = JsonDocument.Parse(m_azureMetadataAccessor.GetCurrentVmMetadata()).RootElement.GetProperty("compute"); 
        var resourceId = zcaVmDoc.GetProperty("resourceId").GetString();
        var azEnvironment = zcaVmDoc.GetProperty("azEnvironment").GetString();

        return (resourceId, azEnvironment);
    }

    private NetworkInterfaceResource? FindNicWithZenritoIpInZcaRg(string zcaVmId, ArmClient armClient)
    {
        // Extract everything from the start of the input string up to the 5th segment
        var pattern = @"^(.*?/[^/]+/[^/]+/[^/]+/[^/]+)";
        // Example:
        // "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1"
        // yields "/subscriptions/s1/resourceGroups/rg1", which is the group's ID path rather than
        // its bare name.
        var zcaRgName = Regex.Match(zcaVmId, pattern).Groups[1].Value;
        
        // Get a list of the NICs inside the ZCA RG with their attached private IP 
        var rgNics = m_azureResourceManagerProxy.GetResourceGroupNicsToPrivateIps(armClient, zcaRgName);
        // Returns the first NIC whose private IP string equals the configured address; when
        // nothing matches, FirstOrDefault yields a default entry whose Key is null.
        return rgNics.FirstOrDefault(x => x.Value == m_zenritoIpAddress).Key;
    }
}
