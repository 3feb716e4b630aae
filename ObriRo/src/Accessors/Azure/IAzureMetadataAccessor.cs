/*
 * Declares one call that returns the current VM's metadata as a string.
 */
namespace ObriRo.Accessors.Azure
{
    public interface IAzureMetadataAccessor
    {
        string GetCurrentVmMetadata();
    }
}
